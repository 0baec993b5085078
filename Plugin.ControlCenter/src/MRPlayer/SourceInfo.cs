namespace MRPlayer {
  /// <summary>
  /// 再生ファイルの情報クラス
  /// </summary>
  public class SourceInfo {

    /// <summary>
    /// ファイルパス
    /// </summary>
    public string file;

    /// <summary>
    /// 再生開始秒
    /// </summary>
    public uint startTime;

    /// <summary>
    /// 再生終了秒
    /// </summary>
    public uint endTime;

    /// <summary>
    /// 再生モード
    /// </summary>
    public int mode = 1;
  }
}
