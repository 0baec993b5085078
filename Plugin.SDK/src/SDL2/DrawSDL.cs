/*
 * Wraps SDL around an existing native window so that shapes, text, bitmaps and raw video frames
 * can be drawn into it, and drives the SDL audio device from one caller-supplied buffer at a time.
 * Open starts SDL and stores the frame format, then CreateWindow builds the window, the renderer,
 * SDL_ttf and SDL_image. Draw calls render into the renderer, and DrawUpdate shows the result. Raw
 * frames go through one reused texture whose SDL format comes from setDrawImageColorFormat, while
 * bitmaps become temporary textures. Audio runs from AudioOpen through SetAudioData, which waits
 * while the FillAudio callback drains the buffer.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Text;

namespace Plugin.SDK.SDL2
{
    /// <summary>
    /// Owns native SDL handles for the window, renderer, font and frame texture. Each Draw method
    /// returns without effect while mRenderer is zero.
    /// </summary>
    public class DrawSDL : IDisposable
    {
        /// <summary>
        /// Bit flags that can be OR-ed together. SetFont passes the combined value to
        /// TTF_SetFontStyle as an int.
        /// </summary>
        public enum FontStyle
        {
            Normal = 0x00,
            Bold = 0x01,
            Italic = 0x02,
            Underline = 0x04,
            StrikeThrough = 0x08
        }
        /// <summary>
        /// Pixel layouts of incoming raw frames. setDrawImageColorFormat maps each one to an SDL
        /// texture format, with R8G8B8 and RGB24 sharing one, and answers PIXEL_ERROR with -1.
        /// </summary>
        public enum PIXEL_FMT_COLOR
        {
            PIXEL_ERROR = -1,
            PIXEL_RGB565LE = 0,
            PIXEL_RGB24 = 1,
            PIXEL_YUV420P = 2,
            PIXEL_R8G8B8 = 3,
            PIXEL_RGB888 = 4,
            PIXEL_ARGB888 = 5,
        }
        /// <summary>
        /// Layout of incoming raw frames. DrawImageByte and the raw-pointer DrawImageEX pick the
        /// row pitch from it. It is only stored together with a valid currentColor, so it never
        /// holds PIXEL_ERROR.
        /// </summary>
        PIXEL_FMT_COLOR inputColor;
        IntPtr mWindow = IntPtr.Zero;
        IntPtr mRenderer = IntPtr.Zero;
        /// <summary>
        /// Font opened by SetFont. DrawString and GetDrawStringRect use it, so SetFont has to run
        /// before them.
        /// </summary>
        IntPtr mFont = IntPtr.Zero;
        bool isHWAccelerated = false;
        /// <summary>
        /// Filled only when a renderer is created. GetCurrentRendererName reads its name pointer.
        /// </summary>
        SDL.SDL_RendererInfo drinfo;

        [DllImport("gdi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool GetFontResourceInfoW(string lpszFilename, [In, Out] ref int cbBuffer, [Out] StringBuilder lpBuffer, int dwQueryType);

        /// <summary>
        /// The field keeps the FillAudio delegate reachable for as long as this object is, while
        /// SDL holds its function pointer.
        /// </summary>
        SDL.SDL_AudioCallback fillAudioCallback;
        bool disposed = false;

        [DllImport("msvcrt.dll", EntryPoint = "memset", CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr MemSet(IntPtr dest, int c, int count);
        /// <summary>
        /// Frame texture shared by DrawImageByte and the raw-pointer DrawImageEX. Zero means the
        /// next frame creates it.
        /// </summary>
        IntPtr mTextureImageByte = IntPtr.Zero;

        /// <summary>
        /// SDL texture format used when the frame texture is created. The snapshot thread also
        /// reads it to choose the bitmap pixel format.
        /// </summary>
        uint currentColor = SDL.SDL_PIXELFORMAT_RGB565;
        /// <summary>
        /// Read position and bytes left in the buffer given to SetAudioData. FillAudio moves
        /// audio_pos forward and counts audio_len down to zero on SDL's audio thread.
        /// </summary>
        IntPtr audio_pos = IntPtr.Zero;
        int audio_len = 0;
        public DrawSDL()
        {
        }
        /// <summary>
        /// Dispose(false) only sets disposed, so native SDL teardown happens only when Dispose() is
        /// called.
        /// </summary>
        ~DrawSDL()
        {
            Dispose(false);
        }

        protected void Dispose(bool disposing)
        {
            if (disposed)
            {
                return;
            }
            if (disposing)
            {
                Close();
            }
            disposed = true;
        }

        /// <summary>
        /// Runs Close once and suppresses finalization. Later calls stop at the disposed check.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Uses YUV420P as the frame format.
        /// </summary>
        public int Open(IntPtr handle)
        {
            return Open(handle, PIXEL_FMT_COLOR.PIXEL_YUV420P);
        }
        /// <summary>
        /// Returns -1 for a zero handle, a failed SDL_Init or an unsupported format. It returns 0
        /// once CreateWindow has run, and CreateWindow throws if setting up the renderer, TTF or
        /// SDL_image fails.
        /// </summary>
        public int Open(IntPtr handle, PIXEL_FMT_COLOR imageColor)
        {
            if (handle == IntPtr.Zero)
            {
                return -1;
            }
            // A window from an earlier Open is destroyed here. The frame texture is dropped so
            // that the next frame recreates it in the new format.
            if (mWindow != IntPtr.Zero)
            {
                SDL.SDL_DestroyWindow(mWindow);
            }
            if (mTextureImageByte != IntPtr.Zero)
            {
                SDL.SDL_DestroyTexture(mTextureImageByte);
                mTextureImageByte = IntPtr.Zero;
            }
            SDL.SDL_SetHint(SDL.SDL_HINT_WINDOWS_DISABLE_THREAD_NAMING, "1");
            SDL.SDL_SetMainReady();
            SDL.SDL_SetHint(SDL.SDL_HINT_RENDER_SCALE_QUALITY, "1");
            uint SDL_INIT_FLAG = SDL.SDL_INIT_TIMER | SDL.SDL_INIT_AUDIO | SDL.SDL_INIT_VIDEO | SDL.SDL_INIT_JOYSTICK | SDL.SDL_INIT_HAPTIC | SDL.SDL_INIT_GAMECONTROLLER;
            // The || short-circuits, so the format is only stored after SDL_Init succeeds. For
            // example, PIXEL_ERROR leaves SDL initialized but returns -1 without creating a
            // window.
            if ((SDL.SDL_Init(SDL_INIT_FLAG) < 0) || (setDrawImageColorFormat(imageColor) < 0))
            {
                return -1;
            }
            
            
            CreateWindow(handle);

            return 0;
        }
        /// <summary>
        /// Only called from Dispose(true). It does nothing when no renderer exists; otherwise it
        /// tears down the texture, renderer and window before shutting down SDL_ttf, SDL and
        /// SDL_image.
        /// </summary>
        private void Close()
        {
            if (mRenderer == IntPtr.Zero)
            {
                return;
            }
            // String literals are interned, so every lock("API") in this class locks the same
            // object and runs one at a time with the others.
            lock ("API")
            {
                DestroyWindow();
                SDL_ttf.TTF_Quit();
                SDL.SDL_Quit();
                SDL_image.IMG_Quit();

            }
        }

        /// <summary>
        /// Wraps the existing native window and tries an accelerated vsync renderer first, then a
        /// software one. isHWAccelerated records which attempt succeeded.
        /// </summary>
        public void CreateWindow(IntPtr handle)
        {
            lock ("API")
            {
                mWindow = SDL.SDL_CreateWindowFrom(handle);
                mRenderer = SDL.SDL_CreateRenderer(mWindow, -1,
                    SDL.SDL_RendererFlags.SDL_RENDERER_ACCELERATED | SDL.SDL_RendererFlags.SDL_RENDERER_PRESENTVSYNC | SDL.SDL_RendererFlags.SDL_RENDERER_TARGETTEXTURE);
                isHWAccelerated = true;
                if (mRenderer == IntPtr.Zero)
                {
                    isHWAccelerated = false;
                    mRenderer = SDL.SDL_CreateRenderer(mWindow, -1,
                        SDL.SDL_RendererFlags.SDL_RENDERER_SOFTWARE | SDL.SDL_RendererFlags.SDL_RENDERER_TARGETTEXTURE);

                }
                if (mRenderer != IntPtr.Zero)
                {
                    SDL.SDL_GetRendererInfo(mRenderer, out drinfo);
                }
                // Both renderer attempts failed, so the method throws before TTF and SDL_image are
                // set up, and isHWAccelerated stays false.
                if (mRenderer == IntPtr.Zero)
                {

                    isHWAccelerated = false;
                    throw new InvalidOperationException("SDL_CreateRenderer Error");
                }
                // With blend mode on, the alpha of later draw colors mixes with what is already
                // drawn instead of replacing it.
                SDL.SDL_SetRenderDrawBlendMode(mRenderer, SDL.SDL_BlendMode.SDL_BLENDMODE_BLEND);
                // TTF and SDL_image are started only after a renderer exists, so SetFont and the
                // image loaders depend on CreateWindow having run.
                if (SDL_ttf.TTF_Init() < 0)
                {
                    throw new InvalidOperationException("TTF_Init Error");
                }
                if (SDL_image.IMG_Init(SDL_image.IMG_InitFlags.IMG_INIT_JPG) < 0)
                {
                    throw new InvalidOperationException("SDL_image Error");
                }
            }
        }
        /// <summary>
        /// Returns early when there is no renderer. Otherwise it releases and zeroes the texture,
        /// renderer and window, and the Draw methods do nothing until CreateWindow runs again.
        /// </summary>
        public void DestroyWindow()
        {
            if (mRenderer == IntPtr.Zero)
            {
                return;
            }
            lock ("API")
            {
                // The frame texture goes first: destroying the renderer frees its textures.
                SDL.SDL_DestroyTexture(mTextureImageByte);
                mTextureImageByte = IntPtr.Zero;

                SDL.SDL_DestroyRenderer(mRenderer);
                mRenderer = IntPtr.Zero;

                SDL.SDL_DestroyWindow(mWindow);
                mWindow = IntPtr.Zero;

                GC.Collect();
            }
        }
        /// <summary>
        /// Drops the frame texture so the next raw frame recreates it at that frame's size and the
        /// current format. It then clears to the given color and shows the empty frame.
        /// </summary>
        public void ResetDrawSDL(uint r,uint g,uint b,uint a)
        {
          
            SDL.SDL_DestroyTexture(mTextureImageByte);
            mTextureImageByte = IntPtr.Zero;
            DrawClear(r, g, b, a);
            DrawUpdate();
            GC.Collect();
        }
        /// <summary>
        /// True only when the accelerated renderer was created; false after the software fallback.
        /// </summary>
        public bool GetIsHWAccelerated()
        {
            return isHWAccelerated;
        }

        /// <summary>
        /// Before any renderer exists, drinfo.name is zero and Marshal.PtrToStringAnsi returns
        /// null.
        /// </summary>
        public string GetCurrentRendererName()
        {
            return Marshal.PtrToStringAnsi(drinfo.name);
        }

        /// <summary>
        /// Shows everything drawn since the last present. Draw calls alone change nothing on
        /// screen.
        /// </summary>
        public void DrawUpdate()
        {
            if (mRenderer == IntPtr.Zero)
            {
                return;
            }
            lock ("API")
            {
                SDL.SDL_RenderPresent(mRenderer);
            }
        }

        /// <summary>
        /// The color set here stays the renderer's draw color, so a later DrawClear() reuses it
        /// unless a shape call has changed it.
        /// </summary>
        public void DrawClear(uint r, uint g, uint b, uint a)
        {
            if (mRenderer == IntPtr.Zero)
            {
                return;
            }
            lock ("API")
            {
            SDL.SDL_SetRenderDrawColor(mRenderer, (byte)r, (byte)g, (byte)b, (byte)a);

            SDL.SDL_RenderClear(mRenderer);
            }
        }

        /// <summary>
        /// Clears with the current draw color, which is whatever the last DrawClear or shape call
        /// set.
        /// </summary>
        public void DrawClear()
        {
            if (mRenderer == IntPtr.Zero)
            {
                return;
            }
            lock ("API")
            {
                SDL.SDL_RenderClear(mRenderer);
            }
        }

        /// <summary>
        /// Each shape method sets the renderer draw color and leaves it changed for later
        /// DrawClear() calls.
        /// </summary>
        public void DrawLine(int x1, int y1, int x2, int y2, SDL.SDL_Color color)
        {
            if (mRenderer == IntPtr.Zero)
            {
                return;
            }
            SDL.SDL_SetRenderDrawColor(mRenderer, color.r, color.g, color.b, color.a);

            SDL.SDL_RenderDrawLine(mRenderer, x1, y1, x2, y2);
        }

        /// <summary>
        /// SDL joins consecutive points, so n points give n - 1 connected segments.
        /// </summary>
        public void DrawLines(SDL.SDL_Point[] points, SDL.SDL_Color color)
        {
            if (mRenderer == IntPtr.Zero)
            {
                return;
            }
            SDL.SDL_SetRenderDrawColor(mRenderer, color.r, color.g, color.b, color.a);

            SDL.SDL_RenderDrawLines(mRenderer, points, points.Length);
        }

        /// <summary>
        /// Draws 2 × penWidth + 1 copies of the line, shifted by -penWidth to +penWidth pixels
        /// along x. For example, penWidth 2 gives offsets -2, -1, 0, 1 and 2. A horizontal line
        /// only gets longer by the shift, and a penWidth of 0 or less draws the single centre line.
        /// </summary>
        public void DrawLine(int x1, int y1, int x2, int y2, SDL.SDL_Color color, int penWidth)
        {
            if (mRenderer == IntPtr.Zero)
            {
                return;
            }
            SDL.SDL_SetRenderDrawColor(mRenderer, color.r, color.g, color.b, color.a);
            for (int i = 1; i <= penWidth; i++)
            {
                SDL.SDL_RenderDrawLine(mRenderer, x1 - i, y1, x2 - i, y2);
                SDL.SDL_RenderDrawLine(mRenderer, x1 + i, y1, x2 + i, y2);
            }
            SDL.SDL_RenderDrawLine(mRenderer, x1, y1, x2, y2);
        }

        public void DrawPixel(int x, int y, SDL.SDL_Color color)
        {
            if (mRenderer == IntPtr.Zero)
            {
                return;
            }
            SDL.SDL_SetRenderDrawColor(mRenderer, color.r, color.g, color.b, color.a);
            SDL.SDL_RenderDrawPoint(mRenderer, x, y);
        }

        public void DrawRect(int x, int y, int w, int h, SDL.SDL_Color color)
        {
            if (mRenderer == IntPtr.Zero)
            {
                return;
            }
            SDL.SDL_Rect dst;
            dst.x = x;
            dst.y = y;
            dst.w = w;
            dst.h = h;
            SDL.SDL_SetRenderDrawColor(mRenderer, color.r, color.g, color.b, color.a);
            SDL.SDL_RenderDrawRect(mRenderer, ref dst);
        }

        public void DrawRect(SDL.SDL_Rect rect, SDL.SDL_Color color)
        {
            if (mRenderer == IntPtr.Zero)
            {
                return;
            }
            SDL.SDL_SetRenderDrawColor(mRenderer, color.r, color.g, color.b, color.a);
            SDL.SDL_RenderDrawRect(mRenderer, ref rect);
        }

        public void DrawFillRect(int x, int y, int w, int h, SDL.SDL_Color color)
        {
            if (mRenderer == IntPtr.Zero)
            {
                return;
            }
            SDL.SDL_Rect dst;
            dst.x = x;
            dst.y = y;
            dst.w = w;
            dst.h = h;
            SDL.SDL_SetRenderDrawColor(mRenderer, color.r, color.g, color.b, color.a);
            SDL.SDL_RenderFillRect(mRenderer, ref dst);
        }

        public void DrawFillRect(SDL.SDL_Rect rect, SDL.SDL_Color color)
        {
            if (mRenderer == IntPtr.Zero)
            {
                return;
            }
            SDL.SDL_SetRenderDrawColor(mRenderer, color.r, color.g, color.b, color.a);
            SDL.SDL_RenderFillRect(mRenderer, ref rect);
        }
        /// <summary>
        /// Measures text in the current font. x and y are always 0, and only w and h carry the
        /// size; all four are 0 when no renderer exists.
        /// </summary>
        public void GetDrawStringRect(string text, out SDL.SDL_Rect outRectText)
        {
            if (mRenderer == IntPtr.Zero)
            {
                outRectText.x = 0;
                outRectText.y = 0;
                outRectText.w = 0;
                outRectText.h = 0;
                return;
            }
            outRectText.x = 0;
            outRectText.y = 0;
            SDL_ttf.TTF_SizeUNICODE(mFont, text, out outRectText.w, out outRectText.h);

        }
        /// <summary>
        /// Each channel is cast to byte before the SDL color is built.
        /// </summary>
        public void DrawString(string text, int x, int y, uint r, uint g, uint b, uint a)
        {
            SDL.SDL_Color color;
            color.r = (byte)r;
            color.g = (byte)g;
            color.b = (byte)b;
            color.a = (byte)a;
            DrawString(text, x, y, color);
        }
        /// <summary>
        /// Renders the text to a blended surface, uploads it as a temporary texture and copies it
        /// at its measured size, so the text is not scaled. Both the surface and the texture are
        /// freed on every call.
        /// </summary>
        public void DrawString(string text, int x, int y, SDL.SDL_Color color)
        {
            if (mRenderer == IntPtr.Zero)
            {
                return;
            }
            SDL.SDL_Rect dst = new SDL.SDL_Rect();
            dst.x = x;
            dst.y = y;
            IntPtr textSurface = SDL_ttf.TTF_RenderUNICODE_Blended(mFont, text, color);
            IntPtr texture = SDL.SDL_CreateTextureFromSurface(mRenderer, textSurface);

            SDL_ttf.TTF_SizeUNICODE(mFont, text, out dst.w, out dst.h);

            SDL.SDL_RenderCopy(mRenderer, texture, IntPtr.Zero, ref dst);

            SDL.SDL_FreeSurface(textSurface);
            SDL.SDL_DestroyTexture(texture);
        }

        /// <summary>
        /// Closes any earlier font first. An unknown font name falls back to the file of
        /// Calibri.TTF; if opening still fails, mFont stays zero and an ArgumentException is
        /// thrown.
        /// </summary>
        public void SetFont(string fontName, int size, FontStyle style)
        {
            if (mFont != IntPtr.Zero)
            {
                SDL_ttf.TTF_CloseFont(mFont);
                mFont = IntPtr.Zero;
            }
            string fontPath = GetFontFilePath(fontName);
            if (fontPath == null)
            {
                mFont = SDL_ttf.TTF_OpenFont(GetFontFilePath("Calibri.TTF"), size);
            }
            else
            {
                mFont = SDL_ttf.TTF_OpenFont(fontPath, size);
            }
            if (mFont == IntPtr.Zero)
            {
                throw new ArgumentException("Font Error!", "handle");
            }
            SDL_ttf.TTF_SetFontStyle(mFont, (int)style);
        }

        /// <summary>
        /// Returns the font file path reported by gdi32, or null when either query fails.
        /// </summary>
        public string GetFontFilePath(string fileName)
        {
            int cbBuffer = 0;

            StringBuilder FilePath = new StringBuilder();
            if (!GetFontResourceInfoW(fileName, ref cbBuffer, FilePath, 0x00000004))
            {
                return null;
            }
            // The first call leaves a byte count in cbBuffer, and halving it gives UTF-16
            // characters. For example, 120 bytes makes room for 60 characters before the second
            // call fills FilePath.
            FilePath.Capacity = cbBuffer / 2;
            if (!GetFontResourceInfoW(fileName, ref cbBuffer, FilePath, 0x00000004))
            {
                return null;
            }


            return FilePath.ToString();
        }

        /// <summary>
        /// Returns a new texture that the caller must destroy with SDL_DestroyTexture, or
        /// IntPtr.Zero when there is no renderer or no bitmap. The bitmap stays locked for the
        /// whole conversion.
        /// </summary>
        public IntPtr DrawBitmapToSDLTextureIntPtr(ref Bitmap srcBitmap)
        {
            if (mRenderer == IntPtr.Zero || srcBitmap == null)
            {
                return IntPtr.Zero;
            }
            IntPtr dstSurface = IntPtr.Zero;
            BitmapData imgData = srcBitmap.LockBits(new Rectangle(0, 0,
                                srcBitmap.Width, srcBitmap.Height),
                                ImageLockMode.ReadWrite,
                                PixelFormat.Format32bppArgb);
            SDL.SDL_Rect sRect;
            sRect.x = 0;
            sRect.y = 0;
            sRect.w = srcBitmap.Width;
            sRect.h = srcBitmap.Height;
            // The masks are those of the locked 32bpp ARGB pixels, alpha included, so transparent
            // pixels stay transparent. The surface borrows the locked pixels, so it is freed
            // before UnlockBits.
            dstSurface = SDL.SDL_CreateRGBSurfaceFrom(
                imgData.Scan0,
                srcBitmap.Width,
                srcBitmap.Height,
                32,
                srcBitmap.Width * 4,
                0x00FF0000,
                0x0000FF00,
                0x000000FF,
                0xFF000000);
            uint key = 0;



            SDL.SDL_SetColorKey(dstSurface, 1, key);

            IntPtr texture = SDL.SDL_CreateTextureFromSurface(mRenderer, dstSurface);

            SDL.SDL_FreeSurface(dstSurface);
            dstSurface = IntPtr.Zero;
            srcBitmap.UnlockBits(imgData);
            return texture;
        }
        #region IMAGE
        /// <summary>
        /// Returns 0 on success, with currentColor and inputColor changed together, and -1 with
        /// both unchanged. A frame texture that already exists keeps its old format until
        /// ResetDrawSDL, Open or DestroyWindow drops it.
        /// </summary>
        public int setDrawImageColorFormat(PIXEL_FMT_COLOR imageColor)
        {
            switch (imageColor)
            {
                case PIXEL_FMT_COLOR.PIXEL_YUV420P:
                    currentColor = SDL.SDL_PIXELFORMAT_IYUV;
                    inputColor = imageColor;
                    return 0;
                case PIXEL_FMT_COLOR.PIXEL_RGB565LE:
                    currentColor = SDL.SDL_PIXELFORMAT_RGB565;
                    inputColor = imageColor;
                    return 0;
                case PIXEL_FMT_COLOR.PIXEL_R8G8B8:
                case PIXEL_FMT_COLOR.PIXEL_RGB24:
                    currentColor = SDL.SDL_PIXELFORMAT_RGB24;
                    inputColor = imageColor;
                    return 0;
                case PIXEL_FMT_COLOR.PIXEL_RGB888:
                    currentColor = SDL.SDL_PIXELFORMAT_RGB888;
                    inputColor = imageColor;
                    return 0;
                case PIXEL_FMT_COLOR.PIXEL_ARGB888:
                    currentColor = SDL.SDL_PIXELFORMAT_ARGB8888;
                    inputColor = imageColor;
                    return 0;
                default:
                    return -1;
            }
        }
        /// <summary>
        /// Uploads one raw frame into the frame texture and draws it scaled to dstW×dstH. src must
        /// hold a whole frame in the inputColor layout. srcW sets the pitch of every upload, while
        /// srcH only matters when the texture is created.
        /// </summary>
        public void DrawImageByte(ref IntPtr src, int srcW, int srcH, int dstX, int dstY, int dstW, int dstH)
        {
            if (mRenderer == IntPtr.Zero)
            {
                return;
            }
            if (mTextureImageByte == IntPtr.Zero)
            {
                // The frame texture is created once, at the size and format of the first frame.
                // Later frames reuse it. Only ResetDrawSDL, Open or DestroyWindow drop it, and
                // after that the next frame creates it again with the current size and
                // currentColor.
                mTextureImageByte = SDL.SDL_CreateTexture(mRenderer, currentColor, 1, srcW, srcH);
            }
            lock ("API")
            {
                // Pitch is bytes per row: srcW for YUV420P, and 2, 3 or 4 bytes per pixel for the
                // other layouts. For example, srcW 640 gives 640, 1280, 1920 or 2560.
                switch (inputColor)
                {
                    case PIXEL_FMT_COLOR.PIXEL_YUV420P:
                        SDL.SDL_UpdateTexture(mTextureImageByte, IntPtr.Zero, src, srcW);
                        break;
                    case PIXEL_FMT_COLOR.PIXEL_RGB565LE:
                        SDL.SDL_UpdateTexture(mTextureImageByte, IntPtr.Zero, src, srcW * 2);
                        break;
                    case PIXEL_FMT_COLOR.PIXEL_R8G8B8:
                    case PIXEL_FMT_COLOR.PIXEL_RGB24:
                        SDL.SDL_UpdateTexture(mTextureImageByte, IntPtr.Zero, src, srcW * 3);
                        break;
                    case PIXEL_FMT_COLOR.PIXEL_RGB888:
                    case PIXEL_FMT_COLOR.PIXEL_ARGB888:
                        SDL.SDL_UpdateTexture(mTextureImageByte, IntPtr.Zero, src, srcW * 4);
                        break;


                }
            }
            DrawImage(mTextureImageByte, dstX, dstY, dstW, dstH);
        }
        /// <summary>
        /// Converts the bitmap to a temporary texture, draws it at the bitmap's own size and
        /// destroys the texture again.
        /// </summary>
        public void DrawImage(ref Bitmap srcBitmap, int x, int y)
        {
            if (mRenderer == IntPtr.Zero)
            {
                return;
            }
            IntPtr texture = DrawBitmapToSDLTextureIntPtr(ref srcBitmap);
            DrawImage(texture, x, y, srcBitmap.Width, srcBitmap.Height);
            SDL.SDL_DestroyTexture(texture);

        }

        /// <summary>
        /// Same as above, but the bitmap is scaled to w×h.
        /// </summary>
        public void DrawImage(ref Bitmap srcBitmap, int x, int y, int w, int h)
        {
            if (mRenderer == IntPtr.Zero)
            {
                return;
            }
            IntPtr texture = DrawBitmapToSDLTextureIntPtr(ref srcBitmap);

            DrawImage(texture, x, y, w, h);
            SDL.SDL_DestroyTexture(texture);

        }

        /// <summary>
        /// Copies the whole texture, scaled to w×h. The texture stays owned by the caller.
        /// </summary>
        public void DrawImage(IntPtr texture, int x, int y, int w, int h)
        {
            if (mRenderer == IntPtr.Zero)
            {
                return;
            }
            lock ("API")
            {
                SDL.SDL_Rect dst;
                dst.x = x;
                dst.y = y;
                dst.w = w;
                dst.h = h;

                SDL.SDL_RenderCopy(mRenderer, texture, IntPtr.Zero, ref dst);
            }
        }

        /// <summary>
        /// Uses the whole bitmap as the source region.
        /// </summary>
        public void DrawImageEX(ref Bitmap srcBitmap, int x, int y, int dstW, int dstH, double angle, SDL.SDL_RendererFlip orientation)
        {
            if (mRenderer == IntPtr.Zero)
            {
                return;
            }
            IntPtr texture = DrawBitmapToSDLTextureIntPtr(ref srcBitmap);
            DrawImageEX(texture, srcBitmap.Width, srcBitmap.Height, x, y, dstW, dstH, angle, orientation);
            SDL.SDL_DestroyTexture(texture);
        }
        /// <summary>
        /// Only the top-left srcW×srcH part of the bitmap is drawn.
        /// </summary>
        public void DrawImageEX(ref Bitmap srcBitmap, int srcW, int srcH, int x, int y, int dstW, int dstH, double angle, SDL.SDL_RendererFlip orientation)
        {
            if (mRenderer == IntPtr.Zero)
            {
                return;
            }
            IntPtr texture = DrawBitmapToSDLTextureIntPtr(ref srcBitmap);
            DrawImageEX(texture, srcW, srcH, x, y, dstW, dstH, angle, orientation);
            SDL.SDL_DestroyTexture(texture);
        }
        /// <summary>
        /// Same texture creation and pitch choice as DrawImageByte, but the frame is then drawn
        /// through the rotating overload.
        /// </summary>
        public void DrawImageEX(ref IntPtr src, int srcW, int srcH, int x, int y, int dstW, int dstH, double angle, SDL.SDL_RendererFlip orientation)
        {
            if (mRenderer == IntPtr.Zero)
            {
                return;
            }
            if (mTextureImageByte == IntPtr.Zero)
            {
                mTextureImageByte = SDL.SDL_CreateTexture(mRenderer, currentColor, 1, srcW, srcH);
            }
            switch (inputColor)
            {
                case PIXEL_FMT_COLOR.PIXEL_YUV420P:
                    SDL.SDL_UpdateTexture(mTextureImageByte, IntPtr.Zero, src, srcW);
                    break;
                case PIXEL_FMT_COLOR.PIXEL_RGB565LE:
                    SDL.SDL_UpdateTexture(mTextureImageByte, IntPtr.Zero, src, srcW * 2);
                    break;
                case PIXEL_FMT_COLOR.PIXEL_R8G8B8:
                case PIXEL_FMT_COLOR.PIXEL_RGB24:
                    SDL.SDL_UpdateTexture(mTextureImageByte, IntPtr.Zero, src, srcW * 3);
                    break;
                case PIXEL_FMT_COLOR.PIXEL_RGB888:
                case PIXEL_FMT_COLOR.PIXEL_ARGB888:
                    SDL.SDL_UpdateTexture(mTextureImageByte, IntPtr.Zero, src, srcW * 4);
                    break;


            }

            DrawImageEX(mTextureImageByte, srcW, srcH, x, y, dstW, dstH, angle, orientation);
        }
        /// <summary>
        /// srcRect takes the top-left srcW×srcH region of the texture. angle is in degrees, turning
        /// clockwise around a centre measured from dst's corner. For example, dstW 200 and dstH 101
        /// give (100, 50), because &gt;&gt; 1 halves and rounds down.
        /// </summary>
        public void DrawImageEX(IntPtr texture, int srcW, int srcH, int x, int y, int dstW, int dstH, double angle, SDL.SDL_RendererFlip orientation)
        {
            if (mRenderer == IntPtr.Zero)
            {
                return;
            }
            lock ("API")
            {
                SDL.SDL_Rect srcRect;
                srcRect.x = 0;
                srcRect.y = 0;
                srcRect.w = srcW;
                srcRect.h = srcH;

                SDL.SDL_Rect dst;
                dst.x = x;
                dst.y = y;
                dst.w = dstW;
                dst.h = dstH;

                SDL.SDL_Point center;
                center.x = dstW >> 1;
                center.y = dstH >> 1;

                SDL.SDL_RenderCopyEx(mRenderer, texture, ref srcRect, ref dst, angle, ref center, orientation);
            }
        }
        #endregion
        #region Texture

        /// <summary>
        /// Returns a bitmap of side 2 × radius that the caller owns. The ring is inset by width,
        /// and its size shrinks by twice the width truncated to int. For example, radius 20 and
        /// width 2.5 give a 40×40 bitmap with a 36×36 ellipse at (2.5, 2.5).
        /// </summary>
        public Bitmap GetCircleBitmap(int radius, float width, SDL.SDL_Color color)
        {
            int boxW = radius << 1;
            int boxH = boxW;
            Bitmap resultBMP = new Bitmap(boxW, boxH);
            Graphics g = Graphics.FromImage(resultBMP);
            // Clearing to alpha 0 keeps everything outside the ring transparent once the bitmap
            // becomes a texture.
            g.Clear(System.Drawing.Color.FromArgb(0x00, 0xff, 0xff, 0xff));
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighSpeed;
            Pen pen = new Pen(new SolidBrush(System.Drawing.Color.FromArgb(color.a, color.r, color.g, color.b)), width);
            int doubleWidth = (int)width << 1;
            g.DrawEllipse(pen, width, width, boxW - doubleWidth, boxH - doubleWidth);
            return resultBMP;
        }
        /// <summary>
        /// Returns a new texture that the caller must destroy, or IntPtr.Zero when there is no
        /// renderer.
        /// </summary>
        public IntPtr GetCircleTexture(int radius, float width, SDL.SDL_Color color)
        {
            Bitmap bmp = GetCircleBitmap(radius, width, color);
            return DrawBitmapToSDLTextureIntPtr(ref bmp);
        }
        /// <summary>
        /// Draws a solid disk inset 2 px on each side. For example, radius 10 gives a 20×20 bitmap
        /// with a 16×16 disk at (2, 2).
        /// </summary>
        public Bitmap GetFillCircleBitmap(int radius, SDL.SDL_Color color)
        {
            int boxW = radius << 1;
            int boxH = boxW;
            Bitmap resultBMP = new Bitmap(boxW, boxH);
            Graphics g = Graphics.FromImage(resultBMP);
            g.Clear(System.Drawing.Color.FromArgb(0x00, 0xff, 0xff, 0xff));
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.Default;
            SolidBrush brush = new SolidBrush(System.Drawing.Color.FromArgb(color.a, color.r, color.g, color.b));
            g.FillEllipse(brush, 2, 2, boxW-4, boxH - 4);
            return resultBMP;
        }
        /// <summary>
        /// Returns a new texture that the caller must destroy, or IntPtr.Zero when there is no
        /// renderer.
        /// </summary>
        public IntPtr GetFillCircleTexture(int radius, SDL.SDL_Color color)
        {
            Bitmap bmp = GetFillCircleBitmap(radius, color);
            return DrawBitmapToSDLTextureIntPtr(ref bmp);
        }
        #endregion
        #region Utilities
        /// <summary>
        /// Passes the channels on in the other overload's r, g, b, a order.
        /// </summary>
        public SDL.SDL_Color GetSDLColor(System.Drawing.Color color)
        {
            return GetSDLColor(color.R, color.G, color.B, color.A);
        }
        public SDL.SDL_Color GetSDLColor(byte r, byte g, byte b, byte a)
        {
            SDL.SDL_Color c;
            c.a = a;
            c.b = b;
            c.g = g;
            c.r = r;
            return c;
        }

        /// <summary>
        /// Returns an SDL surface that the caller frees. No renderer is needed.
        /// </summary>
        public IntPtr LoadImageToSurface(String filePath)
        {
            return SDL_image.IMG_Load(filePath);
        }

        /// <summary>
        /// Needs mRenderer, so it only works after CreateWindow. The caller destroys the returned
        /// texture.
        /// </summary>
        public IntPtr LoadImageToTexture(String filePath)
        {
            return SDL_image.IMG_LoadTexture(mRenderer,filePath);
        }
        #endregion
        #region Snapshot

        ///<summary>
        ///截取SDL的缓冲区
        ///指定图片保存路径、文件名及图片类型
        ///</summary>
        public void SnapshotRGBToBMP(String savePath, String fileName, IntPtr src, int width, int height, int lenght)
        {
            SnapshotRGBToImageFile(savePath, fileName, src, width, height, lenght, System.Drawing.Imaging.ImageFormat.Bmp);
        }
        ///<summary>
        ///截取SDL的缓冲区
        ///指定图片保存路径、文件名及图片类型
        ///</summary>
        public void SnapshotRGBToJPG(String savePath, String fileName, IntPtr src, int width, int height, int lenght)
        {
            SnapshotRGBToImageFile(savePath, fileName, src, width, height, lenght, System.Drawing.Imaging.ImageFormat.Jpeg);
        }
        ///<summary>
        ///截取SDL的缓冲区
        ///指定图片保存路径、文件名及图片类型
        ///</summary>
        public void SnapshotRGBToPNG(String savePath, String fileName, IntPtr src, int width, int height, int lenght)
        {
            SnapshotRGBToImageFile(savePath, fileName, src, width, height, lenght, System.Drawing.Imaging.ImageFormat.Png);
        }
        public void SnapshotRGBToImageFile(String savePath,String fileName, IntPtr src, int width, int height,int lenght, ImageFormat format)
        {
            // src is copied into a managed array before the thread starts, so the caller may reuse
            // or free src as soon as this method returns.
            byte[] imageData = new byte[lenght];
            
            Marshal.Copy(src, imageData, 0, lenght);
            // Saving runs on a new thread, so the file may not exist yet when this method returns.
            System.Threading.Thread thSaveImage = new System.Threading.Thread(new System.Threading.ThreadStart(() => {
                PixelFormat pixelFormat = PixelFormat.Format16bppRgb565;
                // The pixel layout is chosen from currentColor when the thread runs. RGB565 is
                // saved as 16 bpp, RGB888 and ARGB8888 as 32 bpp, and every other format as 24 bpp.
                if (currentColor == SDL.SDL_PIXELFORMAT_RGB565)
                {
                    pixelFormat = PixelFormat.Format16bppRgb565;
                }
                else if (currentColor == SDL.SDL_PIXELFORMAT_RGB888)
                {
                    pixelFormat = PixelFormat.Format32bppRgb;
                }
                else if (currentColor == SDL.SDL_PIXELFORMAT_ARGB8888)
                {
                    pixelFormat = PixelFormat.Format32bppArgb;
                }
                else
                {
                    pixelFormat = PixelFormat.Format24bppRgb;
                }
                Bitmap saveBMP = new Bitmap(width, height, pixelFormat);

                BitmapData data = saveBMP.LockBits(
                    new Rectangle(0, 0, saveBMP.Width, saveBMP.Height),
                    ImageLockMode.ReadWrite,
                    saveBMP.PixelFormat);

                IntPtr dstImagePtr = data.Scan0;

                // lenght bytes are copied to Scan0 in one block, so the source rows must already
                // match the bitmap's stride. For example, a 640×480 RGB565 frame has 1280-byte
                // rows and is 614400 bytes.
                Marshal.Copy(imageData, 0, dstImagePtr,lenght);
                saveBMP.UnlockBits(data);
                if (!System.IO.Directory.Exists(savePath))
                {
                    System.IO.Directory.CreateDirectory(savePath);
                }
                // The path is plain concatenation. For example, savePath "shots\" and fileName
                // "a.png" give "shots\a.png", while "shots" would give "shotsa.png".
                savePath = savePath + fileName;
                saveBMP.Save(savePath, format);

                imageData = null;
                GC.Collect();
            }));
            thSaveImage.Start();

        }
        #endregion

        #region
        /// <summary>
        /// Asks for 8000 Hz, mono, signed 16-bit samples in system byte order, with 320 samples per
        /// callback. That is 640 bytes, or 40 ms of sound, per FillAudio call. Returns -1 on
        /// failure and SDL's own result otherwise.
        /// </summary>
        public int AudioOpen()
        {

            fillAudioCallback = FillAudio;

            SDL.SDL_AudioSpec audioSpec;
            audioSpec.freq = 8000;
            audioSpec.format = SDL.AUDIO_S16SYS;
            audioSpec.channels = 1;
            audioSpec.silence = 0;
            audioSpec.samples = 320;
            audioSpec.callback = fillAudioCallback;
            audioSpec.userdata = IntPtr.Zero;

            audioSpec.size = 320;

            // The device starts paused and only plays after AudioPlay.
            int  err = SDL.SDL_OpenAudio(ref audioSpec,IntPtr.Zero);
            if (err < 0)
            {

                return -1;
            }

            

                return err;

        }
        /// <summary>
        /// Keeps the caller's spec but always replaces its callback with FillAudio.
        /// </summary>
        public int AudioOpen(SDL.SDL_AudioSpec audioSpec)
        {
            fillAudioCallback = FillAudio;
            audioSpec.callback = fillAudioCallback;
            int err = SDL.SDL_OpenAudio(ref audioSpec,IntPtr.Zero);
            if (err < 0)
            {
                return -1;
            }

            return err;
        }

        /// <summary>
        /// Runs on SDL's audio thread. The stream is zeroed first, which is silence for signed
        /// samples, so callbacks without pending data play nothing.
        /// </summary>
        void FillAudio(IntPtr userdata, IntPtr stream, int len)
        {
            MemSet(stream, 0, len);

            if (audio_len == 0)
            {
                return;
            }
            // Mixes at most what is left. For example, len 640 and audio_len 1000 mix 640 and
            // leave 360; the next call mixes 360, and the rest of that chunk stays silent.
            len = (len > audio_len ? audio_len : len);
            SDL.SDL_MixAudio(stream, audio_pos, (uint)len, SDL.SDL_MIX_MAXVOLUME);
            audio_pos = IntPtr.Add(audio_pos, len);
            audio_len -= len;
        }
        /// <summary>
        /// Closes the device opened by AudioOpen and always returns 0.
        /// </summary>
        public int AudioClose()
        {
            SDL.SDL_CloseAudio();
            return 0;
        }
        /// <summary>
        /// Unpauses the device so FillAudio starts being called.
        /// </summary>
        public int AudioPlay()
        {
            SDL.SDL_PauseAudio(0);
            return 0;
        }

        /// <summary>
        /// Pauses the device. FillAudio stops being called, so a waiting SetAudioData does not
        /// finish.
        /// </summary>
        public int AudioStop()
        {
            SDL.SDL_PauseAudio(1);
            return 0;
        }
        /// <summary>
        /// Hands the buffer to FillAudio, then checks every millisecond until FillAudio has used
        /// every byte. The buffer must stay valid until this returns, and playback has to be
        /// running for the loop to end; a size of 0 returns at once.
        /// </summary>
        public int SetAudioData(IntPtr audio,int size)
        {
            audio_len = size;
            audio_pos = audio;
            while (audio_len>0)
            {
                SDL.SDL_Delay(1);
            }
            return 0;
        }
        #endregion
    }
}
