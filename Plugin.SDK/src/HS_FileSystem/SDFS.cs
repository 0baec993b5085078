/*
 * Wraps the native SDFS.dll playback library through P/Invoke around one native handle held in
 * fsHandle. The constructor leaves the handle zero, and SDFS_Initial fills it through a ref
 * argument. While the handle is zero, every other wrapper except SDFS_FreeBuffer returns a
 * sentinel (-1, 0, false or null) without calling native code. Once a handle exists, SDFS_OpenPlay
 * and SDFS_StartPlay set up playback, and the rest read per-channel data, frame times, frame kind
 * and totals from the same handle. Dispose or the finalizer ends the handle through SDFS_Destroy.
 */
using System;
using System.Runtime.InteropServices;

namespace Plugin.SDK.HS_FileSystem
{
    public class SDFS
    {
        /// <summary>
        /// Playback direction and rate passed unchanged to SD_FS_StartPlay and
        /// SD_FS_ChangePlayMode. The enum's underlying int is what crosses the boundary, so the
        /// numeric values must match what the native library expects.
        /// </summary>
        public enum PLAY_MODE
        {
            BACKWARD_X1 = -1,
            FORWARD_I1 = 0,
            FORWARD_X1 = 1,
            FORWARD_X2 = 2,
            FORWARD_X4 = 4,
        }

        /// <summary>
        /// The runtime resolves this library through its normal native search when the first extern
        /// is called, not when the class is constructed.
        /// </summary>
        private const string DLL_PATH = "SDFS.dll";

        /// <summary>
        /// Opaque native handle, where zero means not initialised. It is passed by ref to every
        /// native call, so native code may replace or clear it.
        /// </summary>
        private IntPtr fsHandle;
        /// <summary>
        /// Set after the first Dispose pass so that later calls, including the finalizer, return at
        /// once.
        /// </summary>
        private bool disposed;

        #region API Definition
        /// <summary>
        /// All imports use StdCall and UTF-16 string marshalling, so the path given to
        /// SD_FS_OpenPlay reaches native code as a wide string.
        /// </summary>
        [DllImport(DLL_PATH, EntryPoint = "SD_FS_Initial", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern int SD_FS_Initial(ref IntPtr FSHandle);

        [DllImport(DLL_PATH, EntryPoint = "SD_FS_Destroy", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern int SD_FS_Destroy(ref IntPtr FSHandle);

        [DllImport(DLL_PATH, EntryPoint = "SD_FS_OpenPlay", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern int SD_FS_OpenPlay(ref IntPtr FSHandle, string path);

        [DllImport(DLL_PATH, EntryPoint = "SD_FS_ClosePlay", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern int SD_FS_ClosePlay(ref IntPtr FSHandle);

        [DllImport(DLL_PATH, EntryPoint = "SD_FS_StartPlay", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern int SD_FS_StartPlay(ref IntPtr FSHandle, uint UTC, PLAY_MODE Mode);

        /// <summary>
        /// The byte[] variants let native code write into a caller-supplied managed array. The
        /// variants ending in 2 instead hand back a pointer to native memory through output.
        /// </summary>
        [DllImport(DLL_PATH, EntryPoint = "SD_FS_GetAudioData", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern int SD_FS_GetAudioData(ref IntPtr FSHandle, int ich, byte[] Buf, int BufSize);

        [DllImport(DLL_PATH, EntryPoint = "SD_FS_GetAudioData2", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern int SD_FS_GetAudioData2(ref IntPtr FSHandle, int ich, ref IntPtr output);

        [DllImport(DLL_PATH, EntryPoint = "SD_FS_GetVideoData", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern int SD_FS_GetVideoData(ref IntPtr FSHandle, int ich, byte[] Buf, int BufSize);

        [DllImport(DLL_PATH, EntryPoint = "SD_FS_GetVideoData2", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern int SD_FS_GetVideoData2(ref IntPtr FSHandle, int ich, ref IntPtr output);

        [DllImport(DLL_PATH, EntryPoint = "SD_FS_GetTextData", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern int SD_FS_GetTextData(ref IntPtr FSHandle, int ich, byte[] Buf, int BufSize);

        [DllImport(DLL_PATH, EntryPoint = "SD_FS_GetTextData2", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern int SD_FS_GetTextData2(ref IntPtr FSHandle, int ich, ref IntPtr output);

        [DllImport(DLL_PATH, EntryPoint = "SD_FS_GetNextFrame", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern int SD_FS_GetNextFrame(ref IntPtr FSHandle, int ich);

        [DllImport(DLL_PATH, EntryPoint = "SD_FS_GetFrameUTC", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern uint SD_FS_GetFrameUTC(ref IntPtr FSHandle, int ich);

        [DllImport(DLL_PATH, EntryPoint = "SD_FS_GetFrameUTCus", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern uint SD_FS_GetFrameUTCus(ref IntPtr FSHandle, int ich);

        /// <summary>
        /// I1 reads the return as a one-byte bool rather than the default four-byte Win32 BOOL.
        /// </summary>
        [DllImport(DLL_PATH, EntryPoint = "SD_FS_IsIFrame", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool SD_FS_IsIFrame(ref IntPtr FSHandle, int ich);

        [DllImport(DLL_PATH, EntryPoint = "SD_FS_GetTextDataIncremental", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern int SD_FS_GetTextDataIncremental(ref IntPtr FSHandle, ref IntPtr output);

        [DllImport(DLL_PATH, EntryPoint = "SD_FS_GetAllTextData", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern int SD_FS_GetAllTextData(ref IntPtr FSHandle, ref IntPtr output);

        [DllImport(DLL_PATH, EntryPoint = "SD_FS_GetFPS", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern uint SD_FS_GetFPS(ref IntPtr FSHandle, int ich);

        [DllImport(DLL_PATH, EntryPoint = "SD_FS_GetTotalSec", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern int SD_FS_GetTotalSec(ref IntPtr FSHandle);

        [DllImport(DLL_PATH, EntryPoint = "SD_FS_ChangePlayMode", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern int SD_FS_ChangePlayMode(ref IntPtr FSHandle, PLAY_MODE Mode);

        [DllImport(DLL_PATH, EntryPoint = "SD_FS_GetEventCode", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern int SD_FS_GetEventCode(ref IntPtr FSHandle);

        /// <summary>
        /// Takes the pointer by ref, so native code can also update the caller's variable.
        /// </summary>
        [DllImport(DLL_PATH, EntryPoint = "SD_FS_FreeBuffer", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern int SD_FS_FreeBuffer(ref IntPtr data);
        #endregion

        /// <summary>
        /// new IntPtr() equals IntPtr.Zero, so all guarded wrappers return their sentinel until
        /// SDFS_Initial succeeds.
        /// </summary>
        public SDFS()
        {
            fsHandle = new IntPtr();
        }

        /// <summary>
        /// Runs only if Dispose() was never called, and it still destroys the native handle.
        /// </summary>
        ~SDFS()
        {
            Dispose(false);
        }

   

        protected void Dispose(bool disposing)
        {
            if (disposed)
            {
                return;
            }
            // Both paths release the native handle; a handle already destroyed is zero and skipped.
            SDFS_Destroy();
            disposed = true;
        }

        /// <summary>
        /// SuppressFinalize stops the finalizer from running a second Dispose after this one.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Not guarded, because this is the call that writes the native handle into fsHandle. Its
        /// native status is returned as is.
        /// </summary>
        public int SDFS_Initial()
        {
            return SD_FS_Initial(ref fsHandle);
        }

        /// <summary>
        /// Returns -1 without any native call when nothing was initialised.
        /// </summary>
        public int SDFS_Destroy()
        {
            if (fsHandle == IntPtr.Zero)
            {
                return -1;
            }
            return SD_FS_Destroy(ref fsHandle);
        }

        public int SDFS_OpenPlay(string path)
        {
            if (fsHandle == IntPtr.Zero)
            {
                return -1;
            }
            return SD_FS_OpenPlay(ref fsHandle, path);
        }

        public int SDFS_ClosePlay()
        {
            if (fsHandle == IntPtr.Zero)
            {
                return -1;
            }
            return SD_FS_ClosePlay(ref fsHandle);
        }

        /// <summary>
        /// UTC and Mode go straight to native code; the only check made here is on the handle.
        /// </summary>
        public int SDFS_StartPlay(uint UTC, PLAY_MODE Mode)
        {
            if (fsHandle == IntPtr.Zero)
            {
                return -1;
            }
            return SD_FS_StartPlay(ref fsHandle, UTC, Mode);
        }

        /// <summary>
        /// Overloads differ only in destination: a caller-owned array here, a native pointer in the
        /// ref IntPtr form below.
        /// </summary>
        public int SDFS_GetAudioData(int ich, byte[] Buf, int BufSize)
        {
            if (fsHandle == IntPtr.Zero)
            {
                return -1;
            }
            return SD_FS_GetAudioData(ref fsHandle, ich, Buf, BufSize);
        }

        /// <summary>
        /// output is written through ref, and this wrapper does not free what it receives.
        /// </summary>
        public int SDFS_GetAudioData(int ich, ref IntPtr output)
        {
            if (fsHandle == IntPtr.Zero)
            {
                return -1;
            }
            return SD_FS_GetAudioData2(ref fsHandle, ich, ref output);
        }

        public int SDFS_GetVideoData(int ich, byte[] Buf, int BufSize)
        {
            if (fsHandle == IntPtr.Zero)
            {
                return -1;
            }
            return SD_FS_GetVideoData(ref fsHandle, ich, Buf, BufSize);
        }

        public int SDFS_GetVideoData(int ich, ref IntPtr output)
        {
            if (fsHandle == IntPtr.Zero)
            {
                return -1;
            }
            return SD_FS_GetVideoData2(ref fsHandle, ich, ref output);
        }

        public int SDFS_GetTextData(int ich, byte[] Buf, int BufSize)
        {
            if (fsHandle == IntPtr.Zero)
            {
                return -1;
            }
            return SD_FS_GetTextData(ref fsHandle, ich, Buf, BufSize);
        }
        public int SDFS_GetTextData(int ich, ref IntPtr output)
        {
            if (fsHandle == IntPtr.Zero)
            {
                return -1;
            }
            return SD_FS_GetTextData2(ref fsHandle, ich, ref output);
        }
        public int SDFS_GetNextFrame(int ich)
        {
            if (fsHandle == IntPtr.Zero)
            {
                return -1;
            }
            return SD_FS_GetNextFrame(ref fsHandle, ich);
        }

        /// <summary>
        /// Returns 0 instead of -1 when there is no handle, because the result type is unsigned.
        /// </summary>
        public uint SDFS_GetFrameUTC(int ich)
        {
            if (fsHandle == IntPtr.Zero)
            {
                return 0;
            }
            return SD_FS_GetFrameUTC(ref fsHandle, ich);
        }

        public uint SDFS_GetFrameUTCus(int ich)
        {
            if (fsHandle == IntPtr.Zero)
            {
                return 0;
            }
            return SD_FS_GetFrameUTCus(ref fsHandle, ich);
        }

        /// <summary>
        /// Returns false when there is no handle.
        /// </summary>
        public bool SDFS_IsIFrame(int ich)
        {
            if (fsHandle == IntPtr.Zero)
            {
                return false;
            }
            return SD_FS_IsIFrame(ref fsHandle, ich);
        }

        /// <summary>
        /// This function can only be called once each time. The data is fetched continuously in increments according to UTC memory
        /// </summary>
        public string SDFS_GetTextDataIncremental()
        {
            if (fsHandle == IntPtr.Zero)
            {
                return null;
            }
            // Starts at zero; on success the native call replaces it with a buffer pointer.
            IntPtr output = new IntPtr();
            // Only a negative status counts as failure. Zero and positive results go on to read
            // the string, and nothing is freed on the failure path.
            if (SD_FS_GetTextDataIncremental(ref fsHandle, ref output) < 0)
            {
                return null;
            }
            // Copies the UTF-16 text up to its null terminator into a managed string before the
            // native buffer is released. If these two steps were swapped, the copy would read
            // freed memory.
            string text = Marshal.PtrToStringUni(output);
            SDFS_FreeBuffer(ref output);
            return text;
        }

        /// <summary>
        /// Get all text data
        /// </summary>
        public string SDFS_GetAllTextData()
        {
            if (fsHandle == IntPtr.Zero)
            {
                return null;
            }
            // Same allocate, copy, free sequence as SDFS_GetTextDataIncremental, but this native
            // entry point is SD_FS_GetAllTextData.
            IntPtr output = new IntPtr();
            if (SD_FS_GetAllTextData(ref fsHandle, ref output) < 0)
            {
                return null;
            }
            string text = Marshal.PtrToStringUni(output);
            SDFS_FreeBuffer(ref output);
            return text;
        }

        /// <summary>
        /// Returns 0, not -1, when there is no handle, since the result is unsigned.
        /// </summary>
        public uint SDFS_GetFPS(int ich)
        {
            if (fsHandle == IntPtr.Zero)
            {
                return 0;
            }
            return SD_FS_GetFPS(ref fsHandle, ich);
        }

        /// <summary>
        /// Returns -1 when there is no handle; otherwise it returns the native count unchanged.
        /// </summary>
        public int SDFS_GetTotalSec()
        {
            if (fsHandle == IntPtr.Zero)
            {
                return -1;
            }
            return SD_FS_GetTotalSec(ref fsHandle);
        }

        /// <summary>
        /// The mode crosses unchanged as its enum int; no handle gives -1.
        /// </summary>
        public int SDFS_ChangePlayMode(PLAY_MODE Mode)
        {
            if (fsHandle == IntPtr.Zero)
            {
                return -1;
            }
            return SD_FS_ChangePlayMode(ref fsHandle, Mode);
        }

        public int SDFS_GetEventCode()
        {
            if (fsHandle == IntPtr.Zero)
            {
                return -1;
            }
            return SD_FS_GetEventCode(ref fsHandle);
        }

        /// <summary>
        /// 释放缓冲区
        /// </summary>
        public int SDFS_FreeBuffer(ref IntPtr data)
        {
            // Unguarded and independent of fsHandle: it only passes the given pointer to
            // SD_FS_FreeBuffer. The two string helpers call it right after copying their text.
            return SD_FS_FreeBuffer(ref data);
        }
    }
}
