/*
 * Holds the process-wide shared-memory manager and configuration that every playlist class reads
 * and writes. The static constructor opens all six shared regions the first time any member of
 * Global is touched.
 */
using MRPlayerLib2.ShareMemoryManager;
using VMGRBase.Common;

namespace MRPlayer
{
    public class Global
    {
        public static ShareMemoryManager smm = new ShareMemoryManager();
        public static MRP2Configure mrp2cfg = new MRP2Configure();
        public static MRP2Center center = new MRP2Center();

        static Global()
        {
            smm.Open(ShareMemoryManager.ShareMemoryName.Config, 10240, 1);
            smm.Open(ShareMemoryManager.ShareMemoryName.PlayListAVI, 10485760, 8);
            smm.Open(ShareMemoryManager.ShareMemoryName.PlayListHDD, 10485760, 8);
            smm.Open(ShareMemoryManager.ShareMemoryName.RealTime, 10485760, 12);
            smm.Open(ShareMemoryManager.ShareMemoryName.PlayListSD, 10485760, 8);
            smm.Open(ShareMemoryManager.ShareMemoryName.AllText, 104857600, 8);
        }
    }
}
