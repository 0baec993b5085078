/*
 * Copies a frame's key flag and time through Init and combines seconds and milliseconds, so 100 s
 * and 250 ms give 100250.
 */
namespace MRPlayer {
  public class SyncInfo {
    public bool isKey = false;
    public long timestamp = 0;
    public long millisecond = 0;

    /// <summary>
    /// ミリ秒精度のタイムスタンプ
    /// </summary>
    public long TotalMilliseconds {
      get {
        return timestamp * 1000 + millisecond;
      }
    }

    public void Init(FrameData data) {
      this.timestamp = data.timestamp;
      this.millisecond = data.millisecond;
      this.isKey = data.isKey;
    }
  }
}
