/*
 * Wraps a native RTSP stream-pulling library behind an instance that owns one native handle. The
 * constructor gets the handle from MR_RTSP_Init and throws if that returns a negative code. Each
 * public instance method returns -1 without calling native code while the handle is zero;
 * otherwise it passes the handle by reference and returns the native result. Dispose or the
 * finalizer closes the stream and then destroys the handle, at most once. Buffers handed to the
 * frame callback are released through the static MRRTSP_FreeFrame.
 */
using System;
using System.Runtime.InteropServices;

namespace Plugin.SDK.HS_RTSP
{
    public class MRRTSP
    {
        #region dllimport

        /// <summary>
        /// The library is found by the platform's normal DLL search on first call. URL strings
        /// below go out as narrow LPStr, because the explicit MarshalAs overrides CharSet.Unicode.
        /// </summary>
        private const string DLL_PATH = @"MRRTSP.dll";

        /// <summary>
        /// The handle field is passed by reference so the library can write the new handle into it.
        /// </summary>
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern int MR_RTSP_Init(ref IntPtr FSHandle);

        [DllImport(DLL_PATH, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern int MR_RTSP_Destroy(ref IntPtr FSHandle);

        [DllImport(DLL_PATH, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern int MR_RTSP_OpenRTSP(ref IntPtr FSHandle, [In][MarshalAs(UnmanagedType.LPStr)] string rtspURL, int port);

        [DllImport(DLL_PATH, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern int MR_RTSP_OpenRTSP2(ref IntPtr FSHandle, [In][MarshalAs(UnmanagedType.LPStr)] string rtspURL, int port, int timeout);

        [DllImport(DLL_PATH, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern int MR_RTSP_SetCallbackRTSP(ref IntPtr FSHandle, Callback_Frame fn);

        [DllImport(DLL_PATH, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern int MR_RTSP_SetCallbackRTSPStatus(ref IntPtr FSHandle, Callback_Status fn);

        [DllImport(DLL_PATH, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern int MR_RTSP_SendGetParameterCmd(ref IntPtr FSHandle, bool isAutoSend);

        [DllImport(DLL_PATH, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern void MR_RTSP_FreeFrame(ref IntPtr frame);

        [DllImport(DLL_PATH, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern int MR_RTSP_CloseRTSP(ref IntPtr FSHandle);

        #endregion

        /// <summary>
        /// Negative members are error codes that reach the status callback, and values from zero
        /// upward are playback states.
        /// </summary>
        public enum RTSP_STATUS : int
        {
            ERR_OPEN_RTSP = -100,                // RTSP打开失败
            ERR_DESCRIBE = -99,                  // DESCRIBE失败
            ERR_SETUP = -98,                     // SETUP失败
            ERR_PLAY = -97,                        // PLAY失败
            ERR_FRAME_MEM_REALLOC = -96,       // 帧缓存重新分配失败
            ERR_GET_FRAME = -95,               // 获取帧失败
            ERR_TIMEOUT_STOP = -94,               // 等待超时,执行了停止操作
            PLAY = 0,                            // 播放
            STOPPING = 1,                        // 正在停止
            STOP = 2                              // 停止
        };

        //定义的回调函数类型
        public delegate int Callback_Frame(ref IntPtr data, uint size, bool isIFrame, uint sec, uint ms);
        public delegate int Callback_Status(int status);//错误信息回调，见MRRTSP.RTSP_STATUS

        /// <summary>
        /// Zero means there is no native handle, and every instance method checks this before
        /// calling into the library.
        /// </summary>
        private IntPtr handle;
        /// <summary>
        /// Set after the first release, so a later Dispose call or finalizer run returns at once.
        /// </summary>
        private bool disposed = false;

        // The callbacks are kept in fields so the garbage collector cannot reclaim them while the
        // library still holds their native pointers.
        private Callback_Frame callbackFrame;
        private Callback_Status callbackStatus;

        public MRRTSP()
        {
            if (IntPtr.Zero == handle)
            {
                handle = IntPtr.Zero;
            }
            // A negative result aborts construction. The finalizer can still run on such an
            // object, where the zero-handle checks in Close and Destroy make it return -1 instead
            // of calling native code.
            if (MRRTSP_Init() < 0)
            {
                throw new InvalidOperationException("MRRTSP Init Error!");
            }
        }

        ~MRRTSP()
        {
            Dispose(false);
        }

        /// <summary>
        /// The disposing flag does not change what is released, since both paths free the same
        /// native resources. The Close and Destroy return codes are ignored, and disposed is set
        /// whatever they returned.
        /// </summary>
        protected void Dispose(bool disposing)
        {
            if (disposed)
            {
                return;
            }
            // The stream is closed first, while the handle is still valid, and only then is the
            // handle destroyed. Both Dispose() and the finalizer release them, as they are native.
            MRRTSP_CloseRTSP();
            MRRTSP_Destroy();
            disposed = true;
        }

        public void Dispose()
        {
            Dispose(true);
            // Keeps the finalizer from running a second release after an explicit Dispose.
            GC.SuppressFinalize(this);
        }


        //Init Destroy
        private int MRRTSP_Init()
        {
            return MR_RTSP_Init(ref handle);
        }

        private int MRRTSP_Destroy()
        {
            if (IntPtr.Zero == handle)
            {
                return -1;
            }
            return MR_RTSP_Destroy(ref handle);
        }


        //OpenRTSP:打开rtsp拉流
        //参数：
        //      [In] rtspURL：rtsp流地址
        //      port:指定端口，有效值大于0
        public int MRRTSP_OpenRTSP(string rtspURL, int port)
        {
            if (IntPtr.Zero == handle)
            {
                return -1;
            }
            return MR_RTSP_OpenRTSP(ref handle, rtspURL, port);
        }
        /// <summary>
        /// Behaves like the two-argument overload, but calls the library's second open entry point
        /// and passes the timeout through unchanged.
        /// </summary>
        public int MRRTSP_OpenRTSP(string rtspURL, int port, int timeout)
        {
            if (IntPtr.Zero == handle)
            {
                return -1;
            }
            return MR_RTSP_OpenRTSP2(ref handle, rtspURL, port, timeout);
        }

        //设置RTSP流接收回调函数
        public int MRRTSP_SetCallbackRTSP(Callback_Frame fn)
        {
            if (IntPtr.Zero == handle)
            {
                return -1;
            }
            callbackFrame = fn;
            // The stored field is replaced by whatever is passed, so a new registration lets the
            // previously kept delegate be collected.
            return MR_RTSP_SetCallbackRTSP(ref handle, fn);
        }

        //设置RTSP连接错误信息回调函数，返回值：见MRRTSP.RTSP_STATUS 
        public int MRRTSP_SetCallbackRTSPStatus(Callback_Status fn)
        {
            if (IntPtr.Zero == handle)
            {
                return -1;
            }
            callbackStatus = fn;
            return MR_RTSP_SetCallbackRTSPStatus(ref handle, fn);
        }


        ////发送一次GET_PARAMETER 命令
        //isAutoSend：是否要定时发送在 MRRTSP_OpenRTSP指定的间隔时间
        public int MRRTSP_SendGetParameterCmd(bool isAutoSend)
        {
            if (IntPtr.Zero == handle)
            {
                return -1;
            }
            return MR_RTSP_SendGetParameterCmd(ref handle, isAutoSend);
        }

        ////释放帧缓存数据
        public static int MRRTSP_FreeFrame(ref IntPtr frame)
        {
            if (IntPtr.Zero == frame)
            {
                return -1;
            }
            MR_RTSP_FreeFrame(ref frame);
            return 0;
        }


        //关闭RTSP
        public int MRRTSP_CloseRTSP()
        {
            // Closes the stream but leaves the handle in place; MR_RTSP_Destroy is only called
            // from Dispose or the finalizer.
            if (IntPtr.Zero == handle)
            {
                return -1;
            }
            return MR_RTSP_CloseRTSP(ref handle);
        }
    }
}
