/*
 * Hosts a native multi-channel video grid from GridModule.dll inside a given window and forwards
 * live play, playback, stop, layout, title and colour calls to it. The constructor initialises the
 * library, which returns a window handle and writes an object handle into myobl; that window is
 * reparented into hWnd, positioned and set to a layout mode. Every later library call passes myobl
 * by ref. Starting live or playback video first stops whatever runs on the target display channel.
 * Most wrappers lock on the "API" literal, but the colour setters and channel getters do not;
 * Close releases the library and suppresses the finalizer, which otherwise does the same.
 */
using System;
using System.Runtime.InteropServices;

namespace MelbeFen.GarvoZo
{
    public class PlayerManager
    {
        #region " 設定常數" "

        /// <summary>
        /// Layout codes passed to svLib_ChangeMode2 as ints: ch01=0, ch04=1, ch08=2, ch16=3,
        /// ch32=4, ch64=5.
        /// </summary>
        public enum enumCH
        {
            ch01 = 0,
            ch04,
            ch08,
            ch16,
            ch32,
            ch64
        }

        /// <summary>
        /// Win32 hWndInsertAfter values for SetWindowPos: -2 not topmost, -1 topmost, 0 top, 1
        /// bottom.
        /// </summary>
        public static class HWND
        {
            public static IntPtr NoTopMost = new IntPtr(-2);
            public static IntPtr TopMost = new IntPtr(-1);
            public static IntPtr Top = new IntPtr(0);
            public static IntPtr Bottom = new IntPtr(1);
        }

        /// <summary>
        /// Win32 SetWindowPos flags, combined with bitwise OR; DRAWFRAME/FRAMECHANGED and
        /// NOOWNERZORDER/NOREPOSITION are alias pairs that share a value.
        /// </summary>
        public static class SWP
        {
            public static readonly int NOSIZE = 0x0001;
            public static readonly int NOMOVE = 0x0002;
            public static readonly int NOZORDER = 0x0004;
            public static readonly int NOREDRAW = 0x0008;
            public static readonly int NOACTIVATE = 0x0010;
            public static readonly int DRAWFRAME = 0x0020;
            public static readonly int FRAMECHANGED = 0x0020;
            public static readonly int SHOWWINDOW = 0x0040;
            public static readonly int HIDEWINDOW = 0x0080;
            public static readonly int NOCOPYBITS = 0x0100;
            public static readonly int NOOWNERZORDER = 0x0200;
            public static readonly int NOREPOSITION = 0x0200;
            public static readonly int NOSENDCHANGING = 0x0400;
            public static readonly int DEFERERASE = 0x2000;
            public static readonly int ASYNCWINDOWPOS = 0x4000;
        }


        #endregion

        #region " Dll"

        /// <summary>
        /// A const, so it can be used inside the DllImport attribute arguments below.
        /// </summary>
        private const string DLL_PATH = "GridModule.dll";

        [DllImport("user32.dll")]
        public static extern int SetParent(IntPtr hWndChild, IntPtr hWndParent);

        /// <summary>
        /// With the NOZORDER flag, Win32 ignores the insert-after argument and keeps the current Z
        /// order.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern IntPtr SetWindowPos(IntPtr hWnd, IntPtr HWND, int x, int Y, int cx, int cy, int SWP);

        /// <summary>
        /// GridModule imports use StdCall, unlike the Cdecl DrivingInfo imports, and each takes the
        /// object handle by ref.
        /// </summary>
        [DllImport(DLL_PATH, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern IntPtr svLib_Init2(ref IntPtr handle);

        [DllImport(DLL_PATH, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern void svLib_Close2(ref IntPtr handle);

        /// <summary>
        /// The LPWStr strings are passed as null-terminated UTF-16.
        /// </summary>
        [DllImport(DLL_PATH, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern void svLib_Create_Play2(ref IntPtr handle,
            [In][MarshalAs(UnmanagedType.LPWStr)] string IP,
            int Port, int DevIndex, int CameraID, int DisplayCH,
            int Timeout, [In][MarshalAs(UnmanagedType.LPWStr)] string chtitle,
            [In][MarshalAs(UnmanagedType.LPWStr)] string uid);

        [DllImport(DLL_PATH, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern int svLib_CreatePlayBack_Play2(ref IntPtr handle,
            [In][MarshalAs(UnmanagedType.LPWStr)] string IP,
            int Port, int DevIndex, int CameraID, int DisplayCH, int SectionID,
            uint timestamp, int Timeout, [In][MarshalAs(UnmanagedType.LPWStr)] string chtitle,
            [In][MarshalAs(UnmanagedType.LPWStr)] string uid);

        [DllImport(DLL_PATH, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern void svLib_Stop2(ref IntPtr handle, int DevIndex, int CH);

        [DllImport(DLL_PATH, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern void svLib_Stop_All2(ref IntPtr handle, int DevIndex);

        [DllImport(DLL_PATH, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern void svLib_ChangeMode2(ref IntPtr handle, int iMode);

        [DllImport(DLL_PATH, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern void svLib_Resize2(ref IntPtr handle);

        [DllImport(DLL_PATH, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern IntPtr svLib_GetCurrentText2(ref IntPtr handle, int DisplayCH);

        //20141103_Add 傳顯示文字
        [DllImport(DLL_PATH, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern int svLib_SetTitle(ref IntPtr handle,
            int DisplayCH, [In][MarshalAs(UnmanagedType.LPWStr)] string content);

        //20141215_Add 設定字體顏色
        [DllImport(DLL_PATH, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern void svLib_SetTitleColor2(ref IntPtr handle,
            [In][MarshalAs(UnmanagedType.LPStr)] string text, [In][MarshalAs(UnmanagedType.LPStr)] string background);

        //設定選框顏色
        [DllImport(DLL_PATH, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern void svLib_SetBorderColor2(ref IntPtr handle,
            [In][MarshalAs(UnmanagedType.LPStr)] string text, [In][MarshalAs(UnmanagedType.LPStr)] string background);

        //設定border顏色
        [DllImport(DLL_PATH, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern void svLib_SetFrameColor2(ref IntPtr handle,
            [In][MarshalAs(UnmanagedType.LPStr)] string selected, [In][MarshalAs(UnmanagedType.LPStr)] string unselected);

        /// <summary>
        /// Private imports; the public GetSelectedChannel2 and GetDisplayCH wrappers below expose
        /// them.
        /// </summary>
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.StdCall)]
        private static extern int svLib_GetSelectedChannel2(ref IntPtr handle);

        [DllImport(DLL_PATH, CallingConvention = CallingConvention.StdCall)]
        private static extern int svLib_GetDisplayCH(ref IntPtr handle);

        #endregion

        #region "建構與解構" "

        /// <summary>
        /// PlayerHandle is the window returned by svLib_Init2 and is used only with SetParent and
        /// SetWindowPos; myobl is the library object handle that every svLib call receives.
        /// </summary>
        private IntPtr PlayerHandle;
        private IntPtr myobl;

        public PlayerManager(IntPtr hWnd, System.Drawing.Rectangle rectWnd)
        {
            // new IntPtr() is IntPtr.Zero; svLib_Init2 then writes the object handle through its
            // ref argument.
            myobl = new IntPtr();
            PlayerHandle = svLib_Init2(ref myobl);
            SetParent(PlayerHandle, hWnd);
            // For a child window the rectangle is in the parent's client coordinates; NOZORDER
            // means only position and size change.
            SetWindowPos(PlayerHandle, HWND.NoTopMost, rectWnd.X, rectWnd.Y, rectWnd.Width, rectWnd.Height, SWP.NOZORDER);

            //設定進來的影像進行換頁
            svLib_ChangeMode2(ref myobl, (int)enumCH.ch08);
        }

        public PlayerManager(IntPtr hWnd, System.Drawing.Rectangle rectWnd, enumCH chNmb)
        {
            myobl = new IntPtr();
            PlayerHandle = svLib_Init2(ref myobl);
            SetParent(PlayerHandle, hWnd);
            SetWindowPos(PlayerHandle, HWND.NoTopMost, rectWnd.X, rectWnd.Y, rectWnd.Width, rectWnd.Height, SWP.NOZORDER);

            //設定進來的影像進行換頁
            svLib_ChangeMode2(ref myobl, (int)enumCH.ch08);
        }

        /// <summary>
        /// Releases the library on the finalizer thread when Close was not called or did not
        /// complete.
        /// </summary>
        ~PlayerManager()
        {
            svLib_Close2(ref myobl);
        }
#endregion

#region " Function"

        public void CreatePlay2(LiveInfo lData)
        {
            // StopDVR takes and releases the lock before the create call takes it again, so the
            // stop and the start are two separate locked steps.
            StopDVR(lData.displayCh);
            lock ("API")
            {
                svLib_Create_Play2(ref myobl, lData.ip, lData.port, lData.devIndex, lData.cameraID, lData.displayCh
                    , lData.timeOut, lData.chTitle, lData.uid);
            }
        }

        public void CreatePlayBack_Play2(PlayBackInfo pbData)
        {
            StopDVR(pbData.displayCh);
            lock ("API")
            {
                svLib_CreatePlayBack_Play2(ref myobl, pbData.ip, pbData.port, pbData.devIndex, pbData.cameraID,
                pbData.displayCh, pbData.sectionID, pbData.timestamp, pbData.timeOut, pbData.chTitle, pbData.uid);
            }
        }

        public void StopDVR()
        {
            lock ("API")
            {
                // The device index is fixed at 0 in both stop overloads.
                int DevIndex = 0;
                svLib_Stop_All2(ref myobl, DevIndex);
            }
        }

        public void StopDVR(int CH)
        {
            lock ("API")
            {
                int DevIndex = 0;
                svLib_Stop2(ref myobl, DevIndex, CH);
            }
        }

        public void Close()
        {
            try
            {
                // If this throws, the exception goes to the console and SuppressFinalize is
                // skipped, so the finalizer calls svLib_Close2 again later.
                svLib_Close2(ref myobl);
                // Closed here, so the finalizer does not close it again.
                GC.SuppressFinalize(this);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
            }
        }

        public void Resize(System.Drawing.Rectangle rectWnd)
        {
            lock ("API")
            {
                // Moves and sizes the host window first, then asks the library to resize its grid.
                SetWindowPos(PlayerHandle, HWND.NoTopMost, rectWnd.X, rectWnd.Y, rectWnd.Width, rectWnd.Height, SWP.NOZORDER);
                svLib_Resize2(ref myobl);
            }
        }
        public void ChangMode(int ch)
        {
            lock ("API")
            {
                // Takes the raw mode number; passing (int)enumCH.ch16 sends 3.
                svLib_ChangeMode2(ref myobl, ch);
            }
        }

        public string GetText(int DisplayCH)
        {
            lock ("API")
            {
                // PtrToStringUni copies UTF-16 text up to the terminating null into a new managed
                // string, and a zero pointer gives null; the native buffer is not freed here.
                return Marshal.PtrToStringUni(svLib_GetCurrentText2(ref myobl, DisplayCH));
            }
        }

        public void SetTitle(int DisplayCH, string content)
        {
            lock ("API")
            {
                // The int result of the native call is discarded.
                svLib_SetTitle(ref myobl, DisplayCH, content);
            }
        }

        public void SetBorderColor(string text, string back)
        {
            // MarshalAs LPStr overrides CharSet.Unicode, so these colour strings are passed as
            // ANSI single-byte text; this setter and the two below take no lock.
            svLib_SetBorderColor2(ref myobl, text, back);
        }

        public void SetTitleColor(string text, string back)
        {
            svLib_SetTitleColor2(ref myobl, text, back);
        }

        public void SetFrameColor(string sel, string unsel)
        {
            svLib_SetFrameColor2(ref myobl, sel, unsel);
        }

        public int GetSelectedChannel2()
        {
            // Called without the "API" lock, as is GetDisplayCH below.
            return svLib_GetSelectedChannel2(ref myobl);
        }

        public int GetDisplayCH()
        {
            return svLib_GetDisplayCH(ref myobl);
        }
#endregion
    }
}
