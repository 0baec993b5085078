/*
 * Wraps the native MRFFmpeg.dll library through P/Invoke. It covers video decoding (software,
 * hardware, and decoding straight into a window), audio decoding, encoding, reading RTSP streams,
 * and a few static image and bitstream helpers. Each instance owns one native handle, which the
 * constructor creates through MR_FFmpeg_Init and Dispose destroys. Every instance method first
 * checks that the handle is nonzero, then passes it by reference to the matching native entry
 * point and returns that call's integer result unchanged. Callers construct an instance, open a
 * decoder, encoder or RTSP stream, make repeated decode, encode or get-frame calls, close what
 * they opened, and finally call Dispose.
 */
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Timers;

namespace Plugin.SDK.HS_FFmpeg
{
    /// <summary>
    /// The only state shared by the instance methods is the handle field, plus the stored callback
    /// and the disposed flag. Only MRFFmpeg_InterruptRTSP and MRFFmpeg_CloseRTSP take a lock; every
    /// other method calls into native code without synchronization. The static methods at the end
    /// use no handle and can be called without constructing an instance.
    /// </summary>
    public class MRFFmpeg
    {
        /// <summary>
        /// Passed by ref to the native DecodeFrame2, DecodeFrameHW2 and GetDecodeFrameRTSP2 entry
        /// points, which fill it in place. A C# struct is laid out sequentially by default, so the
        /// order and types of these five fields define the memory layout the native side reads and
        /// writes. Reordering, adding or retyping a field changes that layout.
        /// </summary>
        public struct FrameStruct
        {
            /// <summary>
            /// Stays -1 after Init until a native call writes a value, so -1 means "not filled"
            /// rather than a real size.
            /// </summary>
            public int length;
            public int width;
            public int height;
            /// <summary>
            /// Marshaled as a 4-byte int because FRAME_TYPE has the default int underlying type.
            /// </summary>
            public FRAME_TYPE type;
            /// <summary>
            /// Receives the pixel buffer pointer from the native decode calls. Release hands this
            /// pointer to MRFFmpeg_FreeBuffer.
            /// </summary>
            public IntPtr data;
            /// <summary>
            /// Resets every field to a sentinel: -1 for the sizes, MR_FT_UNKNOWN for the type and
            /// IntPtr.Zero for the pointer. Because this is a struct method, it changes only the
            /// variable it is called on. Calling it on a copy, such as a value read out of a list,
            /// leaves the stored value untouched. Call it before a decode so that fields the native
            /// side did not fill still read as sentinels.
            /// </summary>
            public void Init()
            {
                length = -1;
                width = -1;
                height = -1;
                type = FRAME_TYPE.MR_FT_UNKNOWN;
                data = IntPtr.Zero;
            }
            /// <summary>
            /// Passes data by ref, so the native free call may overwrite the field. Length, width,
            /// height and type are left as they are, so a released struct still reports the last
            /// frame's size.
            /// </summary>
            public void Release()
            {
                MRFFmpeg_FreeBuffer(ref data);
            }
        }
        /// <summary>
        /// These numeric values cross the native boundary unchanged as ints, so renumbering them
        /// changes what the library receives. Using the bit depths noted on each member, a
        /// 1920x1080 frame takes 1920*1080*3 = 6,220,800 bytes as RGB24. The same frame takes
        /// 1920*1080*1.5 = 3,110,400 bytes as YUV420P, and 1920*1080*4 = 8,294,400 bytes as
        /// ARGB888.
        /// </summary>
        public enum PIXEL_FMT_COLOR
        {
            PIXEL_ERROR = -1,   // error
            PIXEL_RGB565LE = 0, // 16 bpp, R(5)G(6)B(5) 16-bit LE(3)  16 bits, no alpha     /* 16 bit for 565 format */
            PIXEL_RGB24 = 1,    // 24 bpp, R(8)G(8)B(8) in 24-bit packet  24 bits, 8 each   /* 24 bit for 888 format*/ 
            PIXEL_YUV420P = 2,  // planar YUV(4:2:0) 12bpp) data     // 8 bits per Y sample, 8 bits per(2x2) UV samples                 // 12 bits
            PIXEL_R8G8B8 = 3,   // 24 bpp, R(8)G(8)B(8) in 24-bit packet  24 bits, 8 each   // same 
            PIXEL_RGB888 = 4,   // 24 bpp, R(8)G(8)B(8) in 24-bit packet  24 bits, 8 each   // same
            PIXEL_ARGB888 = 5, // 32 bpp, R(8)G(8)B(8)A(8) in 32-bit packet  32 bits, 8 each
        }
        /// <summary>
        /// Selects which native entry point the *2 overloads call, and is the return type of
        /// MRFFmpeg_GetVideoCodec. The values -1, 0 and 1 are passed to the native side as plain
        /// ints.
        /// </summary>
        public enum AV_CODEC_FMT
        {
            CODEC_NONE = -1,
            CODEC_H264 = 0,
            CODEC_H265 = 1
        }
        /// <summary>
        /// Init sets FrameStruct.type to MR_FT_UNKNOWN (-1). The native decode calls may then
        /// overwrite it with one of the other values.
        /// </summary>
        public enum FRAME_TYPE
        {
            MR_FT_UNKNOWN = -1,
            MR_FT_FRAME_I = 0,
            MR_FT_FRAME_P = 1,
            MR_FT_AUDIO = 2,
            MR_FT_TEXT = 3
        }
        /// <summary>
        /// CallbackRTSPStatus receives a plain int. Cast it to this enum to compare it: every
        /// negative value is an error code, and 0 and 1 are playback states.
        /// </summary>
        public enum RTSP_STATUS
        {
            ERR_OPEN_STREAM = -100,		//打开码流失败
            ERR_CODEC_NOT_FOUND = -99,	//找不到编码器
            ERR_OPEN_CODEC = -98,		//不能获取编码器
            ERR_READ_FRAME = -97,		//读取帧错误
            ERR_DECODE_FRAME = -96,	//解码一帧错误
            ERR_TIMEOUT = -95,		//连接超时
            ERR_CLOSE_RTSP = -94,   //关闭RTSP
            PLAY = 0,						//播放
            STOP = 1						//停止
        }
        /// <summary>
        /// No member has an explicit value, so they are numbered from 0 in declaration order. That
        /// runs from MR_DELAY_FULLSPEED = 0 to MR_PTZ_OSD_MENU = 30, which makes 31 members. For
        /// example, MR_PTZ_STOP is the twelfth member and is sent as 11. Inserting or removing a
        /// member in the middle shifts every later value passed to MR_FFmpeg_SendRTSPCommand.
        /// </summary>
        public enum MRS_REMOTE_COMMAND
        {
            MR_DELAY_FULLSPEED,   
            MR_DELAY_STANDARD,
            MR_MUTE_ENABLE,
            MR_MUTE_DISABLE,
            MR_FORCE_I_TRUE,
            MR_FORCE_I_FALSE,
            MR_COLOR_GAIN,
            MR_COLOR_BRIGHTNESS,
            MR_COLOR_CONTRAST,
            MR_COLOR_SATURATION,
            MR_COLOR_HUE,
            MR_PTZ_STOP,
            MR_PTZ_UP,
            MR_PTZ_DOWN,
            MR_PTZ_LEFT,
            MR_PTZ_RIGHT,
            MR_PTZ_UP_LEFT,
            MR_PTZ_UP_RIGHT,
            MR_PTZ_DOWN_LEFT,
            MR_PTZ_DOWN_RIGHT,
            MR_PTZ_ZOOM_IN,
            MR_PTZ_ZOOM_OUT,
            MR_PTZ_FOCUS_NEAR,
            MR_PTZ_FOCUS_FAR,
            MR_PTZ_IRIS_OPEN,
            MR_PTZ_IRIS_CLOSE,
            MR_PTZ_SET_PRESET,
            MR_PTZ_CLEAR_PRESET,
            MR_PTZ_GOTO_PRESET,
            MR_PTZ_AUTO_SCAN,
            MR_PTZ_OSD_MENU,
        }
        //播放状态回调
        public delegate void CallbackRTSPStatus(int status);

        #region DllImport
        /// <summary>
        /// A bare file name, so Windows resolves it through its standard DLL search order. The load
        /// happens at the first native call rather than at class load. Because the constructor
        /// calls MR_FFmpeg_Init first, a missing DLL surfaces as a DllNotFoundException from the
        /// constructor.
        /// </summary>
        const string DLL_PATH = "MRFFmpeg.dll";
        /// <summary>
        /// Stays zero until MR_FFmpeg_Init writes a value through its ref parameter. Every wrapper
        /// passes this field by ref, so any native call may replace it. The zero checks throughout
        /// the class rely on zero meaning "no native instance".
        /// </summary>
        IntPtr handle = IntPtr.Zero;
        /// <summary>
        /// Holds the delegate given to MRFFmpeg_SetCallbackRTSPStatus so it stays reachable while
        /// native code keeps the function pointer made from it.
        /// </summary>
        CallbackRTSPStatus callbackRTSPStatus;
        /// <summary>
        /// Set once Dispose(bool) has run, so that later Dispose calls or the finalizer do not
        /// close or destroy the handle a second time.
        /// </summary>
        bool disposed = false;
        /// <summary>
        /// Every import uses StdCall. CharSet.Unicode only matters for string parameters, so the
        /// entry points without strings are unaffected by it. Each bool parameter is marshaled as a
        /// 4-byte Win32 BOOL by default.
        /// </summary>
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern int MR_FFmpeg_Init(ref IntPtr FSHandle);
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern int MR_FFmpeg_Destroy(ref IntPtr FSHandle);
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern int MR_FFmpeg_OpenDecoder(ref IntPtr FSHandle, PIXEL_FMT_COLOR outputColor);
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern int MR_FFmpeg_OpenDecoder2(ref IntPtr FSHandle, PIXEL_FMT_COLOR outputColor, AV_CODEC_FMT avCodecFormat);
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern int MR_FFmpeg_OpenDecoderHW(ref IntPtr FSHandle, int srcWidth, int srcHeigh, PIXEL_FMT_COLOR outputColor);
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern int MR_FFmpeg_OpenDecoderHW2(ref IntPtr FSHandle, int srcWidth, int srcHeigh, PIXEL_FMT_COLOR outputColor, AV_CODEC_FMT avCodecFormat);
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public static extern int MR_FFmpeg_OpenDecoderAndShowHW(ref IntPtr FSHandle, int srcWidth, int srcHeigh, IntPtr hwnd);
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public static extern int MR_FFmpeg_OpenDecoderAndShowHW2(ref IntPtr FSHandle, int srcWidth, int srcHeigh, IntPtr hwnd, AV_CODEC_FMT avCodecFormat);
        /// <summary>
        /// The byte[] overloads pin the array only for the duration of the call, and native code
        /// receives a pointer to its first element. The IntPtr overloads take memory the caller
        /// already holds outside the managed heap. In both forms, size is the only length the
        /// native side gets.
        /// </summary>
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern int MR_FFmpeg_DecodeFrame(ref IntPtr FSHandle, byte[] data, int size, ref IntPtr output, ref int width, ref int height, bool autoAllocMemory);
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern int MR_FFmpeg_DecodeFrame(ref IntPtr FSHandle, IntPtr data, int size, ref IntPtr output, ref int width, ref int height, bool autoAllocMemory);
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern int MR_FFmpeg_DecodeFrame2(ref IntPtr FSHandle, IntPtr data, int size, ref FrameStruct output, bool autoAllocMemory);
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern int MR_FFmpeg_DecodeFrame2(ref IntPtr FSHandle, byte[] data, int size, ref FrameStruct output, bool autoAllocMemory);
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern int MR_FFmpeg_DecodeFrameHW(ref IntPtr FSHandle, byte[] data, int size, ref IntPtr output, ref int width, ref int height, bool autoAllocMemory);
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern int MR_FFmpeg_DecodeFrameHW(ref IntPtr FSHandle, IntPtr data, int size, ref IntPtr output, ref int width, ref int height, bool autoAllocMemory);
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern int MR_FFmpeg_DecodeFrameHW2(ref IntPtr FSHandle, IntPtr data, int size, ref FrameStruct output, bool autoAllocMemory);
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern int MR_FFmpeg_DecodeFrameHW2(ref IntPtr FSHandle, byte[] data, int size, ref FrameStruct output, bool autoAllocMemory);
        /// <summary>
        /// With CharSet.Unicode, snapshotPath is marshaled as a UTF-16 wide string, and isSuccess
        /// travels as a 4-byte BOOL that the native side can write back.
        /// </summary>
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern int MR_FFmpeg_DecodeFrameAndShowHW(ref IntPtr FSHandle, IntPtr data, int size, ref IntPtr output, ref int width, ref int height, ref PIXEL_FMT_COLOR format, bool autoAllocMemory, string snapshotPath, ref bool isSuccess);
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern int MR_FFmpeg_DecodeFrameAndShowHW(ref IntPtr FSHandle, byte[] data, int size, ref IntPtr output, ref int width, ref int height, ref PIXEL_FMT_COLOR format, bool autoAllocMemory, string snapshotPath, ref bool isSuccess);
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern int MR_FFmpeg_DecodeFrameAndShowHW2(ref IntPtr FSHandle, IntPtr data, int size);
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern int MR_FFmpeg_DecodeFrameAndShowHW2(ref IntPtr FSHandle, byte[] data, int size);
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern int MR_FFmpeg_DecodeFrameAndShowHW3(ref IntPtr FSHandle, IntPtr data, int size, string snapshotPath, ref bool isSuccess);
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern int MR_FFmpeg_DecodeFrameAndShowHW3(ref IntPtr FSHandle, byte[] data, int size, string snapshotPath, ref bool isSuccess);
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern int MR_FFmpeg_DecodeFrameAndShowHW4(ref IntPtr FSHandle, IntPtr data, int size, ref IntPtr output, ref int width, ref int height, ref PIXEL_FMT_COLOR format, bool autoAllocMemory);
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern int MR_FFmpeg_DecodeFrameAndShowHW4(ref IntPtr FSHandle, byte[] data, int size, ref IntPtr output, ref int width, ref int height, ref PIXEL_FMT_COLOR format, bool autoAllocMemory);
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern int MR_FFmpeg_DecodeFrameAndShowHW5(ref IntPtr FSHandle, IntPtr data, int size, ref int width, ref int height);
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern int MR_FFmpeg_DecodeFrameAndShowHW5(ref IntPtr FSHandle, byte[] data, int size, ref int width, ref int height);
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern int MR_FFmpeg_DecodeFrameAndShowUpdateFrameHW(ref IntPtr FSHandle);
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern int MR_FFmpeg_DecodeFrameAndShowSnapshotHW(ref IntPtr FSHandle, string snapshotPath);
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern int MR_FFmpeg_DecodeAudio(ref IntPtr FSHandle, byte[] data, int size, ref IntPtr output, bool autoAllocMemory);
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern int MR_FFmpeg_DecodeAudio(ref IntPtr FSHandle, IntPtr data, int size, ref IntPtr output, bool autoAllocMemory);
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern int MR_FFmpeg_CloseDecoder(ref IntPtr FSHandle);
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern int MR_FFmpeg_OpenEncoder(ref IntPtr FSHandle, int width, int height, int fps);
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern int MR_FFmpeg_OpenEncoder2(ref IntPtr FSHandle, int width, int height, int fps, PIXEL_FMT_COLOR sourceColor);
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern int MR_FFmpeg_EncodeFrame(ref IntPtr FSHandle, IntPtr inputdata, int inputsize, ref IntPtr encoded_frame);
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern int MR_FFmpeg_EncodeDelayFrame(ref IntPtr FSHandle, ref IntPtr encoded_frame);
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern int MR_FFmpeg_CloseEncoder(ref IntPtr FSHandle);
        /// <summary>
        /// The three RTSP open imports use CharSet.Ansi with an explicit LPStr, so the URL arrives
        /// as a narrow string converted through the system ANSI code page. Characters outside that
        /// code page do not survive the conversion.
        /// </summary>
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        private static extern int MR_FFmpeg_OpenRTSP(ref IntPtr FSHandle, [In, MarshalAs(UnmanagedType.LPStr)] string rtspURL, int timeout);
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        private static extern int MR_FFmpeg_OpenRTSP2(ref IntPtr FSHandle, [In, MarshalAs(UnmanagedType.LPStr)] string rtspURL, PIXEL_FMT_COLOR outputColor);
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        private static extern int MR_FFmpeg_OpenRTSP3(ref IntPtr FSHandle, [In, MarshalAs(UnmanagedType.LPStr)] string rtspURL, int timeout, PIXEL_FMT_COLOR outputColor);
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern int MR_FFmpeg_GetRawFrameRTSP(ref IntPtr FSHandle, ref IntPtr output, ref int type);
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern int MR_FFmpeg_GetDecodeFrameRTSP(ref IntPtr FSHandle, ref IntPtr output, ref int width, ref int height, ref int type, bool autoAllocMemory);
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern int MR_FFmpeg_GetDecodeFrameRTSP2(ref IntPtr FSHandle, ref FrameStruct output, bool autoAllocMemory);
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern int MR_FFmpeg_SendRTSPCommand(ref IntPtr FSHandle, MRS_REMOTE_COMMAND cmd, int value);
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern int MR_FFmpeg_SetCallbackRTSPStatus(ref IntPtr FSHandle, CallbackRTSPStatus fn);
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern int MR_FFmpeg_InterruptRTSP(ref IntPtr FSHandle);
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern int MR_FFmpeg_CloseRTSP(ref IntPtr FSHandle);
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern int MR_FFmpeg_SetOutputColor(ref IntPtr FSHandle, PIXEL_FMT_COLOR outputColor);
        /// <summary>
        /// The return value comes back as an int and is reinterpreted as PIXEL_FMT_COLOR with no
        /// range check.
        /// </summary>
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern PIXEL_FMT_COLOR MR_FFmpeg_GetOutputColor(ref IntPtr FSHandle);
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern int MR_FFmpeg_ColorConvertAndScaleSize(IntPtr data, int srcWidth, int srcHeight, PIXEL_FMT_COLOR srcForamt, ref IntPtr output, int dstWidth, int dstHeight, PIXEL_FMT_COLOR dstForamt);
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern int MR_FFmpeg_BGR2RGB(ref IntPtr output, int length);
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern int MR_FFmpeg_FreeBuffer(ref IntPtr output);
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern int MR_FFmpeg_FreeAudioBuffer(ref IntPtr output);
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern int MR_FFmpeg_GetVideoWidthHeight(byte[] data, int size, ref int width, ref int height);
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern int MR_FFmpeg_GetVideoWidthHeight(IntPtr data, int size, ref int width, ref int height);
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern int MR_FFmpeg_GetVideoWidthHeight2(byte[] data, int size, ref int width, ref int height, AV_CODEC_FMT avCodecFormat);
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern int MR_FFmpeg_GetVideoWidthHeight2(IntPtr data, int size, ref int width, ref int height, AV_CODEC_FMT avCodecFormat);
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern int MR_FFmpeg_GetVideoCodec(byte[] IFrame);
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern int MR_FFmpeg_GetVideoCodec(IntPtr IFrame);
        /// <summary>
        /// Returns nothing, so the managed wrapper has no status to pass on.
        /// </summary>
        [DllImport(DLL_PATH, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern void MR_FFmpeg_FlushBuffers(ref IntPtr FSHandle);

        #endregion

        /// <summary>
        /// Creates the native instance immediately, so every object that survives construction
        /// holds a nonzero handle unless the native side wrote zero. If this throws, the CLR still
        /// finalizes the object. Dispose(false) then reaches native code only if Init left a
        /// nonzero handle behind.
        /// </summary>
        public MRFFmpeg()
        {
            // Equivalent to IntPtr.Zero, so the handle starts as "no instance" before Init tries
            // to fill it.
            handle = new IntPtr();
            // Only a negative result counts as failure; zero and positive results are accepted.
            if (MRFFmpeg_Init() < 0)
            {
                throw new InvalidOperationException("MRFFmpeg Init Error!");

            }
        }
        /// <summary>
        /// The finalizer runs Dispose(false), which releases the decoder and native handle as an
        /// explicit Dispose() call does.
        /// </summary>
        ~MRFFmpeg()
        {
            // Runs on the finalizer thread, so when Dispose() was never called, the native decoder
            // close and handle destroy happen on a thread other than the one that opened them.
            Dispose(false);
        }
        /// <summary>
        /// Both paths release the native state. The decoder is closed before the handle is
        /// destroyed, because closing it needs a live handle. The encoder and RTSP session are not
        /// closed here; they have their own close methods, which need the handle, so call them
        /// before Dispose.
        /// </summary>
        protected void Dispose(bool disposing)
        {
            // If disposing equals true, dispose all managed and unmanaged resources.
            if (disposed)
                return;

            // Runs whether or not a decoder was ever opened, and its result is ignored. If the
            // caller already called MRFFmpeg_CloseDecoder, the native close runs a second time
            // here.
            MRFFmpeg_CloseDecoder();
            if (handle != IntPtr.Zero)
            {
                // Passed by ref, so the native destroy may clear the field. The disposed flag, not
                // the handle value, is what stops a repeat.
                MR_FFmpeg_Destroy(ref handle);
            }
            // Set only after both native calls, so a second Dispose() or a later finalizer returns
            // at the check above.
            disposed = true;
        }
        /// <summary>
        /// The class does not declare IDisposable, so it cannot go in a using statement; call this
        /// explicitly. GC.SuppressFinalize stops the finalizer from repeating the work after a
        /// successful call.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Called only from the constructor. The ref parameter is how the native side hands back
        /// the new handle.
        /// </summary>
        private int MRFFmpeg_Init()
        {
            return MR_FFmpeg_Init(ref handle);
        }

        /// <summary>
        /// The handle guard used by almost every instance method returns -1 without touching native
        /// code when there is no handle. Otherwise the native result is returned as is. This
        /// overload picks no codec; the next one adds an AV_CODEC_FMT.
        /// </summary>
        public int MRFFmpeg_OpenDecoder(PIXEL_FMT_COLOR outputColor)
        {
            if (handle == IntPtr.Zero)
                return -1;

            return MR_FFmpeg_OpenDecoder(ref handle, outputColor);
        }
        /// <summary>
        /// Routes to MR_FFmpeg_OpenDecoder2. Passing CODEC_NONE sends -1 as the codec value.
        /// </summary>
        public int MRFFmpeg_OpenDecoder(PIXEL_FMT_COLOR outputColor, AV_CODEC_FMT avCodecFormat)
        {
            if (handle == IntPtr.Zero)
                return -1;

            return MR_FFmpeg_OpenDecoder2(ref handle, outputColor,avCodecFormat);
        }
        /// <summary>
        /// Unlike the software open calls, the hardware open takes the source width and height up
        /// front (srcHeigh as named).
        /// </summary>
        public int MRFFmpeg_OpenDecoderHW(int srcWidth, int srcHeigh, PIXEL_FMT_COLOR outputColor)
        {
            if (handle == IntPtr.Zero)
                return -1;

            return MR_FFmpeg_OpenDecoderHW(ref handle, srcWidth, srcHeigh, outputColor);
        }
        public int MRFFmpeg_OpenDecoderHW(int srcWidth, int srcHeigh, PIXEL_FMT_COLOR outputColor, AV_CODEC_FMT avCodecFormat)
        {
            if (handle == IntPtr.Zero)
                return -1;

            return MR_FFmpeg_OpenDecoderHW2(ref handle, srcWidth, srcHeigh, outputColor, avCodecFormat);
        }
        /// <summary>
        /// hwnd is a native window handle, such as the Handle of a Windows Forms control. The
        /// matching DecodeFrameAndShowHW overloads then decode with the handle passed here.
        /// </summary>
        public int MRFFmpeg_OpenDecoderAndShowHW(int srcWidth, int srcHeigh, IntPtr hwnd)
        {
            if (handle == IntPtr.Zero)
                return -1;

            return MR_FFmpeg_OpenDecoderAndShowHW(ref handle, srcWidth, srcHeigh, hwnd);
        }
        public int MRFFmpeg_OpenDecoderAndShowHW(int srcWidth, int srcHeigh, IntPtr hwnd, AV_CODEC_FMT avCodecFormat)
        {
            if (handle == IntPtr.Zero)
                return -1;

            return MR_FFmpeg_OpenDecoderAndShowHW2(ref handle, srcWidth, srcHeigh, hwnd,avCodecFormat);
        }
        /// <summary>
        /// size is passed separately from the array, so it can be smaller than source.Length to
        /// decode only a prefix. The native side sees only the pinned pointer, so size must not
        /// exceed source.Length. The output pointer, width and height are ref parameters that the
        /// native call fills.
        /// </summary>
        public int MRFFmpeg_DecodeFrame(byte[] source, int size, ref IntPtr output, ref int width, ref int height, bool autoAllocMemory)
        {
            if (handle == IntPtr.Zero)
                return -1;

            return MR_FFmpeg_DecodeFrame(ref handle, source, size, ref output, ref width, ref height, autoAllocMemory);
        }
        /// <summary>
        /// The IntPtr form of the call above, for data already in unmanaged memory; the same native
        /// name is reached through the IntPtr import.
        /// </summary>
        public int MRFFmpeg_DecodeFrame(IntPtr source, int size, ref IntPtr output, ref int width, ref int height, bool autoAllocMemory)
        {
            if (handle == IntPtr.Zero)
                return -1;

            return MR_FFmpeg_DecodeFrame(ref handle, source, size, ref output, ref width, ref height, autoAllocMemory);
        }
        /// <summary>
        /// Routes to DecodeFrame2, which fills a FrameStruct instead of separate ref values. Call
        /// Init on the struct first so that fields the native side leaves alone read as -1 or Zero.
        /// </summary>
        public int MRFFmpeg_DecodeFrame(IntPtr source, int size, ref FrameStruct output, bool autoAllocMemory)
        {
            if (handle == IntPtr.Zero)
                return -1;

            return MR_FFmpeg_DecodeFrame2(ref handle, source, size, ref output, autoAllocMemory);
        }
        /// <summary>
        /// The byte[] form of the FrameStruct decode. The array is pinned only for this call.
        /// </summary>
        public int MRFFmpeg_DecodeFrame(byte[] source, int size, ref FrameStruct output, bool autoAllocMemory)
        {
            if (handle == IntPtr.Zero)
                return -1;

            return MR_FFmpeg_DecodeFrame2(ref handle, source, size, ref output, autoAllocMemory);
        }
        /// <summary>
        /// A hardware decoder opened with MRFFmpeg_OpenDecoderHW uses these HW decode overloads;
        /// they pass the same parameters as the software ones.
        /// </summary>
        public int MRFFmpeg_DecodeFrameHW(byte[] source, int size, ref IntPtr output, ref int width, ref int height, bool autoAllocMemory)
        {
            if (handle == IntPtr.Zero)
                return -1;

            return MR_FFmpeg_DecodeFrameHW(ref handle, source, size, ref output, ref width, ref height, autoAllocMemory);
        }
        public int MRFFmpeg_DecodeFrameHW(IntPtr source, int size, ref IntPtr output, ref int width, ref int height, bool autoAllocMemory)
        {
            if (handle == IntPtr.Zero)
                return -1;

            return MR_FFmpeg_DecodeFrameHW(ref handle, source, size, ref output, ref width, ref height, autoAllocMemory);
        }
        /// <summary>
        /// Routes to DecodeFrameHW2 and fills a FrameStruct.
        /// </summary>
        public int MRFFmpeg_DecodeFrameHW(byte[] source, int size, ref FrameStruct output, bool autoAllocMemory)
        {
            if (handle == IntPtr.Zero)
                return -1;

            return MR_FFmpeg_DecodeFrameHW2(ref handle, source, size, ref output, autoAllocMemory);
        }
        public int MRFFmpeg_DecodeFrameHW(IntPtr source, int size, ref FrameStruct output, bool autoAllocMemory)
        {
            if (handle == IntPtr.Zero)
                return -1;

            return MR_FFmpeg_DecodeFrameHW2(ref handle, source, size, ref output, autoAllocMemory);
        }

        /// <summary>
        /// The five DecodeFrameAndShowHW shapes map to different native exports. Source plus size
        /// goes to ShowHW2, adding a snapshot path goes to ShowHW3, adding output and format goes
        /// to ShowHW4, and adding only width and height goes to ShowHW5. The nine-parameter form
        /// goes to the unnumbered ShowHW export. Changing an overload's parameters changes which
        /// export it binds to.
        /// </summary>
        public int MRFFmpeg_DecodeFrameAndShowHW(IntPtr source, int size)
        {
            if (handle == IntPtr.Zero)
                return -1;

            return MR_FFmpeg_DecodeFrameAndShowHW2(ref handle, source, size);
        }
        public int MRFFmpeg_DecodeFrameAndShowHW(byte[] source, int size)
        {
            if (handle == IntPtr.Zero)
                return -1;

            return MR_FFmpeg_DecodeFrameAndShowHW2(ref handle, source, size);
        }
        /// <summary>
        /// snapshotPath goes across as a UTF-16 string, and the native side writes isSuccess back
        /// through the ref.
        /// </summary>
        public int MRFFmpeg_DecodeFrameAndShowHW(IntPtr source, int size, string snapshotPath, ref bool isSuccess)
        {
            if (handle == IntPtr.Zero)
                return -1;

            return MR_FFmpeg_DecodeFrameAndShowHW3(ref handle, source, size, snapshotPath, ref isSuccess);
        }
        public int MRFFmpeg_DecodeFrameAndShowHW(byte[] source, int size, string snapshotPath, ref bool isSuccess)
        {
            if (handle == IntPtr.Zero)
                return -1;

            return MR_FFmpeg_DecodeFrameAndShowHW3(ref handle, source, size, snapshotPath, ref isSuccess);
        }

        /// <summary>
        /// Besides the output pointer and size, format is passed by ref, so the native side can
        /// report the pixel format of the returned buffer.
        /// </summary>
        public int MRFFmpeg_DecodeFrameAndShowHW(byte[] source, int size, ref IntPtr output, ref int width, ref int height, ref PIXEL_FMT_COLOR format, bool autoAllocMemory)
        {
            if (handle == IntPtr.Zero)
                return -1;

            return MR_FFmpeg_DecodeFrameAndShowHW4(ref handle, source, size, ref output, ref width, ref height, ref format, autoAllocMemory);
        }
        public int MRFFmpeg_DecodeFrameAndShowHW(IntPtr source, int size, ref IntPtr output, ref int width, ref int height, ref PIXEL_FMT_COLOR format, bool autoAllocMemory)
        {
            if (handle == IntPtr.Zero)
                return -1;

            return MR_FFmpeg_DecodeFrameAndShowHW4(ref handle, source, size, ref output, ref width, ref height, ref format, autoAllocMemory);
        }

        /// <summary>
        /// Returns only the frame dimensions through width and height, with no output buffer.
        /// </summary>
        public int MRFFmpeg_DecodeFrameAndShowHW(IntPtr source, int size, ref int width, ref int height)
        {
            if (handle == IntPtr.Zero)
                return -1;

            return MR_FFmpeg_DecodeFrameAndShowHW5(ref handle, source, size, ref width, ref height);
        }
        public int MRFFmpeg_DecodeFrameAndShowHW(byte[] source, int size, ref int width, ref int height)
        {
            if (handle == IntPtr.Zero)
                return -1;

            return MR_FFmpeg_DecodeFrameAndShowHW5(ref handle, source, size, ref width, ref height);
        }
        /// <summary>
        /// Combines the output buffer, size and format returns with the snapshot path and isSuccess
        /// in a single call.
        /// </summary>
        public int MRFFmpeg_DecodeFrameAndShowHW(byte[] source, int size, ref IntPtr output, ref int width, ref int height, ref PIXEL_FMT_COLOR format, bool autoAllocMemory, string snapshotPath, ref bool isSuccess)
        {
            if (handle == IntPtr.Zero)
                return -1;

            return MR_FFmpeg_DecodeFrameAndShowHW(ref handle, source, size, ref output, ref width, ref height, ref format, autoAllocMemory, snapshotPath, ref isSuccess);
        }
        public int MRFFmpeg_DecodeFrameAndShowHW(IntPtr source, int size, ref IntPtr output, ref int width, ref int height, ref PIXEL_FMT_COLOR format, bool autoAllocMemory, string snapshotPath, ref bool isSuccess)
        {
            if (handle == IntPtr.Zero)
                return -1;

            return MR_FFmpeg_DecodeFrameAndShowHW(ref handle, source, size, ref output, ref width, ref height, ref format, autoAllocMemory, snapshotPath, ref isSuccess);
        }

        /// <summary>
        /// Takes no frame data, only the handle.
        /// </summary>
        public int MRFFmpeg_DecodeFrameAndShowUpdateFrameHW()
        {
            if (handle == IntPtr.Zero)
                return -1;

            return MR_FFmpeg_DecodeFrameAndShowUpdateFrameHW(ref handle);
        }
        /// <summary>
        /// Takes only a path, which is sent as a UTF-16 string, plus the handle. No frame data is
        /// passed.
        /// </summary>
        public int MRFFmpeg_DecodeFrameAndShowSnapshotHW(string snapshotPath)
        {
            if (handle == IntPtr.Zero)
                return -1;

            return MR_FFmpeg_DecodeFrameAndShowSnapshotHW(ref handle, snapshotPath);
        }
        /// <summary>
        /// The same handle serves audio. The decoded output pointer comes back through the ref
        /// parameter, with no length reported separately.
        /// </summary>
        public int MRFFmpeg_DecodeAudio(byte[] source, int size, ref IntPtr output, bool autoAllocMemory)
        {
            if (handle == IntPtr.Zero)
                return -1;

            return MR_FFmpeg_DecodeAudio(ref handle, source, size, ref output, autoAllocMemory);
        }
        public int MRFFmpeg_DecodeAudio(IntPtr source, int size, ref IntPtr output, bool autoAllocMemory)
        {
            if (handle == IntPtr.Zero)
                return -1;

            return MR_FFmpeg_DecodeAudio(ref handle, source, size, ref output, autoAllocMemory);
        }
        /// <summary>
        /// Also called unconditionally from Dispose(bool), so an explicit call here followed by
        /// Dispose makes two native close calls.
        /// </summary>
        public int MRFFmpeg_CloseDecoder()
        {
            if (handle == IntPtr.Zero)
                return -1;

            return MR_FFmpeg_CloseDecoder(ref handle);
        }
        /// <summary>
        /// Opens an encoder on the same handle the decoder uses, with the frame size and rate
        /// given. Dispose does not close it, so call MRFFmpeg_CloseEncoder before disposing.
        /// </summary>
        public int MRFFmpeg_OpenEncoder(int width, int height, int fps)
        {
            if (handle == IntPtr.Zero)
                return -1;

            return MR_FFmpeg_OpenEncoder(ref handle, width, height, fps);
        }
        /// <summary>
        /// Routes to OpenEncoder2, adding the pixel format of the frames that MRFFmpeg_EncodeFrame
        /// will receive.
        /// </summary>
        public int MRFFmpeg_OpenEncoder(int width, int height, int fps, PIXEL_FMT_COLOR sourceColor)
        {
            if (handle == IntPtr.Zero)
                return -1;

            return MR_FFmpeg_OpenEncoder2(ref handle, width, height, fps, sourceColor);
        }
        /// <summary>
        /// The only encode input form is an IntPtr with an explicit size; there is no byte[]
        /// overload. The encoded result comes back through encoded_frame.
        /// </summary>
        public int MRFFmpeg_EncodeFrame(IntPtr inputdata, int inputsize, ref IntPtr encoded_frame)
        {
            if (handle == IntPtr.Zero)
                return -1;

            return MR_FFmpeg_EncodeFrame(ref handle, inputdata, inputsize, ref encoded_frame);
        }
        /// <summary>
        /// Takes no input data; only the encoded_frame pointer is written back.
        /// </summary>
        public int MRFFmpeg_EncodeDelayFrame(ref IntPtr encoded_frame)
        {
            if (handle == IntPtr.Zero)
                return -1;

            return MR_FFmpeg_EncodeDelayFrame(ref handle, ref encoded_frame);
        }
        /// <summary>
        /// Dispose never calls this, so it has to be called explicitly while the handle is still
        /// alive.
        /// </summary>
        public int MRFFmpeg_CloseEncoder()
        {
            if (handle == IntPtr.Zero)
                return -1;

            return MR_FFmpeg_CloseEncoder(ref handle);
        }
        /// <summary>
        /// The URL is marshaled as a narrow ANSI string. This overload passes a timeout and takes
        /// the library's default output color.
        /// </summary>
        public int MRFFmpeg_OpenRTSP(string rtspURL, int timeout)
        {
            if (handle == IntPtr.Zero)
                return -1;

            return MR_FFmpeg_OpenRTSP(ref handle, rtspURL, timeout);
        }
        /// <summary>
        /// Routes to OpenRTSP2, which takes an output color but no timeout.
        /// </summary>
        public int MRFFmpeg_OpenRTSP(string rtspURL, PIXEL_FMT_COLOR outputColor)
        {
            if (handle == IntPtr.Zero)
                return -1;

            return MR_FFmpeg_OpenRTSP2(ref handle, rtspURL, outputColor);
        }
        /// <summary>
        /// Routes to OpenRTSP3, which takes both a timeout and an output color.
        /// </summary>
        public int MRFFmpeg_OpenRTSP(string rtspURL, int timeout, PIXEL_FMT_COLOR outputColor)
        {
            if (handle == IntPtr.Zero)
                return -1;

            return MR_FFmpeg_OpenRTSP3(ref handle, rtspURL, timeout, outputColor);
        }
        /// <summary>
        /// type is a plain int ref rather than a FRAME_TYPE, so compare it after casting if needed.
        /// </summary>
        public int MRFFmpeg_GetRawFrameRTSP(ref IntPtr output, ref int type)
        {
            if (handle == IntPtr.Zero)
                return -1;

            return MR_FFmpeg_GetRawFrameRTSP(ref handle, ref output, ref type);
        }
        /// <summary>
        /// Returns decoded pixels, size and type as separate ref values. The FrameStruct overload
        /// below returns the same kinds of data in one struct.
        /// </summary>
        public int MRFFmpeg_GetDecodeFrameRTSP(ref IntPtr output, ref int width, ref int height, ref int type, bool autoAllocMemory)
        {
            if (handle == IntPtr.Zero)
                return -1;

            return MR_FFmpeg_GetDecodeFrameRTSP(ref handle, ref output, ref width, ref height, ref type, autoAllocMemory);
        }
        public int MRFFmpeg_GetDecodeFrameRTSP(ref FrameStruct output, bool autoAllocMemory)
        {
            if (handle == IntPtr.Zero)
                return -1;

            return MR_FFmpeg_GetDecodeFrameRTSP2(ref handle, ref output, autoAllocMemory);
        }
        /// <summary>
        /// The enum is sent as its int value, so MR_PTZ_STOP arrives as 11. value is passed through
        /// unchanged.
        /// </summary>
        public int MRFFmpeg_SendRTSPCommand(MRS_REMOTE_COMMAND cmd, int value)
        {
            if (handle == IntPtr.Zero)
                return -1;

            return MR_FFmpeg_SendRTSPCommand(ref handle, cmd, value);
        }
        /// <summary>
        /// The native side receives only a function pointer made from this delegate, so the
        /// delegate is kept in a field for as long as the native side may call back; the garbage
        /// collector cannot reclaim it before a later status report.
        /// </summary>
        public int MRFFmpeg_SetCallbackRTSPStatus(CallbackRTSPStatus fn)
        {
            if (handle == IntPtr.Zero)
                return -1;

            // Stored before the native registration so that the delegate is already reachable when
            // native code first holds its pointer. A later call replaces the field, which drops
            // the only reference this class kept to the previous delegate.
            callbackRTSPStatus = fn;
            return MR_FFmpeg_SetCallbackRTSPStatus(ref handle, fn);
        }
        public int MRFFmpeg_InterruptRTSP()
        {
            // The lock is on an interned string literal, so it is shared by every MRFFmpeg
            // instance and by any other code that locks the same literal. This call and
            // MRFFmpeg_CloseRTSP therefore run one at a time across all instances. The read and
            // decode methods take no lock and are not serialized against them.
            lock ("API")
            {
                if (handle == IntPtr.Zero)
                    return -1;
                return MR_FFmpeg_InterruptRTSP(ref handle);
            }

            
        }
        /// <summary>
        /// Uses the same "API" lock as MRFFmpeg_InterruptRTSP. Dispose does not call this, so close
        /// an open stream before disposing.
        /// </summary>
        public int MRFFmpeg_CloseRTSP()
        {
            lock ("API")
            {
                if (handle == IntPtr.Zero)
                    return -1;
                return MR_FFmpeg_CloseRTSP(ref handle);
            }

        }
        /// <summary>
        /// Changes the output color on an existing handle, outside of the open calls that also
        /// accept one.
        /// </summary>
        public int MRFFmpeg_SetOutputColor(PIXEL_FMT_COLOR outputColor)
        {
            if (handle == IntPtr.Zero)
                return -1;

            return MR_FFmpeg_SetOutputColor(ref handle, outputColor);
        }
        /// <summary>
        /// With no handle, this returns PIXEL_ERROR (-1) instead of the int -1 the other methods
        /// use.
        /// </summary>
        public PIXEL_FMT_COLOR MRFFmpeg_GetOutputColor()
        {
            if (handle == IntPtr.Zero)
                return PIXEL_FMT_COLOR.PIXEL_ERROR;

            return MR_FFmpeg_GetOutputColor(ref handle);
        }
        /// <summary>
        /// Static and handle-free; the parameter names are used as they stand. Using the enum's bit
        /// depths, converting to a 640x360 RGB24 image means a packed result of 640*360*3 = 691,200
        /// bytes.
        /// </summary>
        public static int MRFFmpeg_ColorConvertAndScaleSize(IntPtr data, int srcWidth, int srcHeight, PIXEL_FMT_COLOR srcForamt, ref IntPtr output, int dstWidth, int dstHeight,PIXEL_FMT_COLOR dstForamt)
        {
            return MR_FFmpeg_ColorConvertAndScaleSize(data, srcWidth, srcHeight, srcForamt, ref output, dstWidth, dstHeight, dstForamt);
        }
        /// <summary>
        /// Static and handle-free. The buffer pointer is passed by ref together with length.
        /// </summary>
        public static int MRFFmpeg_BGR2RGB(ref IntPtr output,int length)
        {
            return MR_FFmpeg_BGR2RGB(ref output,length);
        }
        /// <summary>
        /// FrameStruct.Release calls this on its data field. Being static, it works even after the
        /// instance that produced the buffer has been disposed.
        /// </summary>
        public static int MRFFmpeg_FreeBuffer(ref IntPtr output)
        {
            return MR_FFmpeg_FreeBuffer(ref output);
        }
        /// <summary>
        /// A separate free entry point from MRFFmpeg_FreeBuffer, taking the same ref pointer.
        /// </summary>
        public static int MRFFmpeg_FreeAudioBuffer(ref IntPtr output)
        {
            return MR_FFmpeg_FreeAudioBuffer(ref output);
        }
        /// <summary>
        /// Static, so frame dimensions can be read from a bitstream without constructing an
        /// instance or opening a decoder. The result is written into width and height.
        /// </summary>
        public static int MRFFmpeg_GetVideoWidthHeight(byte[] data, int size, ref int width, ref int height)
        {
            return MR_FFmpeg_GetVideoWidthHeight(data, size, ref width, ref height);
        }
        public static int MRFFmpeg_GetVideoWidthHeight(IntPtr data, int size, ref int width, ref int height)
        {
            return MR_FFmpeg_GetVideoWidthHeight(data, size, ref width, ref height);
        }
        /// <summary>
        /// Routes to GetVideoWidthHeight2, which also takes the codec the data is in.
        /// </summary>
        public static int MRFFmpeg_GetVideoWidthHeight(byte[] data, int size, ref int width, ref int height, AV_CODEC_FMT avCodecFormat)
        {
            return MR_FFmpeg_GetVideoWidthHeight2(data, size, ref width, ref height,avCodecFormat);
        }
        public static int MRFFmpeg_GetVideoWidthHeight(IntPtr data, int size, ref int width, ref int height , AV_CODEC_FMT avCodecFormat)
        {
            return MR_FFmpeg_GetVideoWidthHeight2(data, size, ref width, ref height, avCodecFormat);
        }
        /// <summary>
        /// Only the pointer to the frame is passed; no length goes with it. The int result is cast
        /// to AV_CODEC_FMT without a range check, so a native value such as 2 produces an enum
        /// value matching none of the names. Enum.IsDefined distinguishes that case.
        /// </summary>
        public static AV_CODEC_FMT MRFFmpeg_GetVideoCodec(byte[] IFrame)
        {
            return (AV_CODEC_FMT)MR_FFmpeg_GetVideoCodec(IFrame);
        }
        public static AV_CODEC_FMT MRFFmpeg_GetVideoCodec(IntPtr IFrame)
        {
            return (AV_CODEC_FMT)MR_FFmpeg_GetVideoCodec(IFrame);
        }
        /// <summary>
        /// Unlike the other instance methods, this returns nothing and silently does nothing when
        /// there is no handle.
        /// </summary>
        public void MRFFmpeg_FlushBuffers()
        {
            if (handle == IntPtr.Zero)
                return;
            MR_FFmpeg_FlushBuffers(ref handle);
        }
    }

}
