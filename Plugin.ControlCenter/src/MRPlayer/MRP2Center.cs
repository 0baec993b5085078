/*
 * Holds two path strings, AVIPath and SDFPath, with no behavior.
 */
using VMGRBase.Common;
namespace MRPlayer {
  public class MRP2Center {
    public string AVIPath;
    public string SDFPath;
  }
}
