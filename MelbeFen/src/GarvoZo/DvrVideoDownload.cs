/*
 * Wraps a native video download manager DLL that runs queued downloads on a bounded number of
 * threads. The constructor resolves defaults for thread count, timeout and save path, then creates
 * the manager on the form's handle and configures it in that order. Each public Dvr* method
 * forwards one call under a lock on the interned string "VideoDownload", which is separate from
 * the live player's lock. Dispose or the finalizer destroys the manager once and zeroes the
 * handle.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace MelbeFen.GarvoZo
{
    public class DvrVideoDownload : IDisposable
    {
        private string GsavePath = "";
        private List<string> GthreadList = new List<string>();

        [DllImport("VideoDownload.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "CreateVideoDownloadMgr")]
        public static extern void CreateVideoDownloadMgr(ref IntPtr handle, IntPtr hform, int maxthread);

        [DllImport("VideoDownload.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SetConnectionTimeout")]
        public static extern void SetConnectionTimeout(ref IntPtr handle, int time);

        [DllImport("VideoDownload.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SetDownloadPath")]
        public static extern void SetDownloadPath(ref IntPtr handle, string path);

        [DllImport("VideoDownload.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "PutToDownloadQueue")]
        public static extern void PutToDownloadQueue(ref IntPtr handle, string downloadstring);

        [DllImport("VideoDownload.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "StopDownload")]
        public static extern void StopDownload(ref IntPtr handle, int threadid);

        [DllImport("VideoDownload.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "Destroy")]
        public static extern void Destroy(ref IntPtr handle);

        private IntPtr myhnd;
        private ContainerControl thisForm;

        /// <summary>
        /// These hold the resolved values the constructor passes to the native manager, not the raw
        /// arguments.
        /// </summary>
        private int GmaxThread;
        private int Gtimeout;
        
        public DvrVideoDownload(ContainerControl pForm, int? threadCount, int? timeOut,string savePath)
        {
            try
            {
                myhnd = new IntPtr();
                thisForm = pForm;

                // Null, zero or negative counts fall back to 3, so threadCount 0 gives 3 and
                // threadCount 5 gives 5.
                if ((threadCount == null) || (threadCount <= 0)) GmaxThread = 3;//기본값은 3
                else GmaxThread = threadCount.Value;

                // The cutoff is inclusive: timeOut 1000 becomes 3000, while 1001 is kept.
                if ((timeOut == null) || (timeOut <= 1000)) Gtimeout = 3000;//기본값은 3000
                else Gtimeout = timeOut.Value;

                // Null, empty or whitespace-only paths fall back to the root of drive C.
                if (string.IsNullOrWhiteSpace(savePath))
                {
                    GsavePath = "C:\\";
                }
                else
                {
                    GsavePath = savePath;
                }

                // The manager must be created first, because the timeout and path calls use the
                // handle it leaves in myhnd.
                DvrCreateVideoDownloadMgr(GmaxThread);
                DvrSetConnectionTimeout(Gtimeout);
                DvrSetDownloadPath(GsavePath);
            }
            catch { throw; }
        }

        ~DvrVideoDownload() { Dispose(false); }

        protected virtual void Dispose(bool disposing)
        {
                // The zero check makes repeated Dispose calls do nothing after the first.
                if (myhnd == IntPtr.Zero) return;

                // DvrDestroy does not clear the handle itself; only this method zeroes it.
                DvrDestroy();
                    myhnd = IntPtr.Zero;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public void DvrCreateVideoDownloadMgr(int maxThread)
        {
            lock ("VideoDownload")
            {
                // Reading thisForm.Handle makes WinForms create the form's window if it doesn't
                // exist yet.
                CreateVideoDownloadMgr(ref myhnd, thisForm.Handle, maxThread);
            }
        }

        public void DvrSetConnectionTimeout(int time)
        {
            lock ("VideoDownload")
            {
                SetConnectionTimeout(ref myhnd, time);
            }
        }
        
        public void DvrSetDownloadPath(string path)
        {
            lock ("VideoDownload")
            {
                SetDownloadPath(ref myhnd, path);
            }
        }

        public void DvrPutToDownloadQueue(string downloadstring)
        {
            lock ("VideoDownload")
            {
                // downloadstring is passed unchanged; its format is whatever the native queue
                // expects.
                PutToDownloadQueue(ref myhnd, downloadstring);
            }
        }

        public void DvrStopDownload(int threadid)
        {
            lock ("VideoDownload")
            {
                StopDownload(ref myhnd, threadid);
            }
        }

        public void DvrDestroy()
        {
            lock ("VideoDownload")
            {
                Destroy(ref myhnd);
            }
        }
    }

    
}
