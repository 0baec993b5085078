/*
 * Declares the SDL2 entry points, constants and C-layout structs that callers reach through
 * P/Invoke, each import loading the same shared library by name. A usual path runs SDL_Init, then
 * SDL_CreateWindowFrom on an existing native window, then SDL_CreateRenderer. Each frame then sets
 * a draw color, clears, draws or copies textures and calls SDL_RenderPresent. Teardown reverses
 * this order, with SDL_Quit last, and struct field order and types must match SDL's C headers.
 */
using System;
using System.Runtime.InteropServices;

namespace Plugin.SDK.SDL2
{
    /// <summary>
    /// Binding to the SDL2 library (Debian libsdl2-2.0-0), only the members DrawSDL and
    /// FlyController use (and SDL_Surface, read by the SDK's example).
    /// </summary>
    public static class SDL
    {
        /// <summary>
        /// Every DllImport below names this constant, so the runtime loads this exact versioned
        /// file name and changing it moves all imports at once.
        /// </summary>
        private const string nativeLibName = "libSDL2-2.0.so.0";

        public const string SDL_HINT_WINDOWS_DISABLE_THREAD_NAMING = "SDL_WINDOWS_DISABLE_THREAD_NAMING";
        public const string SDL_HINT_RENDER_SCALE_QUALITY = "SDL_RENDER_SCALE_QUALITY";

        /// <summary>
        /// Init flags are bits to OR together for SDL_Init, e.g. SDL_INIT_VIDEO | SDL_INIT_AUDIO =
        /// 0x20 | 0x10 = 0x30.
        /// </summary>
        public const uint SDL_INIT_TIMER = 0x00000001;
        public const uint SDL_INIT_AUDIO = 0x00000010;
        public const uint SDL_INIT_VIDEO = 0x00000020;
        public const uint SDL_INIT_JOYSTICK = 0x00000200;
        public const uint SDL_INIT_HAPTIC = 0x00001000;
        public const uint SDL_INIT_GAMECONTROLLER = 0x00002000;

        public const uint SDL_PIXELFORMAT_RGB565 = 0x15151002;
        public const uint SDL_PIXELFORMAT_IYUV = 0x56555949;
        /// <summary>
        /// RGB24 packs 3 bytes per pixel while RGB888 and ARGB8888 take 4, so a 640-pixel row needs
        /// a pitch of 1920 or 2560 bytes.
        /// </summary>
        public const uint SDL_PIXELFORMAT_RGB24 = 0x17101803;
        public const uint SDL_PIXELFORMAT_RGB888 = 0x16161804;
        public const uint SDL_PIXELFORMAT_ARGB8888 = 0x16362004;

        /// <summary>
        /// One S16 sample is 2 bytes, so a stereo buffer of 1024 samples holds 1024 * 2 * 2 = 4096
        /// bytes.
        /// </summary>
        public const ushort AUDIO_S16SYS = 0x8010;
        public const int SDL_MIX_MAXVOLUME = 128;

        [Flags]
        public enum SDL_RendererFlags : uint
        {
            SDL_RENDERER_SOFTWARE = 0x00000001,
            SDL_RENDERER_ACCELERATED = 0x00000002,
            SDL_RENDERER_PRESENTVSYNC = 0x00000004,
            SDL_RENDERER_TARGETTEXTURE = 0x00000008
        }

        public enum SDL_BlendMode
        {
            SDL_BLENDMODE_NONE = 0x00000000,
            /// <summary>
            /// BLEND lets the alpha given to SDL_SetRenderDrawColor blend lines and rectangles over
            /// what is already drawn; with NONE the alpha is copied as is.
            /// </summary>
            SDL_BLENDMODE_BLEND = 0x00000001
        }

        public enum SDL_RendererFlip
        {
            SDL_FLIP_NONE = 0x00000000,
            SDL_FLIP_HORIZONTAL = 0x00000001,
            SDL_FLIP_VERTICAL = 0x00000002
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct SDL_Color
        {
            public byte r;
            public byte g;
            public byte b;
            public byte a;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct SDL_Rect
        {
            public int x;
            public int y;
            public int w;
            public int h;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct SDL_Point
        {
            public int x;
            public int y;
        }

        /// <summary>
        /// The leading fields of SDL_Surface, read from a surface pointer (IMG_Load).
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct SDL_Surface
        {
            /// <summary>
            /// Only the surface's first fields are mirrored, so read this from a native pointer and
            /// never hand it to SDL; on 64-bit, sequential layout pads 4 bytes after flags so
            /// format sits where C puts it.
            /// </summary>
            public uint flags;
            public IntPtr format;
            public int w;
            public int h;
            /// <summary>
            /// pitch is bytes per row and can exceed w times bytes per pixel, so pixel (x, y) lies
            /// at pixels + y * pitch + x * bytesPerPixel.
            /// </summary>
            public int pitch;
            public IntPtr pixels;
        }

        [StructLayout(LayoutKind.Sequential)]
        public unsafe struct SDL_RendererInfo
        {
            public IntPtr name;
            public uint flags;
            public uint num_texture_formats;
            public fixed uint texture_formats[16];
            public int max_texture_width;
            public int max_texture_height;
        }

        /// <summary>
        /// SDL calls this on its own audio thread to fill len bytes at stream; the delegate object
        /// must stay referenced from managed code while audio is open, or the collector can reclaim
        /// what the native pointer still calls.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void SDL_AudioCallback(IntPtr userdata, IntPtr stream, int len);

        /// <summary>
        /// Sequential layout puts the native 2-byte padding between samples and size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct SDL_AudioSpec
        {
            public int freq;
            public ushort format;
            public byte channels;
            public byte silence;
            /// <summary>
            /// samples is the buffer length in sample frames; SDL fills size on open, e.g. 1024
            /// samples * 2 channels * 2 bytes = 4096.
            /// </summary>
            public ushort samples;
            public uint size;
            public SDL_AudioCallback callback;
            public IntPtr userdata;
        }

        [DllImport(nativeLibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int SDL_SetHint([MarshalAs(UnmanagedType.LPStr)] string name, [MarshalAs(UnmanagedType.LPStr)] string value);

        [DllImport(nativeLibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SDL_SetMainReady();

        [DllImport(nativeLibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int SDL_Init(uint flags);

        [DllImport(nativeLibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SDL_Quit();

        /// <summary>
        /// Wraps an existing native window handle instead of opening a new window, and destroying
        /// the SDL window leaves the native one in place; returns IntPtr.Zero on failure.
        /// </summary>
        [DllImport(nativeLibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr SDL_CreateWindowFrom(IntPtr data);

        [DllImport(nativeLibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SDL_DestroyWindow(IntPtr window);

        [DllImport(nativeLibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr SDL_CreateRenderer(IntPtr window, int index, SDL_RendererFlags flags);

        [DllImport(nativeLibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int SDL_GetRendererInfo(IntPtr renderer, out SDL_RendererInfo info);

        /// <summary>
        /// Also frees every texture created on this renderer, so those textures must not be used or
        /// destroyed afterwards.
        /// </summary>
        [DllImport(nativeLibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SDL_DestroyRenderer(IntPtr renderer);

        [DllImport(nativeLibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int SDL_SetRenderDrawBlendMode(IntPtr renderer, SDL_BlendMode blendMode);

        [DllImport(nativeLibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int SDL_SetRenderDrawColor(IntPtr renderer, byte r, byte g, byte b, byte a);

        [DllImport(nativeLibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int SDL_RenderClear(IntPtr renderer);

        /// <summary>
        /// The back buffer's contents are undefined after presenting, so each frame starts with
        /// SDL_RenderClear.
        /// </summary>
        [DllImport(nativeLibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SDL_RenderPresent(IntPtr renderer);

        [DllImport(nativeLibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int SDL_RenderDrawLine(IntPtr renderer, int x1, int y1, int x2, int y2);

        /// <summary>
        /// Joins the first count points with count - 1 segments, e.g. 4 points draw 3 lines; count
        /// must not exceed the array length.
        /// </summary>
        [DllImport(nativeLibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int SDL_RenderDrawLines(IntPtr renderer, [In] SDL_Point[] points, int count);

        [DllImport(nativeLibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int SDL_RenderDrawPoint(IntPtr renderer, int x, int y);

        [DllImport(nativeLibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int SDL_RenderDrawRect(IntPtr renderer, ref SDL_Rect rect);

        [DllImport(nativeLibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int SDL_RenderFillRect(IntPtr renderer, ref SDL_Rect rect);

        [DllImport(nativeLibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr SDL_CreateTextureFromSurface(IntPtr renderer, IntPtr surface);

        [DllImport(nativeLibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr SDL_CreateTexture(IntPtr renderer, uint format, int access, int w, int h);

        [DllImport(nativeLibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int SDL_UpdateTexture(IntPtr texture, IntPtr rect, IntPtr pixels, int pitch);

        [DllImport(nativeLibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SDL_DestroyTexture(IntPtr texture);

        [DllImport(nativeLibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int SDL_RenderCopy(IntPtr renderer, IntPtr texture, IntPtr srcrect, ref SDL_Rect dstrect);

        /// <summary>
        /// angle is in degrees clockwise about center, measured from dstrect's top-left, e.g.
        /// center (50, 25) turns a 100 by 50 rectangle about its middle.
        /// </summary>
        [DllImport(nativeLibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int SDL_RenderCopyEx(IntPtr renderer, IntPtr texture, ref SDL_Rect srcrect, ref SDL_Rect dstrect,
            double angle, ref SDL_Point center, SDL_RendererFlip flip);

        /// <summary>
        /// The surface uses the pixel buffer in place without copying, so the buffer must stay
        /// alive and unmoved until SDL_FreeSurface.
        /// </summary>
        [DllImport(nativeLibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr SDL_CreateRGBSurfaceFrom(IntPtr pixels, int width, int height, int depth, int pitch,
            uint Rmask, uint Gmask, uint Bmask, uint Amask);

        [DllImport(nativeLibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int SDL_SetColorKey(IntPtr surface, int flag, uint key);

        [DllImport(nativeLibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SDL_FreeSurface(IntPtr surface);

        /// <summary>
        /// Passing IntPtr.Zero for obtained makes SDL convert to exactly the desired format; the
        /// device opens paused until SDL_PauseAudio(0).
        /// </summary>
        [DllImport(nativeLibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int SDL_OpenAudio(ref SDL_AudioSpec desired, IntPtr obtained);

        [DllImport(nativeLibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SDL_CloseAudio();

        [DllImport(nativeLibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SDL_PauseAudio(int pause_on);

        /// <summary>
        /// Adds len bytes of src onto dst in the opened device's format, clipping the sum; volume
        /// runs from 0 to SDL_MIX_MAXVOLUME.
        /// </summary>
        [DllImport(nativeLibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SDL_MixAudio(IntPtr dst, IntPtr src, uint len, int volume);

        [DllImport(nativeLibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SDL_Delay(uint ms);
    }
}
