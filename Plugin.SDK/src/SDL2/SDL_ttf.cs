/*
 * Declares SDL2_ttf calls that open fonts, measure text and render it to surfaces. TTF_Init must
 * succeed before TTF_OpenFont, and fonts are closed before TTF_Quit.
 */
using System;
using System.Runtime.InteropServices;

namespace Plugin.SDK.SDL2
{
    /// <summary>
    /// Binding to SDL2_ttf (Debian libsdl2-ttf-2.0-0), only the members DrawSDL uses.
    /// </summary>
    public static class SDL_ttf
    {
        private const string nativeLibName = "libSDL2_ttf-2.0.so.0";

        [DllImport(nativeLibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int TTF_Init();

        [DllImport(nativeLibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void TTF_Quit();

        /// <summary>
        /// ptsize is the point size; returns IntPtr.Zero when the file can't be opened.
        /// </summary>
        [DllImport(nativeLibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr TTF_OpenFont([MarshalAs(UnmanagedType.LPStr)] string file, int ptsize);

        [DllImport(nativeLibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void TTF_CloseFont(IntPtr font);

        /// <summary>
        /// Style bits are ORed together: 0 normal, 1 bold, 2 italic, 4 underline.
        /// </summary>
        [DllImport(nativeLibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void TTF_SetFontStyle(IntPtr font, int style);

        /// <summary>
        /// The text goes as UTF-16 (Uint16*).
        /// </summary>
        [DllImport(nativeLibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int TTF_SizeUNICODE(IntPtr font, [MarshalAs(UnmanagedType.LPWStr)] string text, out int w, out int h);

        /// <summary>
        /// Returns a 32-bit surface with antialiased alpha, to turn into a texture and free with
        /// SDL_FreeSurface; returns IntPtr.Zero on failure.
        /// </summary>
        [DllImport(nativeLibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr TTF_RenderUNICODE_Blended(IntPtr font, [MarshalAs(UnmanagedType.LPWStr)] string text, SDL.SDL_Color fg);
    }
}
