/*
 * Test recordings are built from one short H.264 clip: Frames runs ffmpeg once, splits its output
 * into access units and caches them, so every WriteAvi and WriteSdf call writes the same frames.
 * WriteAvi sends each frame, 1/Fps s of audio and, on key frames and every half second, a text
 * line through the MRAVI writer. WriteSdf instead builds a multi-channel RIFF AVI by hand with the
 * Chunk helpers: interleaved video, audio and text in movi, plus an idx1 index. Text and Name give
 * the text and file names that tests compare against, and WriteEventList fills an SQLite eventlist
 * table in the first writable drive root.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Mono.Data.Sqlite;
using Plugin.SDK.HS_FileSystem;

namespace MRPlayer2.Tests
{
    // Test helper: makes the recordings the player reads (AVI, the DVR disk folder, .sdf, eventlist.db3)
    // from a short H.264 clip that Debian's ffmpeg makes at test time.
    internal static class RecordingMaker
    {
        public const int Fps = 10;
        /// <summary>
        /// Null until the first Frames call, then reused by every later call.
        /// </summary>
        static List<byte[]> clip;

        // an empty folder of its own under the temp folder
        public static string TempDir(string prefix)
        {
            // A fresh GUID per call keeps folders from different tests apart.
            string dir = Path.Combine(Path.GetTempPath(), prefix + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        // 3 s of testsrc at 10 fps, a key frame each second, split into access units at the AUD NALs
        public static List<byte[]> Frames()
        {
            if (clip != null) return clip;
            string file = Path.Combine(Path.GetTempPath(), "mrp2_clip_" + Guid.NewGuid().ToString("N") + ".h264");
            // -g 10 puts a key frame every 10 frames (each second at 10 fps), -bf 0 keeps decode
            // order equal to display order, and aud=1 writes the delimiter NAL that the split
            // below looks for.
            var p = Process.Start(new ProcessStartInfo("ffmpeg", "-loglevel error -y -f lavfi -i testsrc=size=320x240:rate=10 -t 3 -pix_fmt yuv420p "
                + "-c:v libx264 -g 10 -bf 0 -x264-params aud=1 -bsf:v h264_mp4toannexb -f h264 " + file) { UseShellExecute = false });
            p.WaitForExit();
            byte[] b = File.ReadAllBytes(file);
            File.Delete(file);
            // A four-byte start code 00 00 00 01 followed by a NAL header whose low five bits are
            // 9 (an access unit delimiter); stopping at b.Length - 4 keeps b[i + 4] in range.
            var starts = Enumerable.Range(0, b.Length - 4).Where(i => b[i] == 0 && b[i + 1] == 0 && b[i + 2] == 0 && b[i + 3] == 1 && (b[i + 4] & 31) == 9).ToList();
            // End sentinel, so the last access unit runs to the end of the file.
            starts.Add(b.Length);
            // Each unit spans from its delimiter to the next one; any bytes before the first
            // delimiter are dropped. A 3 s clip at 10 fps gives 30 units.
            clip = Enumerable.Range(0, starts.Count - 1).Select(k => b.Skip(starts[k]).Take(starts[k + 1] - starts[k]).ToArray()).ToList();
            return clip;
        }

        // an IDR slice (NAL type 5) makes the access unit a key frame
        public static bool IsKey(byte[] au)
        {
            // A three-byte start code also matches the tail of a four-byte one, so both forms are
            // found.
            return Enumerable.Range(0, au.Length - 3).Any(i => au[i] == 0 && au[i + 1] == 0 && au[i + 2] == 1 && (au[i + 3] & 31) == 5);
        }

        // the text of frame k: written with each key frame and each half second
        public static string Text(uint startUtc, int k, int eventCode = 0)
        {
            // For frame k = 13: UTC = start + 1, msUTC = 3 * 1000 / 10 = 300, GX = 0.13, and LON
            // is "121.5" with 13 appended, giving 121.513.
            return string.Format("UTC={0}|msUTC={1}|CARID=TEST 1|GX={2}|GY=0.01|GZ=0.98|GT=1|LON=121.5{3}|LAT=25.03|EVENT={4}",
                startUtc + k / Fps, k % Fps * 1000 / Fps, k / 100.0, k, eventCode);
        }

        /// <summary>
        /// Fps / 2 = 5, so frames 0, 5, 10, 15, … get text, as does every IDR frame.
        /// </summary>
        static bool HasText(byte[] au, int k) { return IsKey(au) || k % (Fps / 2) == 0; }

        // one channel's recording through 013's MRAVI writer, as the exporters write it; firstKeyOnly
        // marks only frame 0 a key frame (a long GOP), dropped puts an empty video chunk (a dropped
        // frame) before that frame
        public static void WriteAvi(string path, uint startUtc, bool firstKeyOnly = false, int dropped = -1)
        {
            var avi = new MRAVI();
            avi.MRAVI_Init();
            avi.MRAVI_SetFourccWriter("H264");
            avi.MRAVI_SetAudioInfoWriter(1, 8, 8000);
            avi.MRAVI_OpenWriter(path, 320, 240, Fps, true, true);
            var frames = Frames();
            for (int k = 0; k < frames.Count; k++)
            {
                // The empty chunk is an extra video chunk, so the file holds one more video chunk
                // than the clip has frames.
                if (k == dropped)
                    avi.MRAVI_AddFrameWriter(new byte[0], 0, false);
                // With firstKeyOnly, later IDR frames are written without the key flag, though
                // their data is still IDR.
                avi.MRAVI_AddFrameWriter(frames[k], frames[k].Length, IsKey(frames[k]) && (!firstKeyOnly || k == 0));
                // At 8000 Hz with 8-bit mono samples, 8000 / 10 = 800 bytes cover one frame.
                avi.MRAVI_AddAudioWriter(Enumerable.Repeat((byte)0xD5, 8000 / Fps).ToArray());
                if (HasText(frames[k], k))
                    avi.MRAVI_AddTextWriter(Encoding.UTF8.GetBytes(Text(startUtc, k)));
            }
            avi.MRAVI_CloseWriter();
            avi.MRAVI_Destroy();
        }

        // the file name the DVR and the exporters give a channel's recording
        public static string Name(uint utc, int channel)
        {
            // The seconds are read as UTC with no local conversion; the channel is two digits, so
            // 1 gives CH01 and 10 gives CH10.
            DateTime t = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(utc);
            return string.Format("[DATE({0:yyyy-MM-dd})TIME({0:HH-mm-ss})]CH{1:D2}.avi", t, channel);
        }

        // an .sdf: one RIFF AVI whose video streams 00dc, 01dc, … are the channels, one audio and one text stream
        public static void WriteSdf(string path, uint startUtc, int channels, int eventCode, bool firstKeyOnly = false)
        {
            var frames = Frames();
            var movi = new MemoryStream();
            var idx = new MemoryStream();
            Action<string, byte[], bool> add = (id, data, key) =>
            {
                // The index entry is written before the chunk, so movi.Length is this chunk's
                // position; the + 4 counts the "movi" list type that comes before the chunks in
                // the final file. Flag 0x10 marks key entries.
                Chunk(new BinaryWriter(idx), "", Concat(Encoding.ASCII.GetBytes(id), BitConverter.GetBytes(key ? 0x10 : 0),
                    BitConverter.GetBytes((int)movi.Length + 4), BitConverter.GetBytes(data.Length)));
                Chunk(new BinaryWriter(movi), id, data);
            };
            for (int k = 0; k < frames.Count; k++)
            {
                for (int ch = 0; ch < channels; ch++)
                {
                    add(ch.ToString("D2") + "dc", frames[k], IsKey(frames[k]) && (!firstKeyOnly || k == 0));
                    // Video streams are numbered 00 to channels - 1, then audio is stream channels
                    // and text is channels + 1; audio is added once per frame, right after channel
                    // 0's video.
                    if (ch == 0) add(channels.ToString("D2") + "wb", Enumerable.Repeat((byte)0xD5, 8000 / Fps).ToArray(), true);
                }
                if (HasText(frames[k], k))
                    add((channels + 1).ToString("D2") + "tx", Encoding.UTF8.GetBytes(Text(startUtc, k, k == 0 ? eventCode : 0)), true);
            }
            var hdrl = new MemoryStream();
            var h = new BinaryWriter(hdrl);
            // Microseconds per frame (100000), flags 0x10, the total frame count, channels + 2
            // streams, and the 320x240 size.
            Chunk(h, "avih", Ints(1000000 / Fps, 0, 0, 0x10, frames.Count, 0, channels + 2, 0, 320, 240, 0, 0, 0, 0));
            for (int ch = 0; ch < channels; ch++)
                Chunk(h, "LIST", Concat(Encoding.ASCII.GetBytes("strl"), Strh("vids", "H264", 1, Fps, frames.Count),
                    ChunkBytes("strf", Concat(Ints(40, 320, 240), BitConverter.GetBytes((short)1), BitConverter.GetBytes((short)24), Encoding.ASCII.GetBytes("H264"), Ints(0, 0, 0, 0, 0)))));
            // The format bytes read as tag 6, mono, 8000 Hz, 8000 bytes/s, block align 1, 8 bits.
            Chunk(h, "LIST", Concat(Encoding.ASCII.GetBytes("strl"), Strh("auds", "\0\0\0\0", 1, 8000, 8000 / Fps * frames.Count),
                ChunkBytes("strf", new byte[] { 6, 0, 1, 0, 0x40, 0x1F, 0, 0, 0x40, 0x1F, 0, 0, 1, 0, 8, 0, 0, 0 })));
            // The text stream gets a stream header but no format chunk.
            Chunk(h, "LIST", Concat(Encoding.ASCII.GetBytes("strl"), Strh("txts", "\0\0\0\0", 1, 1, 0)));
            byte[] body = Concat(Encoding.ASCII.GetBytes("AVI "), ChunkBytes("LIST", Concat(Encoding.ASCII.GetBytes("hdrl"), hdrl.ToArray())),
                ChunkBytes("LIST", Concat(Encoding.ASCII.GetBytes("movi"), movi.ToArray())), ChunkBytes("idx1", idx.ToArray()));
            File.WriteAllBytes(path, ChunkBytes("RIFF", body));
        }

        // eventlist.db3 where MRFS_GetEventList looks: a drive root (under Mono on Linux DriveInfo gives "/")
        public static string WriteEventList(params object[][] rows)
        {
            // First throws if no drive root is writable.
            string root = DriveInfo.GetDrives().Select(d => d.RootDirectory.FullName).First(CanWrite);
            string path = Path.Combine(root, "eventlist.db3");
            File.Delete(path);
            using (var db = new SqliteConnection("Data Source=" + path))
            {
                db.Open();
                var cmd = db.CreateCommand();
                cmd.CommandText = "CREATE TABLE eventlist (id INTEGER, event_name TEXT, start_utc INTEGER, end_utc INTEGER)";
                cmd.ExecuteNonQuery();
                foreach (var r in rows)
                {
                    // Each row gives id, event_name, start_utc and end_utc in that order,
                    // formatted straight into the SQL text.
                    cmd.CommandText = string.Format("INSERT INTO eventlist VALUES ({0}, '{1}', {2}, {3})", r);
                    cmd.ExecuteNonQuery();
                }
            }
            return path;
        }

        static bool CanWrite(string dir)
        {
            try
            {
                string f = Path.Combine(dir, ".mrp2_" + Guid.NewGuid().ToString("N"));
                File.WriteAllText(f, "");
                File.Delete(f);
                return true;
            }
            catch (Exception) { return false; }
        }

        static byte[] Strh(string type, string handler, int scale, int rate, int length)
        {
            // Fields in order: flags, priority and language, initial frames, scale, rate, start,
            // length, buffer size, quality -1, sample size, then an eight-byte frame rectangle.
            return ChunkBytes("strh", Concat(Encoding.ASCII.GetBytes(type), Encoding.ASCII.GetBytes(handler), Ints(0, 0, 0, scale, rate, 0, length, 0, -1, 0, 0, 0)));
        }

        static byte[] Ints(params int[] v) { return v.SelectMany(BitConverter.GetBytes).ToArray(); }

        static byte[] Concat(params byte[][] parts) { return parts.SelectMany(p => p).ToArray(); }

        static byte[] ChunkBytes(string id, byte[] data)
        {
            var m = new MemoryStream();
            Chunk(new BinaryWriter(m), id, data);
            return m.ToArray();
        }

        // "" writes the data alone (an idx1 entry)
        static void Chunk(BinaryWriter w, string id, byte[] data)
        {
            if (id != "")
            {
                w.Write(Encoding.ASCII.GetBytes(id));
                w.Write(data.Length);
            }
            w.Write(data);
            // RIFF pads odd-sized data to an even length, while the size field keeps the unpadded
            // length.
            if (id != "" && data.Length % 2 == 1) w.Write((byte)0);
            // Callers read the underlying MemoryStream's Length or ToArray right after writing.
            w.Flush();
        }
    }
}
