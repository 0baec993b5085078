/*
 * Callback type that reports progress as a single integer.
 */
namespace Plugin.ControlCenter
{
    public delegate void ProgressDelegate(int progress);
}
