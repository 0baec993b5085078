/*
 * Builds an H.264 stream once and reuses it for every later step. Encode turns 25 generated
 * YUV420P pictures into encoded frames, and Decode feeds them back through the plain,
 * hardware-style and MRMediaSDK decoders. RtspServer then streams the same list, so the MRFFmpeg
 * and MRRTSP clients have a source. Each native object follows open, use, close, then dispose, and
 * native output buffers are released after they are printed. The static callback fields,
 * frameCount and framesCame are shared with the native RTSP threads: OnFrame counts frames and
 * signals the 30th, which Rtsp waits for.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Plugin.SDK.HS_FFmpeg;
using Plugin.SDK.HS_MediaSDK;
using Plugin.SDK.HS_RTSP;
using COLOR = Plugin.SDK.HS_FFmpeg.MRFFmpeg.PIXEL_FMT_COLOR;

namespace PluginSDK.Example
{
    // MRFFmpeg's encoder, its decoder calls MRPlayer2 does not make and its RTSP client; MRMediaSDK;
    // MRRTSP. The frames are encoded here, decoded back, and streamed by RtspServer on 127.0.0.1.
    static class Media
    {
        /// <summary>
        /// Picture size and frame rate for the encoder, the generated pictures and the RTSP server
        /// alike. FPS also sets how many pictures Encode makes.
        /// </summary>
        const int W = 320, H = 240, FPS = 25;

        // the delegates stay referenced while the native side may call them
        static readonly MRFFmpeg.CallbackRTSPStatus ffmpegStatus = status => Console.WriteLine("  status callback: " + (MRFFmpeg.RTSP_STATUS)status);
        static readonly MRRTSP.Callback_Status rtspStatus = status => { Console.WriteLine("  status callback: " + (MRRTSP.RTSP_STATUS)status); return 0; };
        static readonly MRRTSP.Callback_Frame rtspFrame = OnFrame;
        /// <summary>
        /// Written on the callback thread through Interlocked.Increment, and read by Rtsp after
        /// CloseRTSP.
        /// </summary>
        static int frameCount;
        /// <summary>
        /// Starts unset and is set by OnFrame on the 30th frame. Rtsp waits on it for up to 10 s.
        /// </summary>
        static readonly ManualResetEvent framesCame = new ManualResetEvent(false);

        public static void Run()
        {
            List<byte[]> frames = Encode();
            Decode(frames);
            var server = new RtspServer(frames, FPS);
            FFmpegRtsp(server.Url);
            Rtsp(server.Port);
        }

        /// <summary>
        /// Copies n bytes out of native memory, so the list holds its own array independent of the
        /// encoder's pointer.
        /// </summary>
        static byte[] Copy(IntPtr p, int n)
        {
            var b = new byte[n];
            Marshal.Copy(p, b, 0, n);
            return b;
        }

        // a picture that moves with i: YUV420P (I420), or B,G,R,A bytes
        static byte[] Picture(int i, bool bgra)
        {
            // BGRA takes 4 bytes per pixel (307200 bytes for 320x240). I420 takes 1.5 bytes per
            // pixel (115200 bytes): 76800 of Y, then 19200 of U and 19200 of V.
            var p = new byte[bgra ? W * H * 4 : W * H * 3 / 2];
            // Luma is x + y + 8i wrapped to a byte, so each picture is shifted 8 levels from the
            // one before. In BGRA mode channel c gets x + y*c + 8i, so B ignores y and A is always
            // 255.
            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++)
                    if (bgra)
                        for (int c = 0; c < 4; c++)
                            p[(y * W + x) * 4 + c] = (byte)(c == 3 ? 255 : (x + y * c + 8 * i));
                    else
                        p[y * W + x] = (byte)(x + y + 8 * i);
            // Chroma is flat: U (bytes 76800 to 95999) is 96 and V (96000 to 115199) is 160. The
            // !bgra test skips this loop for BGRA pictures.
            for (int j = W * H; j < W * H * 3 / 2 && !bgra; j++)
                p[j] = (byte)(j < W * H * 5 / 4 ? 96 : 160);
            return p;
        }

        static List<byte[]> Encode()
        {
            var ffmpeg = new MRFFmpeg();
            var frames = new List<byte[]>();
            var sizes = new List<int>();
            // One buffer sized for the larger BGRA picture serves both encoder sessions. encoded
            // is an output pointer filled in by the encode calls.
            IntPtr picture = Marshal.AllocHGlobal(W * H * 4), encoded = IntPtr.Zero;
            int n;
            Console.WriteLine("MRFFmpeg.OpenEncoder(320, 240, 25) = " + ffmpeg.MRFFmpeg_OpenEncoder(W, H, FPS));
            for (int i = 0; i < FPS; i++)
            {
                Marshal.Copy(Picture(i, false), 0, picture, W * H * 3 / 2);
                // Every return value is logged, but only positive sizes are copied into frames, so
                // a call returning 0 or less adds no frame.
                sizes.Add(n = ffmpeg.MRFFmpeg_EncodeFrame(picture, W * H * 3 / 2, ref encoded));
                if (n > 0)
                    frames.Add(Copy(encoded, n));
            }
            Console.WriteLine("MRFFmpeg.EncodeFrame x25 (YUV420P pictures) = " + string.Join(" ", sizes));
            sizes.Clear();
            // Drains the frames still held by the encoder after the last picture, until it returns
            // 0 or less. n keeps that final value for the print.
            while ((n = ffmpeg.MRFFmpeg_EncodeDelayFrame(ref encoded)) > 0)
            {
                sizes.Add(n);
                frames.Add(Copy(encoded, n));
            }
            Console.WriteLine("MRFFmpeg.EncodeDelayFrame until it gives " + n + " = " + string.Join(" ", sizes));
            Console.WriteLine("MRFFmpeg.CloseEncoder() = " + ffmpeg.MRFFmpeg_CloseEncoder());

            // A second session fed one BGRA picture. Its output is only printed and not added to
            // frames, so the decoded and streamed frames all come from the YUV420P pictures.
            Console.WriteLine("MRFFmpeg.OpenEncoder(320, 240, 25, PIXEL_ARGB888) = " + ffmpeg.MRFFmpeg_OpenEncoder(W, H, FPS, COLOR.PIXEL_ARGB888));
            Marshal.Copy(Picture(0, true), 0, picture, W * H * 4);
            Console.WriteLine("MRFFmpeg.EncodeFrame(B,G,R,A picture) = " + ffmpeg.MRFFmpeg_EncodeFrame(picture, W * H * 4, ref encoded));
            Console.WriteLine("MRFFmpeg.EncodeDelayFrame() = " + ffmpeg.MRFFmpeg_EncodeDelayFrame(ref encoded));
            Console.WriteLine("MRFFmpeg.CloseEncoder() = " + ffmpeg.MRFFmpeg_CloseEncoder());
            Marshal.FreeHGlobal(picture);
            ffmpeg.Dispose();
            return frames;
        }

        static void Decode(List<byte[]> frames)
        {
            int w = 0, h = 0, n;
            // GetVideoWidthHeight is called statically on frames[0], before any decoder is opened.
            Console.WriteLine("MRFFmpeg.GetVideoWidthHeight(key frame) = " + MRFFmpeg.MRFFmpeg_GetVideoWidthHeight(frames[0], frames[0].Length, ref w, ref h) + ", " + w + "x" + h);
            var ffmpeg = new MRFFmpeg();
            Console.WriteLine("MRFFmpeg.OpenDecoder(PIXEL_YUV420P) = " + ffmpeg.MRFFmpeg_OpenDecoder(COLOR.PIXEL_YUV420P));
            // The output colour is switched to RGB24 after the decoder opens, before any frame is
            // decoded.
            Console.WriteLine("MRFFmpeg.SetOutputColor(PIXEL_RGB24) = " + ffmpeg.MRFFmpeg_SetOutputColor(COLOR.PIXEL_RGB24));
            var results = new List<string>();
            foreach (byte[] frame in frames)
            {
                IntPtr output = IntPtr.Zero;
                // Each pass starts with output at Zero and frees the result before the next frame,
                // so only one decoded buffer is held at a time.
                n = ffmpeg.MRFFmpeg_DecodeFrame(frame, frame.Length, ref output, ref w, ref h, true);
                results.Add(n + " bytes " + w + "x" + h);
                MRFFmpeg.MRFFmpeg_FreeBuffer(ref output);
            }
            // Identical result strings print once with their count, in order of first appearance.
            // For example, 24 equal strings and 1 different string print as "24 x ..." and "1 x
            // ...".
            Console.WriteLine("MRFFmpeg.DecodeFrame(each of the " + frames.Count + " frames, raw out) = "
                + string.Join(", ", results.Distinct().Select(r => results.Count(x => x == r) + " x " + r)));
            ffmpeg.Dispose();

            // the hardware decoder's calls (software-decoded by the stand-in)
            ffmpeg = new MRFFmpeg();
            var decoded = new MRFFmpeg.FrameStruct();
            IntPtr raw = IntPtr.Zero;
            Console.WriteLine("MRFFmpeg.OpenDecoderHW(320, 240, PIXEL_RGB24) = " + ffmpeg.MRFFmpeg_OpenDecoderHW(W, H, COLOR.PIXEL_RGB24));
            n = ffmpeg.MRFFmpeg_DecodeFrameHW(frames[0], frames[0].Length, ref raw, ref w, ref h, true);
            Console.WriteLine("MRFFmpeg.DecodeFrameHW(frame 0, raw out) = " + n + ", " + w + "x" + h);
            MRFFmpeg.MRFFmpeg_FreeBuffer(ref raw);
            // Init before and Release after each FrameStruct decode bracket the struct's buffer.
            // FFmpegRtsp repeats the same pattern.
            decoded.Init();
            n = ffmpeg.MRFFmpeg_DecodeFrameHW(frames[1], frames[1].Length, ref decoded, true);
            Console.WriteLine("MRFFmpeg.DecodeFrameHW(frame 1, FrameStruct) = " + n + ", " + decoded.length + " bytes " + decoded.width + "x" + decoded.height + " " + decoded.type);
            decoded.Release();
            ffmpeg.Dispose();
            ffmpeg = new MRFFmpeg();
            string snapshot = Path.Combine(Path.GetTempPath(), "mrp2_snapshot.jpg");
            // Starts at PIXEL_ERROR, so if the call does not set format, that value is what gets
            // printed.
            var format = COLOR.PIXEL_ERROR;
            bool saved = false;
            Console.WriteLine("MRFFmpeg.OpenDecoderHW(320, 240, PIXEL_ARGB888, CODEC_H264) = " + ffmpeg.MRFFmpeg_OpenDecoderHW(W, H, COLOR.PIXEL_ARGB888, MRFFmpeg.AV_CODEC_FMT.CODEC_H264));
            n = ffmpeg.MRFFmpeg_DecodeFrameAndShowHW(frames[0], frames[0].Length, ref raw, ref w, ref h, ref format, true);
            Console.WriteLine("MRFFmpeg.DecodeFrameAndShowHW(frame 0, out) = " + n + ", " + w + "x" + h + " " + format);
            MRFFmpeg.MRFFmpeg_FreeBuffer(ref raw);
            // Deleting the snapshot first means Jpeg reports "no file" unless this call writes
            // one.
            File.Delete(snapshot);
            n = ffmpeg.MRFFmpeg_DecodeFrameAndShowHW(frames[1], frames[1].Length, snapshot, ref saved);
            Console.WriteLine("MRFFmpeg.DecodeFrameAndShowHW(frame 1, " + snapshot + ") = " + n + ", isSuccess " + saved + ", " + Jpeg(snapshot));
            File.Delete(snapshot);
            // This overload fills the raw output, which is freed afterwards, and writes the JPEG
            // snapshot in the same call.
            n = ffmpeg.MRFFmpeg_DecodeFrameAndShowHW(frames[2], frames[2].Length, ref raw, ref w, ref h, ref format, true, snapshot, ref saved);
            Console.WriteLine("MRFFmpeg.DecodeFrameAndShowHW(frame 2, out, snapshot) = " + n + ", " + w + "x" + h + " " + format + ", isSuccess " + saved + ", " + Jpeg(snapshot));
            MRFFmpeg.MRFFmpeg_FreeBuffer(ref raw);
            ffmpeg.Dispose();

            var sdk = new MRMediaSDK();
            // 1 << 20 is 1048576 bytes, the 1 MB in the printed text.
            Console.WriteLine("MRMediaSDK.Init(1 MB) = " + sdk.MRMediaSDK_Init(1 << 20));
            Console.WriteLine("MRMediaSDK.Open(false) = " + sdk.MRMediaSDK_Open(false));
            // The first three encoded frames joined back to back into one byte stream.
            byte[] stream = frames.Take(3).SelectMany(f => f).ToArray();
            Console.WriteLine("MRMediaSDK.FillBuffer(3 frames, " + stream.Length + " bytes) = " + sdk.MRMediaSDK_FillBuffer(stream, stream.Length));
            IntPtr picture = IntPtr.Zero;
            // Decodes until DecodeFrame returns 0 or less, printing the size only for positive
            // results.
            do
                Console.WriteLine("MRMediaSDK.DecodeFrame() = " + (n = sdk.MRMediaSDK_DecodeFrame(ref picture, ref w, ref h, true)) + (n > 0 ? ", " + w + "x" + h : ""));
            while (n > 0);
            // Frame 3 is buffered and then ClearBuffers is called, so the DecodeFrame after it
            // shows what comes back once that buffer has been cleared.
            Console.WriteLine("MRMediaSDK.FillBuffer(frame 3) = " + sdk.MRMediaSDK_FillBuffer(frames[3], frames[3].Length));
            Console.WriteLine("MRMediaSDK.ClearBuffers() = " + sdk.MRMediaSDK_ClearBuffers());
            Console.WriteLine("MRMediaSDK.DecodeFrame() = " + sdk.MRMediaSDK_DecodeFrame(ref picture, ref w, ref h, true));
            Console.WriteLine("MRMediaSDK.Close() = " + sdk.MRMediaSDK_Close());
            sdk.Dispose();
        }

        /// <summary>
        /// Loads the JPEG with GDI+ to report its size. The using block disposes the image, which
        /// releases the file before it is deleted later.
        /// </summary>
        static string Jpeg(string path)
        {
            if (!File.Exists(path))
                return "no file";
            using (var image = Image.FromFile(path))
                return "file " + image.Width + "x" + image.Height;
        }

        /// <summary>
        /// Drives MRFFmpeg's RTSP client against RtspServer's URL. The first session reads a
        /// decoded frame two ways and a raw frame, then sends a PTZ command, interrupts and closes.
        /// Two more sessions each ask for an output colour. A last open targets a port with nothing
        /// listening.
        /// </summary>
        static void FFmpegRtsp(string url)
        {
            var ffmpeg = new MRFFmpeg();
            var frame = new MRFFmpeg.FrameStruct();
            IntPtr output = IntPtr.Zero;
            int w = 0, h = 0, type = 0, n;
            Console.WriteLine("RTSP server: " + url + " (H.264, 320x240, 25 fps)");
            Console.WriteLine("MRFFmpeg.SetCallbackRTSPStatus(callback) = " + ffmpeg.MRFFmpeg_SetCallbackRTSPStatus(ffmpegStatus));
            // 5000 is the timeout in milliseconds, as the printed text says.
            Console.WriteLine("MRFFmpeg.OpenRTSP(" + url + ", 5000 ms) = " + ffmpeg.MRFFmpeg_OpenRTSP(url, 5000));
            n = ffmpeg.MRFFmpeg_GetDecodeFrameRTSP(ref output, ref w, ref h, ref type, true);
            Console.WriteLine("MRFFmpeg.GetDecodeFrameRTSP(raw out) = " + n + ", " + w + "x" + h + " " + (MRFFmpeg.FRAME_TYPE)type);
            MRFFmpeg.MRFFmpeg_FreeBuffer(ref output);
            frame.Init();
            n = ffmpeg.MRFFmpeg_GetDecodeFrameRTSP(ref frame, true);
            Console.WriteLine("MRFFmpeg.GetDecodeFrameRTSP(FrameStruct) = " + n + ", " + frame.length + " bytes " + frame.width + "x" + frame.height + " " + frame.type);
            frame.Release();
            n = ffmpeg.MRFFmpeg_GetRawFrameRTSP(ref output, ref type);
            // output now points at the raw frame, and GetVideoCodec reads the codec from that
            // data.
            Console.WriteLine("MRFFmpeg.GetRawFrameRTSP() = " + n + ", " + (MRFFmpeg.FRAME_TYPE)type + ", " + MRFFmpeg.MRFFmpeg_GetVideoCodec(output));
            // Any GET_PARAMETER or SET_PARAMETER request that reaches RtspServer is printed there
            // with its body.
            Console.WriteLine("MRFFmpeg.SendRTSPCommand(MR_PTZ_UP, 3) = " + ffmpeg.MRFFmpeg_SendRTSPCommand(MRFFmpeg.MRS_REMOTE_COMMAND.MR_PTZ_UP, 3));
            Console.WriteLine("MRFFmpeg.InterruptRTSP() = " + ffmpeg.MRFFmpeg_InterruptRTSP());
            Console.WriteLine("MRFFmpeg.GetRawFrameRTSP() after it = " + ffmpeg.MRFFmpeg_GetRawFrameRTSP(ref output, ref type));
            Console.WriteLine("MRFFmpeg.CloseRTSP() = " + ffmpeg.MRFFmpeg_CloseRTSP());

            Console.WriteLine("MRFFmpeg.OpenRTSP(url, PIXEL_RGB24) = " + ffmpeg.MRFFmpeg_OpenRTSP(url, COLOR.PIXEL_RGB24));
            frame.Init();
            Console.WriteLine("MRFFmpeg.GetDecodeFrameRTSP(FrameStruct) = " + ffmpeg.MRFFmpeg_GetDecodeFrameRTSP(ref frame, true) + ", " + frame.length + " bytes " + frame.width + "x" + frame.height);
            frame.Release();
            Console.WriteLine("MRFFmpeg.CloseRTSP() = " + ffmpeg.MRFFmpeg_CloseRTSP());
            Console.WriteLine("MRFFmpeg.OpenRTSP(url, 3000 ms, PIXEL_ARGB888) = " + ffmpeg.MRFFmpeg_OpenRTSP(url, 3000, COLOR.PIXEL_ARGB888));
            frame.Init();
            Console.WriteLine("MRFFmpeg.GetDecodeFrameRTSP(FrameStruct) = " + ffmpeg.MRFFmpeg_GetDecodeFrameRTSP(ref frame, true) + ", " + frame.length + " bytes " + frame.width + "x" + frame.height);
            frame.Release();
            Console.WriteLine("MRFFmpeg.CloseRTSP() = " + ffmpeg.MRFFmpeg_CloseRTSP());
            // FreePort's listener has already stopped, so this URL names a port nothing is
            // listening on.
            string closed = "rtsp://127.0.0.1:" + Program.FreePort() + "/live";
            Console.WriteLine("MRFFmpeg.OpenRTSP(" + closed + ", 1000 ms) = " + ffmpeg.MRFFmpeg_OpenRTSP(closed, 1000));
            ffmpeg.Dispose();
        }

        /// <summary>
        /// Runs on the native client's thread for each frame received. It counts the frame
        /// atomically and frees its data right away, prints details only for the first two, and
        /// sets framesCame on the 30th. Later frames are still counted and freed.
        /// </summary>
        static int OnFrame(ref IntPtr data, uint size, bool isIFrame, uint sec, uint ms)
        {
            int n = Interlocked.Increment(ref frameCount);
            int freed = MRRTSP.MRRTSP_FreeFrame(ref data);
            // sec is read as Unix seconds and ms as the millisecond part, and both are printed in
            // UTC.
            if (n <= 2)
                Console.WriteLine("  frame callback: " + size + " bytes, " + (isIFrame ? "I" : "P") + ", time "
                    + DateTimeOffset.FromUnixTimeSeconds(sec).UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss") + "." + ms.ToString("000") + " UTC; MRRTSP_FreeFrame = " + freed);
            if (n == 30)
                framesCame.Set();
            return 0;
        }

        static void Rtsp(int port)
        {
            var rtsp = new MRRTSP();
            // The URL has no port. The port goes to OpenRTSP as a separate argument.
            string url = "rtsp://127.0.0.1/live";
            // Both callbacks are registered before OpenRTSP, so every frame and status update has
            // a handler.
            Console.WriteLine("MRRTSP.SetCallbackRTSP(callback) = " + rtsp.MRRTSP_SetCallbackRTSP(rtspFrame));
            Console.WriteLine("MRRTSP.SetCallbackRTSPStatus(callback) = " + rtsp.MRRTSP_SetCallbackRTSPStatus(rtspStatus));
            Console.WriteLine("MRRTSP.OpenRTSP(" + url + ", " + port + ") = " + rtsp.MRRTSP_OpenRTSP(url, port));
            // Waits up to 10000 ms and prints False if fewer than 30 frames arrived in that time.
            Console.WriteLine("  30 frames came: " + framesCame.WaitOne(10000));
            Console.WriteLine("MRRTSP.SendGetParameterCmd(false) = " + rtsp.MRRTSP_SendGetParameterCmd(false));
            Console.WriteLine("MRRTSP.CloseRTSP() = " + rtsp.MRRTSP_CloseRTSP());
            // This is the total, which can exceed 30 because frames keep arriving until CloseRTSP.
            Console.WriteLine("  frames in all: " + frameCount);
            // A second session with a 400 ms argument. The one-second sleep lets it run, and
            // frameCount keeps counting even though framesCame is already set.
            Console.WriteLine("MRRTSP.OpenRTSP(" + url + ", " + port + ", 400 ms) = " + rtsp.MRRTSP_OpenRTSP(url, port, 400));
            Console.WriteLine("MRRTSP.SendGetParameterCmd(true) = " + rtsp.MRRTSP_SendGetParameterCmd(true));
            Thread.Sleep(1000);
            Console.WriteLine("MRRTSP.CloseRTSP() = " + rtsp.MRRTSP_CloseRTSP());
            rtsp.Dispose();
        }
    }
}
