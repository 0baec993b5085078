/*
 * Provides process helpers: adding or removing the running executable under the machine-wide Run
 * key, reading file and assembly versions, and making GUID strings. WriteAutoRunRegistry takes the
 * path it stores from GetApplicationFileName.
 */
using System;
using System.Windows.Forms;
using System.Data;
using System.Diagnostics;
using System.Media;
using System.ServiceProcess;
using System.Management;
using Microsoft.Win32;

namespace MILAVIK
{
    public class WIN32
    {
        //写自启动注册表
        public static void WriteAutoRunRegistry(string Name,bool autorun)
        {
            // define strings for key access and to be stored in the registry
            string applicationFileName = GetApplicationFileName();
          
            // open local machine run key with permission to write so we can make changes
            Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", true);
            // The finally block disposes the key even when SetValue or DeleteValue throws, and
            // Close covers the normal path.
            try
            {
                //下面的if...else用来在相应的情况下为注册表中的]键赋值或者删除某个项目
                if (autorun)
                {
                    // The stored value is the full path of the current executable, and any
                    // existing value with the same Name is overwritten.
                    key.SetValue(Name, applicationFileName);
                }
                else
                {
                    // "NOT EXIST" is a default that marks a missing value, so DeleteValue is only
                    // called when the name is present.
                    if (((string)key.GetValue(Name, "NOT EXIST")) != "NOT EXIST")
                    {
                        key.DeleteValue(Name);
                    }
                }
                // make sure to close the key (flush it to disk)
                key.Close();
            }
            finally
            {
                if (key != null)
                    key.Dispose();
            }
        }
        public static string GetApplicationFileName()
        {
            // Returns the path of the main module of the current process, which is the launched
            // executable even when this code runs in a library.
            return Process.GetCurrentProcess().MainModule.FileName;
        }
        public static string GetVersion()
        {
            return FileVersionInfo.GetVersionInfo(WIN32.GetApplicationFileName()).FileVersion.ToString();
        }
        public static string GetVersion(string filename)
        {
            return FileVersionInfo.GetVersionInfo(filename).FileVersion.ToString();
        }
        public static string GetAssemblyVersion()
        {
            // Reads the version of the assembly that holds this code, which can differ from the
            // file version that GetVersion returns.
            return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }
        public static string GetGUID()
        {
            // Uses the default format of 32 hex digits grouped by hyphens as 8-4-4-4-12.
            return Guid.NewGuid().ToString();
        }

    }
}
