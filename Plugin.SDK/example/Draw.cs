/*
 * Opens a window with a docked panel, passes its native handle to DrawSDL, and draws lines,
 * rectangles, textures, a YUV picture and a loaded JPEG into one frame before DrawUpdate. Once
 * DoEvents has let the window repaint, At copies single pixels from the screen, so the printed
 * colours show what actually reached the display. The audio calls then open, feed and close the
 * device twice, first with defaults and then with a 16 kHz spec, and Dispose ends the SDL session.
 * The panel field is shared: Run must assign it before At is called.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Plugin.SDK.SDL2;

namespace PluginSDK.Example
{
    // DrawSDL on a panel: the drawing calls FlyController does not make, then its sound calls and
    // Dispose. What was drawn is read back from the screen.
    static class Draw
    {
        /// <summary>
        /// Assigned by Run. At uses it to turn panel-relative points into screen points, so At
        /// depends on Run having set it.
        /// </summary>
        static Panel panel;

        /// <summary>
        /// Reads back one pixel. PointToScreen maps (x, y) to screen coordinates, CopyFromScreen
        /// copies that single pixel into a 1x1 bitmap, and GetPixel formats it as "(x,y) = R,G,B".
        /// It reads whatever is on screen at that spot, so another window over the panel would
        /// change the result.
        /// </summary>
        static string At(int x, int y)
        {
            using (var b = new Bitmap(1, 1))
            {
                using (var g = Graphics.FromImage(b))
                    g.CopyFromScreen(panel.PointToScreen(new Point(x, y)), Point.Empty, new Size(1, 1));
                Color c = b.GetPixel(0, 0);
                return "(" + x + "," + y + ") = " + c.R + "," + c.G + "," + c.B;
            }
        }

        public static void Run()
        {
            // The manual start position at (0, 0) keeps the window at a known place on the screen,
            // where At reads it back.
            var form = new Form { ClientSize = new Size(400, 300), StartPosition = FormStartPosition.Manual, Location = new Point(0, 0) };
            panel = new Panel { Dock = DockStyle.Fill };
            form.Controls.Add(panel);
            form.Show();
            // DoEvents lets the form and panel be created and shown before the panel's handle goes
            // to SDL.
            Application.DoEvents();

            // an image file for IMG_Load: a 40x30 JPEG, blue
            string image = Path.Combine(Path.GetTempPath(), "mrp2_sdl.jpg");
            using (var bmp = new Bitmap(40, 30))
            {
                using (var g = Graphics.FromImage(bmp))
                    g.Clear(Color.Blue);
                bmp.Save(image, ImageFormat.Jpeg);
            }

            var sdl = new DrawSDL();
            // Open gets the panel's native window handle. Its return value and the renderer's name
            // are printed before anything is drawn.
            Console.WriteLine("DrawSDL.Open(panel) = " + sdl.Open(panel.Handle) + ", renderer " + sdl.GetCurrentRendererName());
            SDL.SDL_Color red = sdl.GetSDLColor(255, 0, 0, 255), green = sdl.GetSDLColor(Color.Lime), white = sdl.GetSDLColor(255, 255, 255, 255);
            // Clears to opaque black, so a sampled pixel that none of the calls below touch reads
            // 0,0,0.
            sdl.DrawClear(0, 0, 0, 255);
            sdl.DrawLine(10, 10, 10, 60, red, 2);
            sdl.DrawLines(new[] { new SDL.SDL_Point { x = 30, y = 10 }, new SDL.SDL_Point { x = 60, y = 10 }, new SDL.SDL_Point { x = 60, y = 60 } }, green);
            sdl.DrawPixel(80, 20, white);
            sdl.DrawRect(90, 10, 40, 30, white);
            // This rectangle's right edge is x = 140 + 40 - 1 = 179, the column sampled later by
            // At(179, 25).
            sdl.DrawRect(new SDL.SDL_Rect { x = 140, y = 10, w = 40, h = 30 }, red);
            sdl.DrawFillRect(new SDL.SDL_Rect { x = 190, y = 10, w = 40, h = 30 }, green);

            // textures: a GDI+ circle as texture, drawn straight and turned; a YUV420P picture
            Bitmap ring = sdl.GetCircleBitmap(20, 3, red);
            sdl.DrawImage(ref ring, 10, 80);
            sdl.DrawImage(ref ring, 60, 80, 60, 60);
            IntPtr disc = sdl.GetFillCircleTexture(20, green);
            sdl.DrawImageEX(disc, 40, 40, 130, 80, 60, 30, 90, SDL.SDL_RendererFlip.SDL_FLIP_NONE);
            // The left half is red and the right half lime, so the horizontal flip shows up:
            // At(205, 90) and At(235, 90) sample the left and right sides of the copy drawn at x =
            // 200.
            Bitmap half = new Bitmap(40, 20);
            using (var g = Graphics.FromImage(half))
            {
                g.Clear(Color.Red);
                g.FillRectangle(Brushes.Lime, 20, 0, 20, 20);
            }
            sdl.DrawImageEX(ref half, 200, 80, 40, 20, 0, SDL.SDL_RendererFlip.SDL_FLIP_HORIZONTAL);
            // I420 layout for 64x48: a 3072-byte Y plane, then U and V planes of 768 bytes each,
            // 4608 bytes in all. The loop's bounds 64*48 and 64*48*5/4 (3840) mark where Y ends
            // and U ends.
            byte[] i420 = new byte[64 * 48 * 3 / 2];
            for (int j = 0; j < i420.Length; j++)
                i420[j] = (byte)(j < 64 * 48 ? 82 : j < 64 * 48 * 5 / 4 ? 90 : 240);    // red
            // Copied into unmanaged memory because DrawImageByte and DrawImageEX take an IntPtr.
            // It stays allocated until FreeHGlobal at the end of Run, after Dispose.
            IntPtr yuv = Marshal.AllocHGlobal(i420.Length);
            Marshal.Copy(i420, 0, yuv, i420.Length);
            sdl.DrawImageByte(ref yuv, 64, 48, 10, 160, 64, 48);
            sdl.DrawImageEX(ref yuv, 64, 48, 100, 160, 64, 48, 180, SDL.SDL_RendererFlip.SDL_FLIP_VERTICAL);

            IntPtr surface = sdl.LoadImageToSurface(image);
            // LoadImageToSurface returns a native SDL_Surface pointer. PtrToStructure reads the
            // struct so w and h can be printed, and the surface is freed right after because
            // nothing else uses it.
            var s = (SDL.SDL_Surface)Marshal.PtrToStructure(surface, typeof(SDL.SDL_Surface));
            Console.WriteLine("DrawSDL.LoadImageToSurface(" + image + ") = surface " + s.w + "x" + s.h);
            SDL.SDL_FreeSurface(surface);
            IntPtr texture = sdl.LoadImageToTexture(image);
            Console.WriteLine("DrawSDL.LoadImageToTexture(" + image + ") = texture " + (texture != IntPtr.Zero ? "made" : "none"));
            sdl.DrawImage(texture, 200, 160, 40, 30);
            // Nothing is sampled until after DrawUpdate and DoEvents, so the screen holds the
            // finished frame when At reads it.
            sdl.DrawUpdate();
            Application.DoEvents();
            Console.WriteLine("drawn, read back from the screen (R,G,B):");
            // Each sample point lies on something drawn above: (12,30) next to the x = 10 line
            // drawn with pen 2, (60,40) on the vertical segment from (60,10) to (60,60), and
            // (80,20) the single pixel.
            Console.WriteLine("  DrawLine pen 2 " + At(12, 30) + "; DrawLines " + At(60, 40) + "; DrawPixel " + At(80, 20));
            Console.WriteLine("  DrawRect " + At(90, 25) + " inside " + At(110, 25) + "; DrawRect(SDL_Rect) " + At(179, 25) + "; DrawFillRect " + At(210, 25));
            Console.WriteLine("  DrawImage(ring) " + At(30, 82) + " centre " + At(30, 100) + "; scaled " + At(90, 84));
            Console.WriteLine("  DrawImageEX(disc turned 90) " + At(160, 95) + "; DrawImageEX(red|green flipped) left " + At(205, 90) + " right " + At(235, 90));
            Console.WriteLine("  DrawImageByte(I420) " + At(40, 180) + "; DrawImageEX(I420 turned 180) " + At(130, 180));
            Console.WriteLine("  IMG texture " + At(220, 175));

            // sound: 8 kHz 16-bit mono, half a second of a 400 Hz tone
            var tone = new short[4000];
            // 4000 samples at 8000 Hz is 0.5 s. At 400 Hz a cycle takes 20 samples, and the
            // amplitude of 8000 stays well inside a short's range of 32767.
            for (int j = 0; j < tone.Length; j++)
                tone[j] = (short)(8000 * Math.Sin(2 * Math.PI * 400 * j / 8000));
            // Two bytes per 16-bit sample, so the 4000 samples make the 8000 bytes passed to
            // SetAudioData.
            IntPtr pcm = Marshal.AllocHGlobal(tone.Length * 2);
            Marshal.Copy(tone, 0, pcm, tone.Length);
            Console.WriteLine("DrawSDL.AudioOpen() = " + sdl.AudioOpen() + " (SDL_AUDIODRIVER=" + Environment.GetEnvironmentVariable("SDL_AUDIODRIVER") + ")");
            Console.WriteLine("DrawSDL.AudioPlay() = " + sdl.AudioPlay());
            // Times how long SetAudioData takes to return with half a second of sound.
            var watch = Stopwatch.StartNew();
            Console.WriteLine("DrawSDL.SetAudioData(8000 bytes) = " + sdl.SetAudioData(pcm, tone.Length * 2) + " after " + watch.ElapsedMilliseconds + " ms");
            Console.WriteLine("DrawSDL.AudioStop() = " + sdl.AudioStop());
            Console.WriteLine("DrawSDL.AudioClose() = " + sdl.AudioClose());
            // The second open uses an explicit spec: 16 kHz, signed 16-bit in native byte order,
            // one channel, and 640-sample buffers (640 / 16000 = 40 ms).
            var spec = new SDL.SDL_AudioSpec { freq = 16000, format = SDL.AUDIO_S16SYS, channels = 1, samples = 640 };
            Console.WriteLine("DrawSDL.AudioOpen(16 kHz spec) = " + sdl.AudioOpen(spec));
            Console.WriteLine("DrawSDL.AudioClose() = " + sdl.AudioClose());
            sdl.Dispose();
            Console.WriteLine("DrawSDL.Dispose(): SDL_Quit, TTF_Quit, IMG_Quit done");
            // The native buffers are freed only after Dispose, once no drawing or audio call is
            // left to use them.
            Marshal.FreeHGlobal(pcm);
            Marshal.FreeHGlobal(yuv);
            form.Close();
        }
    }
}
