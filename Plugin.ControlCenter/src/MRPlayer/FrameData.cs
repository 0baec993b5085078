namespace MRPlayer {
  /// <summary>
  /// VIDEOフレームデータ
  /// </summary>
  public class FrameData {
    /// <summary>
    /// 1970年1月1日0時0分0秒経過した時間
    /// </summary>
    public uint timestamp;

    /// <summary>
    /// ミリ秒
    /// </summary>
    public uint millisecond;

    /// <summary>
    /// VIDEOデータ
    /// </summary>
    public byte[] video;

    /// <summary>
    /// AUDIOデータ
    /// </summary>
    public byte[] audio;

    /// <summary>
    /// METADATAデータ
    /// </summary>
    public string text;

    /// <summary>
    /// VIDEOデータサイズ
    /// </summary>
    public int vsize;

    /// <summary>
    /// AUDIOデータサイズ
    /// </summary>
    public int asize;

    /// <summary>
    /// キーフレーム?
    /// </summary>
    public bool isKey;

    public uint fps;

    /// <summary>
    /// Set to -1 by the reader thread when no frame could be read at this position.
    /// </summary>
    public int state;

    /// <summary>
    /// ミリ秒精度のタイムスタンプ
    /// </summary>
    public long TotalMilliseconds {
      get {
        // Cast before multiplying so seconds above about 4.29 million do not overflow uint.
        // Example: 1700000000 s and 250 ms give 1700000000250.
        return (long)timestamp * 1000 + millisecond;
      }
    }
  }
}
