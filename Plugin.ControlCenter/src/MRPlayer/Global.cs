using MRPlayerLib2.ShareMemoryManager;
using VMGRBase.Common;

namespace MRPlayer {
  public class Global {
    public static ShareMemoryManager smm = new ShareMemoryManager();
    public static MRP2Configure mrp2cfg = new MRP2Configure();
    public static MRP2Center center = new MRP2Center();

    /// <summary>
    /// Runs once, on first use of Global. Each area is opened with a byte size and a count; 12 in
    /// RealTime matches the 12 default channels of AVISource.
    /// </summary>
    static Global() {
      smm.Open(ShareMemoryManager.ShareMemoryName.Config, 1024 * 10, 1);
      smm.Open(ShareMemoryManager.ShareMemoryName.RealTime, 1024 * 1024 * 10, 12);
      smm.Open(ShareMemoryManager.ShareMemoryName.PlayListAVI, 1024 * 1024 * 10, 12);
      smm.Open(ShareMemoryManager.ShareMemoryName.PlayListHDD, 1024 * 1024 * 10, 12);
      smm.Open(ShareMemoryManager.ShareMemoryName.PlayListSD, 1024 * 1024 * 10, 12);
      // The text area is 100 MB against 10 MB for the other areas.
      smm.Open(ShareMemoryManager.ShareMemoryName.AllText, 1024 * 1024 * 100, 12);
    }
  }
}
