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
            string file = Path.Combine(Path.GetTempPath(), "mrp2_key." + format);
            var p = Process.Start(new ProcessStartInfo("ffmpeg", "-loglevel error -y -f lavfi -i testsrc=size=320x240:rate=10 -frames:v 1 "
                + "-pix_fmt yuv420p -c:v " + codec + " -bf 0 -f " + format + " " + file) { UseShellExecute = false });
            p.WaitForExit();
            Assert.Equal(0, p.ExitCode);
            return File.ReadAllBytes(file);
        }

        static void AssertPixel(byte[] img, int x, int y, int b0, int b1, int b2)
        {
            int i = (y * 320 + x) * 3;
            Assert.InRange(img[i], b0 - 16, b0 + 16);
            Assert.InRange(img[i + 1], b1 - 16, b1 + 16);
            Assert.InRange(img[i + 2], b2 - 16, b2 + 16);
        }

        [Theory]
        [InlineData("libx264", "h264", MRFFmpeg.AV_CODEC_FMT.CODEC_H264)]
        [InlineData("libx265", "hevc", MRFFmpeg.AV_CODEC_FMT.CODEC_H265)]
        public void KeyFrameNamesItsCodecAndSize(string encoder, string format, MRFFmpeg.AV_CODEC_FMT codec)
        {
            byte[] frame = KeyFrame(encoder, format);
            Assert.Equal(codec, MRFFmpeg.MRFFmpeg_GetVideoCodec(frame));
            int w = 0, h = 0;
            Assert.Equal(0, MRFFmpeg.MRFFmpeg_GetVideoWidthHeight(frame, frame.Length, ref w, ref h, codec));
            Assert.Equal(320, w);
            Assert.Equal(240, h);
            Assert.Equal(MRFFmpeg.AV_CODEC_FMT.CODEC_NONE, MRFFmpeg.MRFFmpeg_GetVideoCodec(new byte[] { 1, 2, 3, 4, 5, 6 }));
        }

        [Fact]
        public void H264KeyFrameDecodesIntoCallersRgbBuffer()
        {
            byte[] frame = KeyFrame("libx264", "h264");
            var ffmpeg = new MRFFmpeg();
            Assert.Equal(0, ffmpeg.MRFFmpeg_OpenDecoder(MRFFmpeg.PIXEL_FMT_COLOR.PIXEL_RGB24, MRFFmpeg.AV_CODEC_FMT.CODEC_H264));
            var output = new MRFFmpeg.FrameStruct();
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

            // the software snapshot: to PIXEL_R8G8B8 (B,G,R bytes), then BGR2RGB
            IntPtr bgr = IntPtr.Zero;
            int size = MRFFmpeg.MRFFmpeg_ColorConvertAndScaleSize(output.data, 320, 240, ffmpeg.MRFFmpeg_GetOutputColor(),
                                                                  ref bgr, 320, 240, MRFFmpeg.PIXEL_FMT_COLOR.PIXEL_R8G8B8);
            Assert.Equal(320 * 240 * 3, size);
            var img = new byte[size];
            Marshal.Copy(bgr, img, 0, size);
            AssertPixel(img, 60, 10, 0, 0, 255);
            MRFFmpeg.MRFFmpeg_BGR2RGB(ref bgr, size);
            Marshal.Copy(bgr, img, 0, size);
            AssertPixel(img, 60, 10, 255, 0, 0);
            MRFFmpeg.MRFFmpeg_FreeBuffer(ref bgr);
            Assert.Equal(IntPtr.Zero, bgr);

            Marshal.FreeHGlobal(output.data);
            ffmpeg.Dispose();
        }

        [Fact]
        public void ALawDecodesToKnownPcm()
        {
            var ffmpeg = new MRFFmpeg();
            ffmpeg.MRFFmpeg_OpenDecoder(MRFFmpeg.PIXEL_FMT_COLOR.PIXEL_R8G8B8);
            IntPtr pcm = IntPtr.Zero;
            int size = ffmpeg.MRFFmpeg_DecodeAudio(new byte[] { 0xD5, 0x55, 0xAA, 0x2A, 0x80 }, 5, ref pcm, true);
            Assert.Equal(10, size);
            var samples = new short[5];
            Marshal.Copy(pcm, samples, 0, 5);
            Assert.Equal(new short[] { 8, -8, 32256, -32256, 5504 }, samples);
            MRFFmpeg.MRFFmpeg_FreeAudioBuffer(ref pcm);
            Assert.Equal(IntPtr.Zero, pcm);
            ffmpeg.Dispose();
        }
    }
}
