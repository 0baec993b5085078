/*
 * Builds a single H.264 key frame with the ffmpeg command-line tool, decodes it through the
 * wrapper into an RGB24 buffer the test allocates itself, and checks the reported size, frame type
 * and colours at a few points. The caller owns that unmanaged buffer, allocating it before
 * decoding and freeing it afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Plugin.SDK.HS_FFmpeg;
using Xunit;

namespace MRPlayer2.Tests
{
    // Decoding as 008's AVIManager/HDDManager run it, through 013's MRFFmpeg wrapper
    public class DecodeTests
    {
        // one key frame of ffmpeg's testsrc colour bars, as the DVR stores it (Annex B, no B-frames)
        static byte[] KeyFrame(string codec, string format)
        {
            // ffmpeg overwrites the same temp file on each run (-y). A non-zero exit fails the
            // test before the file is read.
            string file = Path.Combine(Path.GetTempPath(), "mrp2_key." + format);
            var p = Process.Start(new ProcessStartInfo("ffmpeg", "-loglevel error -y -f lavfi -i testsrc=size=320x240:rate=10 -frames:v 1 "
                + "-pix_fmt yuv420p -c:v " + codec + " -bf 0 -f " + format + " " + file) { UseShellExecute = false });
            p.WaitForExit();
            Assert.Equal(0, p.ExitCode);
            return File.ReadAllBytes(file);
        }

        static void AssertPixel(byte[] img, int x, int y, int b0, int b1, int b2)
        {
            // Pixels are packed three bytes each, row by row, 320 to a row, so (60, 10) starts at
            // (10*320+60)*3 = 9780. Each byte may be up to 16 off either way.
            int i = (y * 320 + x) * 3;
            Assert.InRange(img[i], b0 - 16, b0 + 16);
            Assert.InRange(img[i + 1], b1 - 16, b1 + 16);
            Assert.InRange(img[i + 2], b2 - 16, b2 + 16);
        }

        [Fact]
        public void H264KeyFrameDecodesIntoCallersRgbBuffer()
        {
            byte[] frame = KeyFrame("libx264", "h264");
            var ffmpeg = new MRFFmpeg();
            Assert.Equal(0, ffmpeg.MRFFmpeg_OpenDecoder(MRFFmpeg.PIXEL_FMT_COLOR.PIXEL_RGB24, MRFFmpeg.AV_CODEC_FMT.CODEC_H264));
            var output = new MRFFmpeg.FrameStruct();
            // The decoder writes into this buffer rather than allocating one, so it must hold a
            // whole 320x240 RGB24 frame.
            output.data = Marshal.AllocHGlobal(320 * 240 * 3);
            ffmpeg.MRFFmpeg_DecodeFrame(frame, frame.Length, ref output, false);
            Assert.Equal(320 * 240 * 3, output.length);
            Assert.Equal(320, output.width);
            Assert.Equal(240, output.height);
            Assert.Equal(MRFFmpeg.FRAME_TYPE.MR_FT_FRAME_I, output.type);
            var rgb = new byte[output.length];
            Marshal.Copy(output.data, rgb, 0, rgb.Length);
            AssertPixel(rgb, 20, 10, 0, 0, 0);          // black bar
            AssertPixel(rgb, 60, 10, 255, 0, 0);        // red
            AssertPixel(rgb, 100, 10, 255, 0, 255);     // magenta
            AssertPixel(rgb, 160, 120, 255, 255, 0);    // yellow

            Marshal.FreeHGlobal(output.data);
            ffmpeg.Dispose();
        }
    }
}
