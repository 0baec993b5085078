/*
 * Exports recorded video from the MRFS store to AVI files, one per selected channel and per UTC
 * hour, inside a folder named after the car ID read from the recording's text data. Callers set
 * the target path and the channels, then call Export. Export converts the local window to UTC and
 * probes every selected channel with a separate MRFS instance that it destroys afterwards; the
 * probe fills exportInfo and exportCount. A background task then opens a fresh MRFS, and
 * ThreadEntry reads one frame per channel in turn, writing through MRAVI until each channel ends
 * or ExportStop sets _stop. Progress and completion are reported through OnProgress from that task
 * thread.
 */
using MRPlayer;
using Plugin.SDK.HS_FFmpeg;
using Plugin.SDK.HS_FileSystem;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Plugin.ControlCenter
{
    public class HDDExporter
    {
        /// <summary>
        /// Channel capacity. It sizes both per-channel arrays and is the point where the
        /// round-robin in MoveToNextChannel wraps.
        /// </summary>
        private const int MAXCH = 12;

        /// <summary>
        /// Folder the AVI files are written into and that Explorer opens afterwards.
        /// CreateExportFolder sets it to exportPath plus the car ID.
        /// </summary>
        private string exportFolder;

        /// <summary>
        /// Base directory from SetPath. It is overwritten with the user's Personal folder when it
        /// cannot be created.
        /// </summary>
        private string exportPath;

        /// <summary>
        /// Set by CheckVideo from the non-null exportInfo entries and decremented once per channel
        /// as that channel ends.
        /// </summary>
        private int exportCount; // 目前剩餘的匯出個數，為0時代表完成

        /// <summary>
        /// Used for probing in CheckVideo and for reading in the export task. CloseFS destroys it
        /// and sets it to null.
        /// </summary>
        private MRFS fs;

        private bool[] exportChannel = new bool[MAXCH]; // 哪幾個通道要匯出，false 為不匯出，true 表示匯出

        /// <summary>
        /// A null entry means the channel is not exported. Entries exist only for channels in which
        /// CheckVideo found video.
        /// </summary>
        private ExportInfo[] exportInfo = new ExportInfo[MAXCH]; // 檔名與起始時間

        /// <summary>
        /// Window bounds in UTC seconds. Export derives them, and every later step reads them,
        /// including progress.
        /// </summary>
        private uint utcStart;

        private uint utcEnd;

        /// <summary>
        /// Source of the folder name. ReadTextInfo sets it only when it finds text, so a value from
        /// an earlier export can carry over.
        /// </summary>
        private string carID;

        private int _channel; // 目前匯出的channel

        /// <summary>
        /// Set by ExportStop. The export loop checks it once per iteration.
        /// </summary>
        private bool _stop;

        private Task _task;

        /// <summary>
        /// Receives a percentage during the export and -1 when all channels finish. It is invoked
        /// on the task thread.
        /// </summary>
        public ProgressDelegate OnProgress;

        /// <summary>
        /// When true, Export takes one more hour off the window, and GetExportName adds an hour
        /// back to the file names.
        /// </summary>
        public bool DaylightSavingTime { get; set; }

        public void SetPath(string path)
        {
            exportPath = path;
        }

        /// <summary>
        /// 設定要匯出的channel，如果不設定視為不匯出。此值是 0 based。
        /// </summary>
        /// <param name="channels"></param>
        public void SetChannel(params int[] channels)
        {
            // Each call replaces the previous selection. A channel number of 12 or above is
            // ignored.
            Array.Clear(exportChannel, 0, exportChannel.Length);
            foreach (var ch in channels)
            {
                if(ch < exportChannel.Length)
                {
                    exportChannel[ch] = true;
                }
            }
        }

        /// <summary>
        /// 匯出影片，採非同步處理，使用 OnProgress() 來接收匯出百分率進度。
        /// </summary>
        /// <param name="startTime"></param>
        /// <param name="endTime"></param>
        /// <returns></returns>
        public bool Export(uint startTime, uint endTime)
        {
            // The inputs are local-time seconds; subtracting the base UTC offset gives UTC. For
            // example, 36000 with a +8 h offset (28800) becomes 7200. Only the base offset is
            // used, with no daylight-saving rule applied here.
            utcStart = startTime - (uint)(TimeZoneInfo.Local.BaseUtcOffset.TotalSeconds);
            utcEnd = endTime - (uint)(TimeZoneInfo.Local.BaseUtcOffset.TotalSeconds);

            if (DaylightSavingTime)
            {
                utcStart = Math.Max(utcStart - 3600u, 0u);
                utcEnd = Math.Max(utcEnd - 3600u, 0u);
            }

            if (exportChannel.All(ch => ch == false))
            {
                MessageBox.Show("Please select channel(s)");
                return false;
            }
            // Runs first because CreateExportFolder names the folder after the car ID that this
            // call reads.
            ReadTextInfo(utcStart);
            if (!CreateExportFolder())
            {
                MessageBox.Show("Can not create directory");
                return false;
            }
            // CheckVideo fills exportInfo and exportCount, which ThreadEntry depends on. Returning
            // false here means no task is started.
            if (!CheckVideo())
            {
                MessageBox.Show("Invalid search time");
                return false;
            }

            _stop = false;
            // The export runs on a pool thread, so Export returns true as soon as the task is
            // started. The finally releases the reader and any open AVI writers even if
            // ThreadEntry throws. Explorer opens the folder also when the loop was left through
            // ExportStop.
            _task = Task.Run(() =>
            {
                try
                {
                    OpenFS();
                    ThreadEntry(fs);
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
        /// 結束匯出
        /// </summary>
        public void ExportStop()
        {
            // Blocks the caller until the loop sees the flag and the task's cleanup has finished.
            _stop = true;
            if (_task != null)
            {
                _task.Wait();
            }
        }

        /// <summary>
        /// 檢查export特定時間區段內是否包含有效影片
        /// </summary>
        /// <returns></returns>
        private bool CheckVideo()
        {
            // exportCount is counted from this array, so no entry of an earlier export stays.
            Array.Clear(exportInfo, 0, exportInfo.Length);
            fs = new MRFS();
            fs.MRFS_Initial();

            for (int ch = 0; ch < exportChannel.Length; ch++)
            {
                if (!exportChannel[ch])
                {
                    continue;
                }
                if (fs.MRFS_Open(ch) < 0)
                {
                    continue;
                }

                // A channel counts only if its seek result and the UTC of its first frame both lie
                // within 3 s of the window. Example: for a window of 1000–1600, both values must
                // be between 997 and 1603.
                var offset = 3u;
                var start = fs.MRFS_StartPlay(ch, utcStart, 1);
                if (start < 0 || start < utcStart - offset || start > utcEnd + offset)
                {
                    continue;
                }
                var ok = fs.MRFS_GetNextFrame(ch) >= 0;
                var frameUtc = fs.MRFS_GetFrameUTC(ch);
                bool afterBegin = frameUtc >= utcStart - offset;
                bool beforeEnd = frameUtc <= utcEnd + offset;
                if (ok && afterBegin && beforeEnd)
                {
                    exportInfo[ch] = new ExportInfo();
                    exportInfo[ch].Channel = ch;
                    // Each accepted channel's first file is named after utcStart, not after its
                    // first frame.
                    exportInfo[ch].ExportFileTime = utcStart;
                }
            }

            // This MRFS is used only for probing; the export task opens its own in OpenFS.
            fs.MRFS_CloseAll();
            fs.MRFS_Destroy();

            exportCount = exportInfo.Count(e => e != null);
            return exportCount > 0;
        }

        private uint ReadTextInfo(uint startTime)
        {
            uint begin = uint.MaxValue;

            var mrfs = new MRFS();
            mrfs.MRFS_Initial();
            // 檢查搜尋的 UTC time 附近 3 分鐘內是否包含有效 text
            var text = mrfs.MRFS_GetAllTextData2(startTime, 180, false);
            if (!string.IsNullOrEmpty(text))
            {
                // First text layout: keyed UTC= and CARID= fields, where CARID runs up to the next
                // '|'. Without a CARID key the split yields an empty ID, which CreateExportFolder
                // later replaces with EXPORT_AVI.
                var match = Regex.Match(text, "UTC=[0-9]+", RegexOptions.IgnoreCase);
                if (match.Success)
                {
                    // The UTC value is turned back into local time by adding the base offset.
                    begin = uint.Parse(match.Value.Split('=')[1]) + (uint)TimeZoneInfo.Local.BaseUtcOffset.TotalSeconds;
                    carID = Regex.Match(text, "CARID=.*?(?=\\|)", RegexOptions.IgnoreCase).Value.Split('=').Last();
                }
                else
                {
                    // Otherwise the text is split into '|'-separated fields, at most 7, with the
                    // last field keeping any further separators. Only a text with exactly 7 fields
                    // is used: the first field is the car ID and the second is the UTC. For
                    // example, "CAR 1|5000|a|b|c|d|e" gives the car ID "CAR 1".
                    var split = text.Split(new char[] { '|' }, 7);
                    if (split.Length == 7)
                    {
                        carID = split[0];
                        uint utc;
                        if (uint.TryParse(split[1], out utc))
                        {
                            begin = utc + (uint)TimeZoneInfo.Local.BaseUtcOffset.TotalSeconds;
                        }
                    }
                }
            }
            
            mrfs.MRFS_Destroy();

            // Returns uint.MaxValue when no time was found.
            return begin;
        }

        /// <summary>
        /// 創建一個主資料夾
        /// </summary>
        /// <returns></returns>
        private bool CreateExportFolder()
        {
            if (string.IsNullOrEmpty(carID))
            {
                carID = "EXPORT_AVI";
            }
            // Spaces become underscores first, then invalid file-name characters are replaced. For
            // example, "CAR 1/A" becomes "CAR_1_A".
            carID = carID.Replace(' ', '_');
            carID = ToFolderName(carID);
            // A null or unusable path falls back to the user's Personal folder. Because exportPath
            // itself is overwritten, the fallback remains for later exports.
            if (!CreateDirectory(exportPath))
            {
                exportPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            }
           
            exportFolder = Path.Combine(exportPath, carID);
            // If the car-ID folder fails, EXPORT_AVI under the same base is tried, and its result
            // is returned.
            if (!CreateDirectory(exportFolder))
            {
                exportFolder = Path.Combine(exportPath, "EXPORT_AVI");
                return CreateDirectory(exportFolder);
            }

            return true;
        }

        private static string ToFolderName(string name)
        {
            foreach (var c in Path.GetInvalidFileNameChars())
            {
                name = name.Replace(c, '_');
            }
            // A name that is empty or made only of dots becomes EXPORT_AVI; otherwise ".." would
            // point at the parent folder.
            return name.Trim('.').Length == 0 ? "EXPORT_AVI" : name;
        }

        private bool CreateDirectory(string path)
        {
            DirectoryInfo di = null;
            try
            {
                di = Directory.CreateDirectory(path);
            }
            catch (Exception)
            {
            }
            // Any exception, such as from a null path or denied access, is swallowed and reported
            // as false.
            return di != null && di.Exists;
        }

        private void OpenFS()
        {
            fs = new MRFS();
            fs.MRFS_Initial();
            // Only channels accepted by CheckVideo are opened and seeked to utcStart. These match
            // the non-null entries that ThreadEntry walks.
            for (int ch = 0; ch < exportInfo.Length; ch++)
            {
                if (exportInfo[ch] != null)
                {
                    fs.MRFS_Open(ch);
                    fs.MRFS_StartPlay(ch, utcStart, 1);
                }
            }
            // The text query covers the whole window, utcEnd minus utcStart seconds.
            var len = (int)(utcEnd - utcStart);    // 時間差
            fs.MRFS_GetAllTextData2(utcStart, len, true);
        }

        private void CloseFS()
        {
            // The null check makes repeated calls harmless; both ExportEndProc and the task's
            // finally call this method.
            if (fs != null)
            {
                fs.MRFS_CloseAll();
                fs.MRFS_Destroy();
                fs = null;
            }
        }

        /// <summary>
        /// 若無指定則關閉所有
        /// </summary>
        /// <param name="exports"></param>
        private void CloseInfo(params ExportInfo[] exports)
        {
            // With no arguments, params supplies an empty array, which selects all entries. An
            // explicit null array does nothing.
            if (exports == null)
            {
                return;
            }
            if (!exports.Any())
            {
                exports = exportInfo;
            }
            foreach (var e in exports.Where(e => e != null))
            {
                // Each field is set to null after it is closed, so a second pass over the same
                // entry skips it.
                if (e.MRAvi != null)
                {
                    e.MRAvi.MRAVI_CloseWriter();
                    e.MRAvi.MRAVI_Destroy();
                    e.MRAvi = null;
                }
                if (e.bwH264 != null)
                {
                    e.bwH264.Close();
                    e.bwH264 = null;
                }
            }
        }
        
        private void MoveToNextChannel()
        {
            // Wraps from 11 back to 0 and visits empty slots too; ThreadEntry skips those.
            _channel = (_channel + 1) % MAXCH;
        }

        private string GetExportName(uint timestamp, int channel)
        {
            DateTime origin = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

            // timestamp is in UTC seconds. The base offset, plus an hour when DaylightSavingTime
            // is set, turns it into local wall time. For example, 0 with a +8 h offset and channel
            // 1 gives "[DATE(1970-01-01)TIME(08-00-00)]CH01.avi".
            DateTime time = origin.AddSeconds(timestamp).AddSeconds(TimeZoneInfo.Local.BaseUtcOffset.TotalSeconds);
            if (DaylightSavingTime)
            {
                time = time.AddSeconds(3600);
            }
            string date = time.ToString("yyyy-MM-dd");
            string hms = time.ToString("HH-mm-ss");

            return $"[DATE({date})TIME({hms})]CH{channel:D2}" + ".avi";
        }

        /// <summary>
        /// 初始化AVI export 物件
        /// </summary>
        /// <param name="info"></param>
        /// <param name="fps"></param>
        /// <param name="vbuf"></param>
        /// <param name="vsize"></param>
        private void InitAviParameter(ExportInfo info, uint fps, byte[] vbuf, int vsize)
        {
            // Does nothing once Ready is set. Until then it retries on each frame until the codec
            // and size can be read from the buffer.
            if (!info.Ready)
            {
                // 從第一幀 I frame 影片判斷影片長寬
                var codecId = MRFFmpeg.MRFFmpeg_GetVideoCodec(vbuf);
                // With an unknown codec nothing changes: Ready stays false, so this frame is not
                // written and the next one is tried.
                if (codecId != MRFFmpeg.AV_CODEC_FMT.CODEC_NONE)
                {
                    // get video columns and rows
                    int sw = 0, sh = 0;
                    if (MRFFmpeg.MRFFmpeg_GetVideoWidthHeight(vbuf, vsize, ref sw, ref sh, codecId) == 0)
                    {
                        // Channel numbers are 0-based internally, while file names use 1-based
                        // numbers.
                        var name = GetExportName(info.ExportFileTime, info.Channel + 1);
                        var dest = Path.Combine(exportFolder, name);
                        info.MRAvi = new MRAVI();
                        info.MRAvi.MRAVI_Init();
                        // set video format: H264 or H265
                        if (codecId == MRFFmpeg.AV_CODEC_FMT.CODEC_H264)
                        {
                            info.MRAvi.MRAVI_SetFourccWriter("H264");
                        }
                        if (codecId == MRFFmpeg.AV_CODEC_FMT.CODEC_H265)
                        {
                            info.MRAvi.MRAVI_SetFourccWriter("HEVC");
                        }
                        // The file takes its name from ExportFileTime, which is utcStart for the
                        // first file and the hour boundary for later ones.
                        info.MRAvi.MRAVI_OpenWriter(dest, sw, sh, fps, true, true);
                        info.MRAvi.MRAVI_SetAudioInfoWriter(1, 8, 8000);
                        info.Ready = true;
                    }
                    else
                    {
                        // Clearing Begin makes ThreadEntry wait for another I-frame at or after
                        // utcStart before it tries again.
                        info.Begin = false;
                    }
                }
            }
        }

        private void SendExportProgress(ExportInfo info, uint timestamp)
        {
            if (OnProgress == null)
            {
                return;
            }
            if (utcEnd < utcStart)
            {
                return;
            }
            // Only odd timestamps inside the window are reported, which thins calls to about every
            // other second. For example, with a window of 1000–1600 and timestamp 1301: 301 / 600
            // × 100 = 50.17, reported as 50.
            if (timestamp % 2 == 1 && utcStart <= timestamp && timestamp <= utcEnd)
            {
                double elapsed = timestamp - utcStart;
                double total = utcEnd - utcStart;
                double ratio = elapsed / total * 100;

                OnProgress((int)ratio);
            }
            // uint.MaxValue is the completion signal from ThreadEntry, and it is reported as -1.
            if (timestamp == uint.MaxValue)
            {
                OnProgress(-1);
            }
        }

        /// <summary>
        /// 返回true代表全部export完成
        /// </summary>
        /// <returns></returns>
        private bool ExportEndProc()
        {
            // Always returns true: the HDD export has a single pass, so reaching zero remaining
            // channels ends it.
            CloseFS();
            CloseInfo();
            return true;
        }

        /// <summary>
        /// 執行緒
        /// </summary>
        /// <param name="mrfs"></param>
        private void ThreadEntry(MRFS mrfs)
        {
            // Round-robin over all slots, reading one frame per accepted channel per visit, so the
            // channels advance together in time.
            _channel = 0;

            while (!_stop)
            {
                var info = exportInfo[_channel];
                // Checked first on every pass. ExportEndProc releases the reader and writers
                // before completion is reported.
                if (exportCount == 0 && ExportEndProc())
                {
                    SendExportProgress(null, uint.MaxValue);
                    return;
                }
                if (info == null || info.End)
                {
                    MoveToNextChannel();
                    continue;
                }

                // need.
                var ret = mrfs.MRFS_GetNextFrame(info.Channel);
                var utc = mrfs.MRFS_GetFrameUTC(info.Channel);
                bool iframe = mrfs.MRFS_IsIFrame(info.Channel);
                uint fps = mrfs.MRFS_GetFPS(info.Channel);

                // Checked before waiting for an I-frame, so a channel whose data ends first (e.g.
                // after an hour split) still ends.
                if (ret < 0 || utc > utcEnd)
                {
                    info.End = true;  // 結束標記
                    exportCount--;
                    MoveToNextChannel();
                    continue;
                }
                // Until a channel has begun, frames are skipped one at a time until an I-frame at
                // or after utcStart appears, so each file starts on an I-frame.
                if (!info.Begin)
                {
                    if (!iframe || utc < utcStart)
                    {
                        MoveToNextChannel();
                        continue;
                    }
                    info.Begin = true;  // 起始標記
                    info.ExportBeginTime = utc;
                    info.LastTime = utc;
                }

                // Fresh buffers are allocated for each frame; their lengths are the caps passed to
                // the readers.
                byte[] vbuf = new byte[1507328];
                byte[] abuf = new byte[8192];

                var vsize = mrfs.MRFS_GetVideoData(info.Channel, vbuf, vbuf.Length);
                var asize = mrfs.MRFS_GetAudioData(info.Channel, abuf, abuf.Length);
                var text = mrfs.MRFS_GetTextData2(utc, 0) ?? "";

                // A frame with the same size and UTC as the last one counts as a repeat. More than
                // 30 repeats in a row, or an empty video read, ends the channel. LastSize is only
                // updated while Ready is set.
                if (info.LastSize == vsize && info.LastTime == utc)
                {
                    info.EndCount++;
                }
                else
                {
                    info.EndCount = 0;
                }
                if (info.EndCount > 30 || vsize <= 0) // 卸除最後重複的部分
                {
                    info.End = true;  // 結束標記
                    exportCount--;
                    MoveToNextChannel();
                    continue;
                }
                // Creates the writer on the first usable frame after Begin.
                InitAviParameter(info, fps, vbuf, vsize);
                SendExportProgress(info, utc);
                if (info.Ready)
                {
                    if (vsize > 0)
                    {
                        info.MRAvi.MRAVI_AddFrameWriter(vbuf, vsize, iframe);
                    }
                    if (asize > 0)
                    {
                        info.MRAvi.MRAVI_AddAudioWriter(abuf, asize);
                    }
                    // Text is attached only on I-frames, and only when the reader returned some.
                    if (iframe && text.Any())
                    {
                        info.MRAvi.MRAVI_AddTextWriter(Encoding.UTF8.GetBytes(text));
                    }

                    // Hour split: when utc enters a later UTC hour than LastTime, this frame still
                    // goes into the current AVI, which is then closed. The next I-frame starts a
                    // new file named after the hour boundary. For example, LastTime 7199 and utc
                    // 7200 close the file and set ExportFileTime to 7200.
                    uint utcH = utc / 3600;

                    if (info.LastTime / 3600 != utcH && info.LastTime < utc)
                    {
                        CloseInfo(info);

                        info.Ready = false;
                        info.Begin = false;
                        info.ExportFileTime = utcH * 3600;
                    }                    

                    info.LastTime = utc;
                    info.LastSize = vsize;                    
                }

                MoveToNextChannel();
            }//while
        }

    }
}
