namespace MelbeFen
{
    /// <summary>
    /// 全局设定
    /// </summary>
    public static class GlobalSetting
    {
        /// <summary>
        /// 预设语言 (the plugins switch to MRP2Configure.LanguageCode when the config is read)
        /// </summary>
        public static string Language = "en-US";
    }
}
