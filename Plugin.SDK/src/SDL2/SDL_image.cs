/*
 * Declares SDL2_image's init, quit and image-loading calls through P/Invoke; IMG_Init comes before
 * loading and IMG_Quit after it.
 */
using System;
using System.Runtime.InteropServices;

namespace Plugin.SDK.SDL2
{
    /// <summary>
    /// Binding to SDL2_image (Debian libsdl2-image-2.0-0), only the members DrawSDL uses.
    /// </summary>
    public static class SDL_image
    {
        private const string nativeLibName = "libSDL2_image-2.0.so.0";

        [Flags]
        public enum IMG_InitFlags
        {
            /// <summary>
            /// The flags are ORed together, and IMG_Init returns the ones it managed to set up.
            /// </summary>
            IMG_INIT_JPG = 0x00000001,
            IMG_INIT_PNG = 0x00000002,
            IMG_INIT_TIF = 0x00000004,
            IMG_INIT_WEBP = 0x00000008
        }

        [DllImport(nativeLibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int IMG_Init(IMG_InitFlags flags);

        [DllImport(nativeLibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void IMG_Quit();

        /// <summary>
        /// Returns a surface to free with SDL_FreeSurface, or IntPtr.Zero on failure.
        /// </summary>
        [DllImport(nativeLibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr IMG_Load([MarshalAs(UnmanagedType.LPStr)] string file);

        [DllImport(nativeLibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr IMG_LoadTexture(IntPtr renderer, [MarshalAs(UnmanagedType.LPStr)] string file);
    }
}
