namespace Plugin.ExportForm.Module
{
    /// <summary>
    /// 処理状況通知のためのデリゲート
    /// </summary>
    /// <param name="progress">処理状況</param>
    internal delegate void ProgressDelegate(int progress);

    /// <summary>
    /// 入力ファイルの種別
    /// </summary>
    internal enum SourceType
    {
        /// <summary>
        /// Recordings can come from a hard disk, an AVI file, or an SDF file.
        /// </summary>
        HDD,
        AVI,
        SDF,
    }
}
