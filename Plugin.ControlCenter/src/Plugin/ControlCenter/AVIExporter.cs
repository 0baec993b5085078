/*
 * Exports the selected channels of recorded AVI files, cut to a time range, into new AVI files
 * inside a folder named after a car ID read from the recordings. Export groups the ListInfo
 * entries into recordings by timestamp, reads each channel file's length and text scale and rate,
 * and keeps the groups that overlap the range. It then starts a background task. That task
 * interleaves the channels one block at a time and feeds video, audio and text to per-channel
 * writers. When every channel of a group has ended, it moves to the next group until none remain
 * or ExportStop is called. The fields exportItem, exportInfo, fs and exportCount are shared state,
 * rebuilt for each group by TryNextExportFile and OpenFS.
 */
using Plugin.SDK.HS_FileSystem;
using Plugin.SDK.HS_FFmpeg;
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using MRPlayer;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Threading.Tasks;
using System.Text;

namespace Plugin.ControlCenter
{
    public class AVIExporter
    {
        /// <summary>
        /// Bounds every per-channel array; array index i belongs to the file whose name carries
        /// CH(i+1).
        /// </summary>
        private const int MAXCH = 12;
        bool[] exportChannel = new bool[MAXCH];
        ExportInfo[] exportInfo = new ExportInfo[MAXCH];
        MRAVI[] fs = new MRAVI[MAXCH];

        string exportFolder;
        string exportPath;
        int exportCount;
        /// <summary>
        /// Range limits, compared with group timestamps and with the running time computed in
        /// ThreadEntry; GetExportName reads these timestamps as seconds since 1970 UTC.
        /// </summary>
        uint exportStartTime;
        uint exportEndTime;

        string carID;
        /// <summary>
        /// Round-robin cursor over channel slots, advanced once per loop pass in ThreadEntry.
        /// </summary>
        int _channel;
        /// <summary>
        /// Set by ExportStop and checked at the top of each ThreadEntry pass.
        /// </summary>
        bool _stop;
        Task _task;

        /// <summary>
        /// Per-channel facts about one source file: ok marks overlap with the requested range, st
        /// and et bound the file, and sample_per_sec is rate divided by scale, or 0 when unusable.
        /// </summary>
        private class ExportListData
        {
            internal bool ok;
            internal bool avi;
            internal uint st;
            internal uint et;
            internal string file;
            internal int rate;
            internal int scale;
            internal double sample_per_sec;
        }

        /// <summary>
        /// One recording group: the files sharing a start timestamp, joined with "&amp;&amp;" and
        /// indexed into data by channel.
        /// </summary>
        private class ExportListInfo
        {
            internal uint timestamp;
            internal string path;
            internal string files;
            internal ExportListData[] data = new ExportListData[MAXCH];
        }

        ExportListInfo exportItem;
        List<ExportListInfo> exportList;
        public List<ShareMemoryAVI.ListInfo> ListInfo;
        public ProgressDelegate OnProgress;

        public void SetPath(string path)
        {
            exportPath = path;
        }

        /// <summary>
        /// Takes zero-based channel indices and replaces the earlier selection; indices of MAXCH or
        /// more are ignored.
        /// </summary>
        public void SetChannel(params int[] channels)
        {
            Array.Clear(exportChannel, 0, exportChannel.Length);
            foreach (var channel in channels)
            {
                if (channel < exportChannel.Length)
                    exportChannel[channel] = true;
            }
        }

        /// <summary>
        /// Preparation runs on the caller's thread; the export itself runs in a task and this
        /// returns true at once, with the finally block releasing readers and writers even when the
        /// task throws.
        /// </summary>
        public bool Export(uint startTime, uint endTime)
        {
            exportStartTime = startTime;
            exportEndTime = endTime;
            if (exportChannel.All(ch => ch == false))
            {
                MessageBox.Show("Please select channel(s)");
                return false;
            }

            ReadExportList(startTime, endTime);
            if (!TryNextExportFile())
            {
                MessageBox.Show("Invalid search time");
                return false;
            }

            _stop = false;
            _task = Task.Run(delegate()
            {
                try
                {
                    OpenFS();
                    ThreadEntry(fs);

                    // 開啟匯出資料夾.
                    Process.Start("explorer.exe", exportFolder);
                }
                finally
                {
                    CloseFS();
                    CloseInfo();
                }
            });

            return true;
        }

        /// <summary>
        /// Blocks the caller until the running export task finishes.
        /// </summary>
        public void ExportStop()
        {
            _stop = true;
            if (_task != null)
                _task.Wait();
        }

        #region Read Export Info

        /// <summary>
        /// A file overlaps when it ends after st and starts before et; for example, a file spanning
        /// 100 to 160 is kept for a range of 150 to 300, while one ending exactly at 150 is not.
        /// </summary>
        void ReadExportList(uint st, uint et)
        {
            exportList = new List<ExportListInfo>();
            var converted = ConvertListInfo();
            foreach (var info in converted)
            {
                FillExportListInfo(info);
                var found = info.data.Where(d => d != null);
                foreach (var d in found)
                    d.ok = (d.et > st && et > d.st);
                if (found.Any(data => data.ok))
                    exportList.Add(info);
            }
        }

        List<ExportListInfo> ConvertListInfo()
        {
            var list = new List<ExportListInfo>();
            foreach (var info in ListInfo)
            {
                // On the first entry there is no group yet, so a fresh unlisted group with
                // timestamp 0 is compared against.
                var group = list.LastOrDefault() ?? new ExportListInfo();

                bool next = false;
                // Entries without events start a new group only when their timestamp differs from
                // the last group's.
                if (info.events == null && info.timestamp != group.timestamp)
                    next = true;
                if (info.events != null)
                {
                    // Entries with events join the previous group when their timestamp is within 5
                    // seconds of it, e.g. 1000 joins a group at 997. With group.timestamp below 5
                    // the subtraction wraps as uint, so that group cannot absorb such an entry.
                    if (info.timestamp < group.timestamp - 5 || info.timestamp > group.timestamp + 5)
                        next = true;
                }

                if (next)
                {
                    group = new ExportListInfo();
                    group.timestamp = (uint)info.timestamp;
                    group.files = info.file;
                    group.path = info.dir;
                    list.Add(group);
                }
                else
                {
                    // Joined names are split back on "&&" in FillExportListInfo.
                    group.files = group.files + "&&" + info.file;
                }
            }
            return list;
        }

        /// <summary>
        /// The channel comes from the last CHn in each file name, searched right to left, so
        /// "x_CH03.avi" fills slot 2; files whose length is not positive leave their slot null.
        /// </summary>
        void FillExportListInfo(ExportListInfo info)
        {
            var files = info.files.Split(new[] { "&&" }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var file in files)
            {
                var match = Regex.Match(file, @"CH[0-9]+", RegexOptions.IgnoreCase | RegexOptions.RightToLeft);
                if (match.Success)
                {
                    int index = int.Parse(match.Value.Substring(2)) - 1;
                    bool avi = Regex.IsMatch(file, @".avi", RegexOptions.IgnoreCase);
                    string path = Path.Combine(info.path, file);

                    var aviFile = new MRAVI();
                    aviFile.MRAVI_Init();
                    aviFile.MRAVI_Read(path);
                    int len = aviFile.MRAVI_GetAviLengthTime();
                    if (len > 0)
                    {
                        info.data[index] = new ExportListData();
                        info.data[index].st = info.timestamp;
                        // The file's end is its group's start plus its reported length.
                        info.data[index].et = (uint)(info.timestamp + len);
                        info.data[index].avi = avi;
                        info.data[index].file = path;

                        int scale, rate;
                        if (aviFile.MRAVI_GetTextScaleRate(out scale, out rate) != -1)
                        {
                            // Scale, rate and sample_per_sec are set only when rate exceeds a
                            // non-zero scale; otherwise sample_per_sec stays 0 and TestWriteText
                            // writes text only on key frames.
                            if (rate > scale && scale != 0)
                            {
                                info.data[index].sample_per_sec = (double)rate / scale;
                                info.data[index].scale = scale;
                                info.data[index].rate = rate;
                            }
                        }
                    }
                    aviFile.MRAVI_Close();
                    aviFile.MRAVI_Destroy();
                }
            }
        }

        /// <summary>
        /// Pops groups from the front until one has a selected, overlapping channel and a folder
        /// can be made, leaving exportItem and exportInfo set for it; returns false once the list
        /// is empty.
        /// </summary>
        bool TryNextExportFile()
        {
            exportList = exportList ?? new List<ExportListInfo>();
            while (exportList.Any())
            {
                exportItem = exportList.First();
                exportList.RemoveAt(0);

                if (CheckVideo())
                {
                    ReadTextInfo();
                    if (CreateExportFolder())
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// A file starting at 1000 with a range starting at 1030 gives ExportFileTime 1030 and
        /// ExportBeginTime 30, the seek offset used by OpenFS; a file starting at 1050 gives 1050
        /// and 0.
        /// </summary>
        bool CheckVideo()
        {
            Array.Clear(exportInfo, 0, exportInfo.Length);
            for (int i = 0; i < exportChannel.Length; ++i)
            {
                if (exportChannel[i])
                {
                    var data = exportItem.data[i];
                    if (data != null && data.ok)
                    {
                        exportInfo[i] = new ExportInfo();
                        exportInfo[i].Channel = i;
                        exportInfo[i].ExportFileTime = Math.Max(data.st, exportStartTime);
                        exportInfo[i].ExportBeginTime = 0;
                        if (data.st < exportStartTime)
                            exportInfo[i].ExportBeginTime = exportStartTime - data.st;
                    }
                }
            }

            // Counts the channels still active; ThreadEntry decrements it as each channel ends and
            // reloads at zero.
            exportCount = exportInfo.Count(e => e != null);
            return exportCount > 0;
        }

        /// <summary>
        /// Reads the text block matching the first video block of each active channel; a later
        /// channel's car ID overwrites an earlier one.
        /// </summary>
        void ReadTextInfo()
        {
            foreach (var info in exportInfo.Where(e => e != null))
            {
                var data = exportItem.data[info.Channel];
                if (data != null && data.ok)
                {
                    MRAVI fs = new MRAVI();
                    fs.MRAVI_Init();
                    fs.MRAVI_Read(data.file);
                    fs.MRAVI_GotoFirstVideoBlock();
                    fs.MRAVI_GotoTextBlockByVideo();
                    byte[] buffer = fs.MRAVI_GetCurrTextBlock();
                    int size = fs.MRAVI_GetCurrTextBlockSize();
                    string text = buffer == null ? "" : Encoding.UTF8.GetString(buffer, 0, size);

                    if (text.Any())
                        carID = Regex.Match(text, @"CARID=.*?(?=\|)", RegexOptions.IgnoreCase).Value.Split('=').Last();

                    fs.MRAVI_Close();
                    fs.MRAVI_Destroy();
                }
            }
        }

        bool CreateExportFolder()
        {
            if (string.IsNullOrEmpty(carID))
                carID = "EXPORT_AVI";
            // Turns whitespace and characters invalid in file names into underscores, and a name
            // made only of dots falls back to EXPORT_AVI.
            carID = Regex.Replace(carID, @"\s", "_");
            foreach (char c in Path.GetInvalidFileNameChars())
                carID = carID.Replace(c, '_');
            if (carID.Trim('.').Length == 0)
                carID = "EXPORT_AVI";

            // If the chosen root can't be created, the user's documents folder replaces exportPath
            // for this and later groups.
            if (!CreateDirectory(exportPath))
                exportPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);

            exportFolder = Path.Combine(exportPath, carID);
            if (!CreateDirectory(exportFolder))
            {
                exportFolder = Path.Combine(exportPath, "EXPORT_AVI");
                return CreateDirectory(exportFolder);
            }

            return true;
        }

        /// <summary>
        /// Any exception from Directory.CreateDirectory, including for a null path, is swallowed
        /// and reported as false.
        /// </summary>
        bool CreateDirectory(string path)
        {
            DirectoryInfo info = null;
            try
            {
                info = Directory.CreateDirectory(path);
            }
            catch(Exception) { }
            return info != null && info.Exists;
        }

        #endregion

        #region Export Thread

        /// <summary>
        /// Opens one reader per active channel, seeks it ExportBeginTime seconds in, and aligns
        /// audio and text with that video block; ThreadEntry must take fs again after each call.
        /// </summary>
        void OpenFS()
        {
            Array.Clear(fs, 0, fs.Length);
            foreach (var info in exportInfo.Where(e => e != null))
            {
                int i = info.Channel;
                var data = exportItem.data[i];
                if (data != null && data.ok)
                {
                    fs[i] = new MRAVI();
                    fs[i].MRAVI_Init();
                    fs[i].MRAVI_Read(data.file);
                    fs[i].MRAVI_GotoXSecVideoBlock((int)exportInfo[i].ExportBeginTime);
                    fs[i].MRAVI_GotoAudioBlockByVideo();
                    fs[i].MRAVI_GotoTextBlockByVideo();
                }
            }
        }

        void CloseFS()
        {
            foreach (var f in fs.Where(f => f != null))
            {
                f.MRAVI_Close();
                f.MRAVI_Destroy();
            }
        }

        /// <summary>
        /// With no arguments it closes the writers of every current exportInfo entry; it nulls each
        /// writer, so a second call does nothing.
        /// </summary>
        void CloseInfo(params ExportInfo[] exports)
        {
            if (exports == null) return;
            if (!exports.Any()) exports = exportInfo;
            foreach (var info in exports.Where(p => p != null))
            {
                if (info.MRAvi != null)
                {
                    info.MRAvi.MRAVI_CloseWriter();
                    info.MRAvi.MRAVI_Destroy();
                    info.MRAvi = null;
                }

                if (info.bwH264 != null)
                {
                    info.bwH264.Close();
                    info.bwH264 = null;
                }
            }
        }

        void MoveToNextChannel()
        {
            // Wraps from slot 11 back to 0.
            _channel = (_channel + 1) % MAXCH;
        }

        void MoveToNextBlock(MRAVI source)
        {
            source.MRAVI_GotoNextVideoBlock();
            source.MRAVI_GotoAudioBlockByVideo();
            source.MRAVI_GotoTextBlockByVideo();
        }

        /// <summary>
        /// For timestamp 0 and channel 3 this gives "[DATE(1970-01-01)TIME(00-00-00)]CH03.avi"; the
        /// channel passed in is one-based.
        /// </summary>
        string GetExportName(uint timestamp, int channel)
        {
            DateTime reference = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            DateTime date = reference.AddSeconds(timestamp);
            string d = date.ToString("yyyy-MM-dd");
            string t = date.ToString("HH-mm-ss");
            return string.Format("[DATE({0})TIME({1})]CH{2:D2}", d, t, channel) + ".avi";
        }

        /// <summary>
        /// Opens the writer lazily from the first block after a key frame, using the codec and size
        /// detected in it. If no codec is found, nothing changes and the next block is tried; if
        /// the size can't be read, Begin is cleared so the channel waits for another key frame.
        /// </summary>
        void InitAviParameter(ExportInfo info, uint fps, byte[] vbuf, int vsize)
        {
            if (!info.Ready)
            {
                MRFFmpeg.AV_CODEC_FMT vfmt = MRFFmpeg.MRFFmpeg_GetVideoCodec(vbuf);
                if (vfmt != MRFFmpeg.AV_CODEC_FMT.CODEC_NONE)
                {
                    int vw = 0;
                    int vh = 0;
                    if (MRFFmpeg.MRFFmpeg_GetVideoWidthHeight(vbuf, vsize, ref vw, ref vh, vfmt) == 0)
                    {
                        string filename = GetExportName(info.ExportFileTime, info.Channel + 1);
                        string fullpath = Path.Combine(exportFolder, filename);
                        info.MRAvi = new MRAVI();
                        info.MRAvi.MRAVI_Init();

                        if (vfmt == MRFFmpeg.AV_CODEC_FMT.CODEC_H264) info.MRAvi.MRAVI_SetFourccWriter("H264");
                        if (vfmt == MRFFmpeg.AV_CODEC_FMT.CODEC_H265) info.MRAvi.MRAVI_SetFourccWriter("HEVC");
                        // The writer always declares mono, 8-bit, 8000 Hz audio.
                        info.MRAvi.MRAVI_SetAudioInfoWriter(1, 8, 8000);
                        info.MRAvi.MRAVI_OpenWriter(fullpath, vw, vh, (float)fps, true, true);

                        info.Ready = true;

                        if (exportItem.data[info.Channel].sample_per_sec > 0)
                        {
                            info.MRAvi.MRAVI_SetTextScaleRateWriter(exportItem.data[info.Channel].scale, exportItem.data[info.Channel].rate);
                        }

                        // Zero-filled filler audio sized by integer division, for example 8192 /
                        // 30 fps gives 273 bytes.
                        info.nonAudio = new byte[8192 / fps];
                    }
                    else
                    {
                        info.Begin = false;
                    }
                }
            }
        }

        /// <summary>
        /// Reports only on odd in-range timestamps; with a range of 1000 to 1100, time 1051 reports
        /// 51. uint.MaxValue reports -1 to signal the end of the export.
        /// </summary>
        void SendExportProgress(ExportInfo info, uint timestamp)
        {
            if (OnProgress == null)
                return;

            if (exportEndTime < exportStartTime)
                return;

            if((timestamp % 2) == 1 && exportStartTime <= timestamp && timestamp <= exportEndTime)
            {
                double sub = timestamp - exportStartTime;
                double total = exportEndTime - exportStartTime;
                double percent = (sub / total) * 100;
                OnProgress((int)percent);
            }

            if (timestamp == uint.MaxValue)
                OnProgress(-1);
        }

        /// <summary>
        /// Writes text on key frames or once Counter reaches fps / sample_per_sec. With 30 fps and
        /// 2 samples per second, the threshold is 15 and, between key frames, text goes out every
        /// 16th call.
        /// </summary>
        bool TestWriteText(ExportInfo info, bool key, uint fps)
        {
            bool flag = false;

            if (key) flag = true;

            if (exportItem.data[info.Channel].sample_per_sec > 0)
            {
                if ((int)(fps / exportItem.data[info.Channel].sample_per_sec) <= info.Counter)
                {
                    flag = true;
                }
            }

            info.Counter++;
            if (flag) info.Counter = 0;

            return flag;
        }

        /// <summary>
        /// Releases the current group's readers and writers, then loads the next group; returns
        /// true when none is left.
        /// </summary>
        bool ExportEndProc()
        {
            CloseFS();
            CloseInfo();
            return !TryNextExportFile();
        }

        /// <summary>
        /// Serves one block per channel per pass, so all channels of a group advance together.
        /// </summary>
        void ThreadEntry(MRAVI[] mravi)
        {
            _channel = 0;
            while (!_stop)
            {
                // These are read before a possible group reload. At that point every old entry has
                // ended or is null, so that pass only advances the channel.
                var source = mravi[_channel];
                var export = exportInfo[_channel];
                if (exportCount == 0)
                {
                    if (ExportEndProc())
                    {
                        SendExportProgress(null, uint.MaxValue);
                        break;
                    }
                    else
                    {
                        OpenFS();
                        mravi = fs;
                    }
                }

                if (export == null || export.End)
                {
                    MoveToNextChannel();
                    continue;
                }

                // Adding ExportFileTime - ExportBeginTime restores the file's start, so a file
                // starting at 1000 that is 45 seconds in gives 1045.
                double at = source.MRAVI_GetTimeElapsed() + (export.ExportFileTime - export.ExportBeginTime);
                bool key = source.MRAVI_isKeyFrame();
                int fps = source.MRAVI_GetFPS();

                if (!export.Begin)
                {
                    // Output of each channel must begin on a key frame so it decodes from the
                    // start; the end of the file ends the channel below.
                    if (!key && source.MRAVI_GetCurrVideoBlockSize() > 0)
                    {
                        // Both the cursor and this reader advance, so the next block is tested on
                        // this channel's next turn.
                        MoveToNextChannel();
                        MoveToNextBlock(source);
                        continue;
                    }
                    export.Begin = true;
                }

                byte[] vbuf = source.MRAVI_GetCurrVideoBlock();
                int vsize = source.MRAVI_GetCurrVideoBlockSize();
                // An empty block or passing the range end finishes the channel, and the count
                // reaching zero triggers the next group.
                if (vsize == 0 || (uint)at > exportEndTime)
                {
                    export.End = true;
                    exportCount--;
                    MoveToNextChannel();
                    continue;
                }

                InitAviParameter(export, (uint)fps, vbuf, vsize);
                SendExportProgress(export, (uint)at);
                byte[] tbuf = source.MRAVI_GetCurrTextBlock();
                int tsize = source.MRAVI_GetCurrTextBlockSize();
                byte[] abuf = source.MRAVI_GetCurrAudioContinuousBlock();
                int asize = source.MRAVI_GetCurrAudioContinuousBlockSize();

                // Blocks read before the writer is ready are dropped, but the reader still
                // advances.
                if (export.Ready)
                {
                    if (vsize > 0)
                        export.MRAvi.MRAVI_AddFrameWriter(vbuf, vsize, key);

                    if (asize > 0)
                    {
                        export.MRAvi.MRAVI_AddAudioWriter(abuf, asize);
                        export.nonAudioCount = 0;
                    }
                    else
                    {
                        // Filler is added from the third consecutive block without audio onward:
                        // the count goes 0, then 1, and the check passes only at 2.
                        if (export.nonAudioCount++ > 1)
                            export.MRAvi.MRAVI_AddAudioWriter(export.nonAudio, export.nonAudio.Length);
                    }

                    if (TestWriteText(export, key, (uint)fps))
                    {
                        if (tsize > 0)
                            export.MRAvi.MRAVI_AddTextWriter(tbuf, tsize);
                    }
                }

                MoveToNextChannel();
                MoveToNextBlock(source);
            }
        }

        #endregion
    }

}
