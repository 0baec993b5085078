using System.IO;
using System.Linq;
using Xunit;

namespace MRPlayer2.Tests
{
    // 006: the disk reader library is picked from the marker file in a drive's root
    public class MRFSResTests
    {
        [Fact]
        public void MarkerOnADriveSelectsItsReaderLibrary()
        {
            Assert.Equal(-1, MRFSRes.MRFSRes.MRFS_DLL_Select());   // no DVR disk

            // the DVR disk: a writable drive holding the MR8201 marker (Mono lists only "/" in a container)
            string marker = null;
            foreach (var root in DriveInfo.GetDrives().Select(d => d.RootDirectory.FullName))
            {
                try { File.WriteAllBytes(Path.Combine(root, "F134#41"), new byte[0]); marker = Path.Combine(root, "F134#41"); break; }
                catch (IOException) { }
                catch (System.UnauthorizedAccessException) { }
            }
            Assert.True(marker != null, "no writable drive root for the marker");
            try
            {
                File.Delete("MRFS.dll");
                Assert.Equal(0, MRFSRes.MRFSRes.MRFS_DLL_Select());
                using (var res = typeof(MRFSRes.MRFSRes).Assembly.GetManifestResourceStream("MRFSRes.MRFS._8201.MRFS.dll"))
                    Assert.Equal(res.Length, new FileInfo("MRFS.dll").Length);
            }
            finally
            {
                File.Delete(marker);
                File.Delete("MRFS.dll");   // a stale copy would shadow a rebuilt bin/libMRFS.so
            }
        }
    }
}
