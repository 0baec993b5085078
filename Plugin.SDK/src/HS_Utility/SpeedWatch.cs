namespace Plugin.SDK.HS_Utility
{
    /// <summary>
    /// Speed timer; its callers only create it.
    /// </summary>
    public class SpeedWatch
    {
        public SpeedWatch()
        {
        }
    }
}
