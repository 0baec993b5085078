/*
 * Wraps the native MRMediaSDK.dll library through P/Invoke around one handle. MRMediaSDK_Init
 * fills the handle given a maximum buffer size, and MRMediaSDK_Open passes the bUseHWLib flag.
 * FillBuffer pushes byte data, DecodeFrame returns a frame pointer with its width and height, and
 * ClearBuffers empties queued buffers. Close, FillBuffer, ClearBuffers and DecodeFrame return -1
 * while the handle is zero, whereas Init and Open call native code without that check.
 */
using System;
using System.Runtime.InteropServices;

namespace Plugin.SDK.HS_MediaSDK
{
    public class MRMediaSDK
    {
        private const string DLL_PATH = "MRMediaSDK.dll";

        private IntPtr handle;
        private bool disposed;

        #region API Definition
        /// <summary>
        /// These externs are public static, so callers can reach them directly with any handle and
        /// skip the zero checks in the wrappers below.
        /// </summary>
        [DllImport(DLL_PATH, EntryPoint = "MR_MediaSDK_Init", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern int MR_MediaSDK_Init(ref IntPtr FSHandle, int maxBufferSize);

        [DllImport(DLL_PATH, EntryPoint = "MR_MediaSDK_Destroy", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern int MR_MediaSDK_Destroy(ref IntPtr FSHandle);

        /// <summary>
        /// A bool parameter without MarshalAs is marshalled as a four-byte Win32 BOOL.
        /// </summary>
        [DllImport(DLL_PATH, EntryPoint = "MR_MediaSDK_Open", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern int MR_MediaSDK_Open(ref IntPtr FSHandle, bool bUseHWLib);

        [DllImport(DLL_PATH, EntryPoint = "MR_MediaSDK_Close", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern int MR_MediaSDK_Close(ref IntPtr FSHandle);

        [DllImport(DLL_PATH, EntryPoint = "MR_MediaSDK_FillBuffer", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern int MR_MediaSDK_FillBuffer(ref IntPtr FSHandle, byte[] data, int size);

        [DllImport(DLL_PATH, EntryPoint = "MR_MediaSDK_ClearBuffers", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern int MR_MediaSDK_ClearBuffers(ref IntPtr FSHandle);

        /// <summary>
        /// output, width and height are all ref, so one native call writes back the frame pointer
        /// and both dimensions.
        /// </summary>
        [DllImport(DLL_PATH, EntryPoint = "MR_MediaSDK_DecodeFrame", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern int MR_MediaSDK_DecodeFrame(ref IntPtr FSHandle, ref IntPtr output, ref int width, ref int height, bool autoAllocMemory);

        #endregion

        public MRMediaSDK()
        {
            // new IntPtr() equals IntPtr.Zero, so guarded wrappers return -1 until Init supplies a
            // handle.
            handle = new IntPtr();
        }

        ~MRMediaSDK()
        {
            Dispose(false);
        }

        /// <summary>
        /// Native cleanup runs only when disposing is true; on the finalizer path only the flag is
        /// set. Close is issued before Destroy while the handle is still in place.
        /// </summary>
        protected void Dispose(bool disposing)
        {
            if (disposed)
            {
                return;
            }
            if (disposing)
            {
                MRMediaSDK_Close();

                // Skips Destroy when there is no handle, for example when Init was never called.
                if (handle != IntPtr.Zero)
                {
                    MR_MediaSDK_Destroy(ref this.handle);
                }
            }
            disposed = true;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Not guarded; the new handle is written into the field through ref.
        /// </summary>
        public int MRMediaSDK_Init(int maxBufferSize)
        {
            return MR_MediaSDK_Init(ref handle, maxBufferSize);
        }

        /// <summary>
        /// Unguarded, so it is called even while the handle is still zero.
        /// </summary>
        public int MRMediaSDK_Open(bool bUseHWLib)
        {
            return MR_MediaSDK_Open(ref handle, bUseHWLib);
        }

        public int MRMediaSDK_Close()
        {
            if (handle == IntPtr.Zero)
            {
                return -1;
            }
            return MR_MediaSDK_Close(ref handle);
        }

        public int MRMediaSDK_FillBuffer(byte[] data, int size)
        {
            if (handle == IntPtr.Zero)
            {
                return -1;
            }
            return MR_MediaSDK_FillBuffer(ref handle, data, size);
        }

        public int MRMediaSDK_ClearBuffers()
        {
            if (handle == IntPtr.Zero)
            {
                return -1;
            }
            return MR_MediaSDK_ClearBuffers(ref handle);
        }

        /// <summary>
        /// Passes all four arguments through by ref or value, returning -1 only when there is no
        /// handle.
        /// </summary>
        public int MRMediaSDK_DecodeFrame(ref IntPtr output, ref int width, ref int height, bool autoAllocMemory)
        {
            if (handle == IntPtr.Zero)
            {
                return -1;
            }
            return MR_MediaSDK_DecodeFrame(ref handle, ref output, ref width, ref height, autoAllocMemory);
        }
    }
}
