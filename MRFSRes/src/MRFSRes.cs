/*
 * Extracts one embedded MRFS.dll variant, chosen by which marker file exists on a root drive, and
 * writes it as MRFS.dll in the current directory; returns 0 on success and -1 when no marker or
 * resource is found.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using System.IO;

namespace MRFSRes
{
    public class MRFSRes
    {
        /// <summary>
        /// Parallel to moduleName: the marker at index i selects the module at the same index, and
        /// earlier entries win.
        /// </summary>
        static string[] chkFiles = { "F134#21", "F134#41" };
        static string[] moduleName = { "8000", "8201" };

        private static string MRFS_Detect_DVR()
        {
            int index = 0;
            string sPath = "";

            foreach (var fileName in chkFiles)
            {
                sPath = Plugin.SDK.HS_Utility.Utility.SearchFileInAllRootDrives(fileName);

                if (sPath != null && sPath != "")
                {
                    return moduleName[index];
                }

                index++;
            }

            return null;
        }

        public static int MRFS_DLL_Select()
        {
            string selDVR = MRFS_Detect_DVR();

            if (selDVR == null) return -1;

            Assembly thisExe = System.Reflection.Assembly.GetExecutingAssembly();
            // For example, detecting 8201 gives the resource name
            // "<AssemblyName>.MRFS._8201.MRFS.dll".
            string resName = thisExe.GetName().Name + ".MRFS._" + selDVR + ".MRFS.dll";
            using (Stream file = thisExe.GetManifestResourceStream(resName))
            {
                if (file == null) return -1;

                byte[] buf = new byte[file.Length];
                file.Read(buf, 0, buf.Length);

                File.WriteAllBytes(".\\MRFS.dll", buf);
            }

            return 0;
        }
    }
}
