/*
 * Wraps a native live-video player DLL that draws camera channels into a WinForms control. The
 * constructor creates the native window on the container's handle, sets the split mode and pushes
 * the initial mute state. After that, each public Live* method forwards one call with the shared
 * handle myhnd. Every wrapper locks on the string literal "LivePlayer", and because C# interns
 * literals, calls from all instances wait on that one object. Disposal, explicit or from the
 * finalizer, stops all streams and destroys the native window at most once.
 */
using System;
using System.Text;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Security;

namespace MelbeFen.GarvoZo
{
    /// <summary>
    /// Each instance owns one native player handle from construction until disposal.
    /// </summary>
    public class DvrLivePlay:IDisposable
    {
        //분할 모드 설정
        public enum Mode
        {
            /// <summary>
            /// These numeric values are what the native side receives as the split mode, e.g. CH09
            /// is cast to 9 in InitVideoWindow and ChangeModeAndPage.
            /// </summary>
            Ch01 = 1,
            CH04 = 4,
            CH08 = 8,
            CH09 = 9,
            CH16 = 16,
            CH36 = 36,
            CH64 = 64
        }

        public enum Page
        {
            /// <summary>
            /// LivePageUpDown casts this to int, so UP sends 0 and DOWN sends 1.
            /// </summary>
            UP=0,
            DOWN=1
        }

        //DLL로부터 들어오는 데이터 값을 전송하기 위한 이벤트
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public  delegate void ProgressCallback([MarshalAs(UnmanagedType.LPWStr)] string value);

        /// <summary>
        /// Unlike the other imports, this one gives no calling convention, so the platform default
        /// applies to it.
        /// </summary>
        [DllImport("StreamPlayer.dll", EntryPoint = "SetCallBack")]
        public static extern void SetCallBack( [MarshalAs(UnmanagedType.FunctionPtr)] ProgressCallback CallBackFun);

        [DllImport("StreamPlayer.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void CreateVideoWindow(ref IntPtr handle, IntPtr hform, string RSIP, int RSPort, IntPtr fhnd);

        [DllImport("StreamPlayer.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void InitVideoWindow(ref IntPtr handle, int isplitmode);

        [DllImport("StreamPlayer.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void ChangeModeAndPage(ref IntPtr handle, int Mode, int Page);
        
        [DllImport("StreamPlayer.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void ResizeVideoWindow(ref IntPtr handle, int width, int height);

        /// <summary>
        /// IP, GateWayIP and uid use the default ANSI string marshaling, while chtitle is sent as a
        /// UTF-16 string.
        /// </summary>
        [DllImport("StreamPlayer.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void Play(ref IntPtr handle, string IP, string GateWayIP, int Port, int CameraID, int DisplayCH, int Timeout, [MarshalAs(UnmanagedType.LPWStr)] string chtitle, string uid);

        [DllImport("StreamPlayer.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void StopByOneChannel(ref IntPtr handle, string RID, int physicalCHID);
         
        [DllImport("StreamPlayer.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void StopByMouse(ref IntPtr handle);
        
        [DllImport("StreamPlayer.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void StopByRID(ref IntPtr handle, string RID);
        
        [DllImport("StreamPlayer.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void Stop_All(ref IntPtr handle);

        [DllImport("StreamPlayer.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr Mute(ref IntPtr handle, bool IsMute);

        [DllImport("StreamPlayer.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr PageUpDown(ref IntPtr handle, int direct);
             
        [DllImport("StreamPlayer.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void SnapShot(ref IntPtr handle,[MarshalAs(UnmanagedType.LPWStr)] string path);
        
        [DllImport("StreamPlayer.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr GetCurrentText(ref IntPtr handle, int ch);

        [DllImport("StreamPlayer.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void PaintVideoWindow(ref IntPtr handle);

        [DllImport("StreamPlayer.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int DestroydVideoWindow(ref IntPtr handle);    
        

        /// <summary>
        /// Native player handle, passed by reference to every call; zero means not created or
        /// already destroyed, and both teardown paths check for zero before doing anything.
        /// </summary>
        private IntPtr myhnd;
        
        //기본값은 묵음상태이다.
        private bool isMute = true;
        public bool IsMute { get { return isMute; } set { isMute = value; } }
        
        //분할컨트롤 
        private Control thisContain;
        

        /// <summary>
        /// The order matters: CreateVideoWindow runs first on a zero handle, and InitVideoWindow
        /// and Mute then use whatever it left in myhnd. Reading thisContain.Handle makes WinForms
        /// create the control's window if it doesn't exist yet.
        /// </summary>
        public DvrLivePlay(Control container,Mode chMode,string rsip,int rsport, IntPtr formHnd)
        {
            myhnd = new IntPtr();
            thisContain =container;

            LiveCreateVideoWindow(thisContain.Handle,rsip, rsport, formHnd);
            LiveInitVideoWindow((int)chMode);

            //Mute상태를 초기화한다..
            Mute(ref myhnd, IsMute);
        }

        /// <summary>
        /// The finalizer also reaches the native destroy call, so an instance that is never
        /// disposed still releases its window when collected.
        /// </summary>
        ~DvrLivePlay() { Dispose(false); }

        protected virtual void Dispose(bool disposing) {
                // The zero check makes a second Dispose, or a Dispose after
                // LiveDestroydVideoWindow, do nothing.
                if (myhnd == IntPtr.Zero) return;
                LiveDestroydVideoWindow();
                myhnd = IntPtr.Zero;
        }
        /// <summary>
        /// 해당 객체의 소멸자를 호출합니다.
        /// 선언시 using을 써도 자동으로 소멸됩니다.
        /// </summary>
        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public void LiveCreateVideoWindow(IntPtr hform,string rsip,int rsport, IntPtr formHnd)
        {
            // The same interned "LivePlayer" string is locked in every wrapper, so native calls
            // from any thread or instance run one at a time.
            lock ("LivePlayer")
            {
                CreateVideoWindow(ref myhnd, hform, rsip, rsport, formHnd);
            }
        }

        public void LiveInitVideoWindow(int isplitmode)
        {
            lock ("LivePlayer")
            {
                InitVideoWindow(ref myhnd, isplitmode);
            }
        }

        public void LiveChangeModeAndPage(Mode mode,int Page)
        {
            lock ("LivePlayer")
            {
                ChangeModeAndPage(ref myhnd, (int)mode, Page);
            }
        }
        
        public void LiveResizeVideoWindow(Size size)
        {
            lock ("LivePlayer")
            {
                ResizeVideoWindow(ref myhnd,size.Width, size.Height);
            }
        }

        /// <summary>
        /// All arguments, including Timeout and DisplayCH, are forwarded unchanged; no range checks
        /// are done here.
        /// </summary>
        public void LivePlay(string IP, string GateWayIP, int Port, int CameraID, int DisplayCH, int Timeout, string chtitle, string uid)
        {
            lock ("LivePlayer")
            {
                Play(ref myhnd,IP, GateWayIP, Port, CameraID, DisplayCH, Timeout, chtitle,uid);
            }
        }

        public void LiveStopByOneCh(string RID, int physicalCHID)
        {
            lock ("LivePlayer")
            {
                StopByOneChannel(ref myhnd, RID, physicalCHID);
            }
        }
        
        public void LiveStopByMouse()
        {
            lock ("LivePlayer")
            {
                StopByMouse(ref myhnd);
            }
        }

        public void LiveStopByRID(string RID)
        {
            lock ("LivePlayer")
            {
                StopByRID(ref myhnd, RID);
            }
        }

        public void LiveStop_All()
        {
            lock ("LivePlayer")
            {
                Stop_All(ref myhnd);
            }
        }

        public void LiveSnapShot(string savePath)
        {
            lock ("LivePlayer")
            {
                // The file name is appended straight after savePath with no separator, so savePath
                // must end with one: "C:\shots\" gives "C:\shots\temp.bmp".
                string s = "temp.bmp";
                StringBuilder sb = new StringBuilder();
                string filefullPath = sb.AppendFormat(@"{0}{1}",savePath,s).ToString();
                SnapShot(ref myhnd, filefullPath);
            }
        }

        /// <summary>
        /// The native flag is set to the opposite of the argument: LiveMute(true) sets IsMute to
        /// false and calls Mute(false), while LiveMute(false) sends true.
        /// </summary>
        public void LiveMute(bool isMute)
        {
            lock ("LivePlayer")
            {
                //Mute는 true가 되면 비활성화이다. 반대로 생각해야됨..
                if (isMute==true) 
                {
                    IsMute = false;
                }
                else 
                {
                    IsMute = true;
                }
                Mute(ref myhnd, IsMute);
            }
        }
        
        public void LivePageUpDown(Page pageUpDown)
        {
            lock ("LivePlayer")
            {
                PageUpDown(ref myhnd, (int)pageUpDown);
            }
        }

        /// <summary>
        /// 0번일경우 attached 채널의 텍스트
        /// 1번일경우 unattached 채널의 텍스
        /// </summary>
        public string LiveGetText(int ch)
        {
            lock ("LivePlayer")
            {
                // The returned Unicode text is copied into a managed string; a zero pointer gives
                // null. The native buffer is not released here.
                return Marshal.PtrToStringUni(GetCurrentText(ref myhnd, ch));
            }
        }

        public void LivePaintVideoWindow()
        {
            lock ("LivePlayer")
            {
                PaintVideoWindow(ref myhnd);
            }
        }

        /// <summary>
        /// Streams are stopped before the window is destroyed, and the handle is then zeroed so
        /// later calls to this method or to Dispose return early.
        /// </summary>
        public void LiveDestroydVideoWindow()
        {
            lock ("LivePlayer")
            {
                if (myhnd == IntPtr.Zero) return;
                Stop_All(ref myhnd);
                DestroydVideoWindow(ref myhnd);
                myhnd = IntPtr.Zero;
            }
        }


    }
}
