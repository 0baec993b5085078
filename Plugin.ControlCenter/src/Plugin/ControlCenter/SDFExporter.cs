/*
 * Exports video from a set of SDF files to AVI files, one per selected channel per file, in a
 * folder named after the car ID found in each file's text. Callers fill ListInfo and call SetPath
 * and SetChannel before Export. Export picks the files whose timestamps fall in or just before the
 * window, then TryNextExportFile takes them in order until one holds video on a selected channel.
 * A background task opens that file, and ThreadEntry writes one frame per channel in turn. When
 * every channel of a file has ended, ExportEndProc moves on to the next file in the list.
 */
using MRPlayer;
using Plugin.SDK.HS_FFmpeg;
using Plugin.SDK.HS_FileSystem;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using static MRPlayer.ShareMemorySDF;

namespace Plugin.ControlCenter
{
    public class SDFExporter
    {
        /// <summary>
        /// Channel slots per SDF file. It sizes both arrays and is the wrap point in
        /// MoveToNextChannel.
        /// </summary>
        private const int MAXCH = 4;

        private string exportFolder;

        private string exportPath;

        /// <summary>
        /// The file currently being exported. TryNextExportFile sets it, and ThreadEntry reopens it
        /// after a switch.
        /// </summary>
        private string exportFile;

        private int exportCount; // 目前剩餘的匯出個數，為0時代表完成
        
        /// <summary>
        /// Reader for the file being exported; the probing methods use their own local instances.
        /// </summary>
        private SDFS fs;
        
        private bool[] exportChannel = new bool[MAXCH]; // 哪幾個通道要匯出，false 為不匯出，true 表示匯出

        private ExportInfo[] exportInfo = new ExportInfo[MAXCH]; // 檔名與起始時間

        private uint utcStart;

        private uint utcEnd;

        private string carID;

        private int _channel; // 目前匯出的channel

        private bool _stop;

        private Task _task;
        
        /// <summary>
        /// Queue of files still to export; TryNextExportFile removes them from the front.
        /// </summary>
        private List<ListInfo> exportList;
        
        /// <summary>
        /// Candidate files supplied by the caller. It must be set before Export, because
        /// ReadExportList enumerates it directly.
        /// </summary>
        public List<ShareMemorySDF.ListInfo> ListInfo;

        /// <summary>
        /// Receives progress percentages and -1 at completion, on the task thread.
        /// </summary>
        public ProgressDelegate OnProgress;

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
            Array.Clear(exportChannel, 0, exportChannel.Length);
            foreach (var ch in channels)
            {
                if (ch < exportChannel.Length)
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
            // Converted to UTC with the base offset only; this exporter has no daylight-saving
            // adjustment.
            utcStart = startTime - (uint)(TimeZoneInfo.Local.BaseUtcOffset.TotalSeconds);
            utcEnd = endTime - (uint)(TimeZoneInfo.Local.BaseUtcOffset.TotalSeconds);
            if (exportChannel.All(ch => ch == false))
            {
                MessageBox.Show("Please select channel(s)");
                return false;
            }
            // The file list is chosen with the raw startTime and endTime, not the converted
            // values. The frame checks later use utcStart and utcEnd.
            ReadExportList(startTime, endTime);
            // Picks the first usable file, which also fills exportInfo, carID and exportFolder
            // before the task starts.
            if (!TryNextExportFile())
            {
                MessageBox.Show("Invalid search time");
                return false;
            }

            _stop = false;
            // The finally releases the reader and writers even on an exception. Explorer opens the
            // last folder used, also after ExportStop.
            _task = Task.Run(() =>
            {
                try
                {
                    OpenFS(exportFile);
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
            _stop = true;
            if (_task != null)
            {
                // Blocks until the loop sees the flag and the task's cleanup has finished.
                _task.Wait();
            }
        }

        /// <summary>
        /// 讀取時間區間內的檔案
        /// </summary>
        /// <param name="st"></param>
        /// <param name="et"></param>
        private void ReadExportList(uint st, uint et)
        {
            // A new list is built on each call, with files kept in ListInfo order.
            exportList = new List<ListInfo>();
            foreach (var d in ListInfo)
            {
                // Files starting inside [st, et) are taken as they are.
                if (st <= d.timestamp && d.timestamp < et) // [...f...)
                {
                    exportList.Add(d);
                }
                else if (d.timestamp < st && st < d.timestamp + 300)
                {
                    var fs = new SDFS();
                    fs.SDFS_Initial();
                    fs.SDFS_OpenPlay(d.file);
                    int totalSec = fs.SDFS_GetTotalSec();
                    // A zero length is read again after playback has started.
                    if (totalSec == 0)
                    {
                        fs.SDFS_StartPlay(0, SDFS.PLAY_MODE.FORWARD_X1);
                        totalSec = fs.SDFS_GetTotalSec();
                    }
                    if (st < d.timestamp + (long)totalSec)
                    {
                        exportList.Add(d);
                    }
                    fs.SDFS_ClosePlay();
                    fs.SDFS_Destroy();
                }
            }
        }

        /// <summary>
        /// EXPORT 只會有一個sdf
        /// </summary>
        /// <returns></returns>
        private bool TryNextExportFile()
        {
            // Consumes the list from the front, so each file is tried once across the first pick
            // and every later switch from ExportEndProc.
            exportList = exportList ?? new List<ListInfo>();

            while (exportList.Any())
            {
                exportFile = exportList.First().file;
                exportList.RemoveAt(0);

                if (CheckVideo(exportFile))
                {
                    // carID changes only when this file has text, so a file without text keeps the
                    // previous file's folder name.
                    ReadTextInfo(exportFile);
                    if (CreateExportFolder())
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// 檢查export特定時間區段內是否包含有效影片
        /// </summary>
        /// <returns></returns>
        private bool CheckVideo(string file)
        {
            // Reset so that exportCount reflects this file only.
            Array.Clear(exportInfo, 0, exportInfo.Length);
            SDFS fs = new SDFS();
            fs.SDFS_Initial();
            if (fs.SDFS_OpenPlay(file) == 0)
            {
                fs.SDFS_StartPlay(0, SDFS.PLAY_MODE.FORWARD_X1);
                Dictionary<int, uint> valid = new Dictionary<int, uint>(); // 當下有效的通道UTC

                for (int ch = 0; ch < exportChannel.Length; ch++)
                {
                    if (!exportChannel[ch])
                    {
                        continue;
                    }
                    // A selected channel counts if its first frame reads and has a non-zero UTC.
                    // Times before utcStart are raised to utcStart.
                    if (fs.SDFS_GetNextFrame(ch) > 0)
                    {
                        uint utc = fs.SDFS_GetFrameUTC(ch);
                        if (utc != 0)
                        {
                            utc = Math.Max(utc, utcStart);
                            valid.Add(ch, utc);
                        }
                    }
                }

                if (valid.Any())
                {
                    // Channels within 1 s of the earliest time share that time, so their file
                    // names match. For example, 1000, 1001 and 1005 become 1000, 1000 and 1005.
                    uint expFileTime = valid.Min(kv => kv.Value);
                    foreach (var v in valid) // 允許稍微誤差
                    {
                        var diff = Math.Abs((int)(v.Value - expFileTime));
                        var time = diff <= 1 ? expFileTime : v.Value;
                        var key = v.Key;
                        exportInfo[key] = new ExportInfo();
                        exportInfo[key].Channel = key;
                        exportInfo[key].ExportFileTime = time;
                    }
                }
            }
            fs.SDFS_ClosePlay();
            fs.SDFS_Destroy();

            // Zero when the file did not open or no selected channel had a frame.
            exportCount = exportInfo.Count(e => e != null);
            return exportCount > 0;
        }

        private void ReadTextInfo(string file)
        {
            SDFS fs = new SDFS();
            fs.SDFS_Initial();
            fs.SDFS_OpenPlay(file);
            fs.SDFS_StartPlay(0, SDFS.PLAY_MODE.FORWARD_X1);
            string text = fs.SDFS_GetTextDataIncremental() ?? "";
            if (text.Any())
            {
                // CARID runs up to the next '|'. A text without that key yields an empty ID, which
                // CreateExportFolder replaces with EXPORT_AVI.
                carID = Regex.Match(text, "CARID=.*?(?=\\|)", RegexOptions.IgnoreCase).Value.Split('=').Last();
            }
            fs.SDFS_ClosePlay();
            fs.SDFS_Destroy();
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
            // Every whitespace character, not only spaces, becomes '_' before invalid file-name
            // characters are replaced.
            carID = Regex.Replace(carID, @"\s", "_");
            carID = ToFolderName(carID);
            // Falls back to the user's Personal folder. Because exportPath is overwritten, the
            // fallback is kept for later files and exports.
            if (!CreateDirectory(exportPath))
            {
                exportPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            }

            exportFolder = Path.Combine(exportPath, carID);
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
            // A name that is empty or made only of dots becomes EXPORT_AVI.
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
            // Exceptions from creation are swallowed and reported as false.
            return di != null && di.Exists;
        }

        private void OpenFS(string file)
        {
            fs = new SDFS();
            fs.SDFS_Initial();
            fs.SDFS_OpenPlay(file);
            // Playback starts at position 0; ThreadEntry skips frames before utcStart itself.
            fs.SDFS_StartPlay(0, SDFS.PLAY_MODE.FORWARD_X1);
        }

        private void CloseFS()
        {
            // The null check lets both ExportEndProc and the task's finally call this method.
            if (fs != null)
            {
                fs.SDFS_ClosePlay();
                fs.SDFS_Destroy();
                fs = null;
            }
        }

        /// <summary>
        /// 若無指定則關閉所有
        /// </summary>
        /// <param name="exports"></param>
        private void CloseInfo(params ExportInfo[] exports)
        {
            if (exports == null)
            {
                return;
            }
            // No arguments selects all entries; an explicit null array does nothing.
            if (!exports.Any())
            {
                exports = exportInfo;
            }
            foreach (var e in exports.Where(e => e != null))
            {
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
            // Wraps from 3 back to 0.
            _channel = (_channel + 1) % MAXCH;
        }

        private string GetExportName(uint timestamp, int channel)
        {
            DateTime origin = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

            // Converts UTC seconds to local wall time using only the base offset. The caller
            // passes a 1-based channel, giving names such as "CH01".
            DateTime time = origin.AddSeconds(timestamp).AddSeconds(TimeZoneInfo.Local.BaseUtcOffset.TotalSeconds);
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
            // Creates the writer on the first frame whose codec and size can be read. An unknown
            // codec leaves Ready false, so the frame is not written.
            if (!info.Ready)
            {
                // 從第一幀 I frame 影片判斷影片長寬
                var codecId = MRFFmpeg.MRFFmpeg_GetVideoCodec(vbuf);
                if (codecId != MRFFmpeg.AV_CODEC_FMT.CODEC_NONE)
                {
                    // get video columns and rows
                    int sw = 0, sh = 0;
                    if (MRFFmpeg.MRFFmpeg_GetVideoWidthHeight(vbuf, vsize, ref sw, ref sh, codecId) == 0)
                    {
                        var name = GetExportName(info.ExportFileTime, info.Channel + 1);
                        string dest = Path.Combine(exportFolder, name);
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
                        info.MRAvi.MRAVI_OpenWriter(dest, sw, sh, fps, true, true);
                        info.MRAvi.MRAVI_SetAudioInfoWriter(1, 8, 8000);
                        info.Ready = true;
                    }
                    else
                    {
                        // A failed size read sends the channel back to waiting for an I-frame at
                        // or after utcStart.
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
            // Only odd timestamps inside the window are reported. For example, 1301 in a window of
            // 1000–1600 gives 50.
            if (timestamp % 2 == 1 && utcStart <= timestamp && timestamp <= utcEnd)
            {
                double elapsed = timestamp - utcStart;
                double total = utcEnd - utcStart;
                double ratio = elapsed / total * 100;

                OnProgress((int)ratio);
            }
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
            CloseFS();
            CloseInfo();
            // True only when no further file in the list has usable video. Otherwise
            // TryNextExportFile has already loaded exportInfo, exportCount and exportFolder for
            // the next file.
            return !TryNextExportFile();
        }

        /// <summary>
        /// 執行緒
        /// </summary>
        /// <param name="sdfs"></param>
        private void ThreadEntry(SDFS sdfs)
        {
            _channel = 0;

            while (!_stop)
            {
                var info = exportInfo[_channel];
                // At zero the current file is finished. On a switch, the new file is opened and
                // the local reader is replaced, because the old one was destroyed. info still
                // refers to the previous file's array, where every non-null entry has ended, so it
                // is skipped below.
                if (exportCount == 0)
                {
                    if (ExportEndProc())
                    {
                        SendExportProgress(null, uint.MaxValue);
                        return;
                    }

                    OpenFS(exportFile);
                    sdfs = fs;
                }
                if (info == null || info.End)
                {
                    MoveToNextChannel();
                    continue;
                }
                // need.
                var ret = sdfs.SDFS_GetNextFrame(info.Channel);
                var utc = sdfs.SDFS_GetFrameUTC(info.Channel);
                bool iframe = sdfs.SDFS_IsIFrame(info.Channel);
                uint fps = sdfs.SDFS_GetFPS(info.Channel);

                if (!info.Begin)
                {
                    // Writing must start on an I-frame at or after the window start, or the AVI
                    // would begin undecodable; the end of the file ends the channel below.
                    if (ret != -999 && (!iframe || utc < utcStart))
                    {
                        MoveToNextChannel();
                        continue;
                    }
                    info.Begin = true;  // 起始標記
                    info.ExportBeginTime = utc;
                }
                // A -999 return or a frame past utcEnd ends the channel once. exportCount drops,
                // and at zero the next file is considered.
                if (ret == -999 || utc > utcEnd)
                {
                    info.End = true;  // 結束標記
                    exportCount--;
                    MoveToNextChannel();
                    continue;
                }

                // Fresh buffers are allocated for each frame; the text buffer is 2048 bytes.
                byte[] vbuf = new byte[1507328];
                byte[] abuf = new byte[8192];
                byte[] tbuf = new byte[8192 >> 2];
                var vsize = sdfs.SDFS_GetVideoData(info.Channel, vbuf, vbuf.Length);
                var asize = sdfs.SDFS_GetAudioData(info.Channel, abuf, abuf.Length);
                var tsize = sdfs.SDFS_GetTextData(info.Channel, tbuf, tbuf.Length);
                // Unlike the end case above, an empty video read only skips this frame, and the
                // channel continues.
                if (vsize <= 0) // 若是讀到空影像格式資料則略過
                {
                    MoveToNextChannel();
                    continue;
                }

                InitAviParameter(info, fps, vbuf, vsize);
                SendExportProgress(info, utc);
                // There is no hour split here: each channel writes one AVI per SDF file, since
                // CheckVideo creates new entries for every file.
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
                    // Text is stored with I-frames only, taken from the per-channel text buffer.
                    if (iframe && tsize > 0)
                    {
                        info.MRAvi.MRAVI_AddTextWriter(tbuf, tsize);
                    }
                }

                MoveToNextChannel();
            }//while
        }

    }
}
