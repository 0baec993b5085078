using System;
using System.Threading;
using System.Threading.Tasks;
using Plugin.SDK.HS_FFmpeg;
using Plugin.SDK.HS_Queue;
using Plugin.SDK.HS_Audio;
using Plugin.SDK.HS_JSON;
using Plugin.SDK.HS_IPC.ShareMemory;
using Plugin.SDK.HS_Utility;
using Plugin.SDK.SDL2;
using System.Linq;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Forms;
using System.Timers;
using System.IO;

namespace MRPlayer
{
    internal class HDDManager
    {
        internal const int D3DERR_INVALIDCALL = -2005530516;

        private object[] objLock;
        private Task[] tasks;
        private Task tasksCont;
        private CancellationTokenSource cts;

        private MRFFmpeg[] ffmpegs = null;
        private BlockingQueue<FrameData> mrAudioQueue;
        private Task mrAudioTask;

        private System.Timers.Timer timerUpdate;

        public double playRate = 1; 
        public static DrawSDL snapshotSDL = null;
        public string SnapshotPath;

        public int[] statChannel;
        public List<IntPtr> screensList;
        public BlockingQueue<FrameData>[] blockQueues;
        public SyncInfo[] syncChannel;
        private SyncInfo syncStreamTime;
        private DateTime syncSystemTime;
        private SyncInfo[] stepChannel;

        private bool[] HW = new bool[12];
        public bool HWDecode;
        private int[] MRDecoder = new int[12];
        private int[] stepCount = new int[12];
        private int[] snapshotCount = new int[12];
        private string[] snapshotCarID = new string[12];
        private bool[] waitPlay = new bool[12];
        private int[] genW = new int[12];
        private int[] genH = new int[12];
        private bool pauseFlag;
        private int stepFlag;

        private Dictionary<string, string> keysMap = null;

        public HDDManager()
        {
            if (snapshotSDL == null)
            {
                Panel begPanel = new Panel();
                snapshotSDL = new DrawSDL();
                snapshotSDL.Open(begPanel.Handle);
            }

            timerUpdate = new System.Timers.Timer();
            timerUpdate.Interval = 100;
            timerUpdate.Elapsed += TimerUpdate;
        }

        private void TimerUpdate(object sender, EventArgs e)
        {
            timerUpdate.Elapsed -= TimerUpdate;
            for (int i = 0; i < ffmpegs.Length; i++)
            {
                bool pausedHW = MRDecoder[i] == 1 && pauseFlag;
                bool endedHW = MRDecoder[i] == 1 && statChannel[i] < 0;
                if (pausedHW || endedHW)
                {
                    lock (objLock[i])
                    {
                        // Null while a failed rebuild waits for the next key frame.
                        if (ffmpegs[i] == null) continue;
#if DEBUG
                        Trace.WriteLine("Call DecodeUpdateFrameHW..");
                        Stopwatch stopWatch = new Stopwatch();
                        stopWatch.Start();
#endif
                        ffmpegs[i].MRFFmpeg_DecodeFrameAndShowUpdateFrameHW();

#if DEBUG
                        stopWatch.Stop();
                        TimeSpan ts = stopWatch.Elapsed;
                        Trace.WriteLine("End DecodeUpdateFrameHW(" + i + ") : " + ts.Milliseconds);
#endif
                    }
                }
            }
            timerUpdate.Elapsed += TimerUpdate;
        }

        public bool StartThread()
        {
            if (tasksCont != null && !tasksCont.IsCompleted) return false;

            InitShareMemory();
            HW = Global.mrp2cfg.System.HW.Take(HW.Length).ToArray();

            this.objLock = Enumerable.Repeat(0, 12).Select(_ => new object()).ToArray();
            this.ffmpegs = new MRFFmpeg[12];
            cts = new CancellationTokenSource();

            // Create audio decode and play thread
            mrAudioQueue = new BlockingQueue<FrameData>(30);
            mrAudioTask = Task.Run(() => ThreadEntryAudio(cts.Token));

            tasks = Enumerable.Range(0, 12)
                .Select((i) =>
                {
                    return new Task(() =>
                    {
                        ThreadEntry(cts.Token, i);

                        // Under the channel lock: a timer pass or a snapshot may still use it.
                        lock (objLock[i])
                        {
                            if (ffmpegs[i] != null)
                                ffmpegs[i].Dispose();
                        }

                        MRDecoder[i] = 0;
                        waitPlay[i] = false;
                    },
                    TaskCreationOptions.LongRunning);
                })
                .ToArray();

            Parallel.ForEach(tasks, task => task.Start());
            tasksCont = Task.WhenAll(tasks);
            tasksCont = Task.WhenAll(tasksCont, mrAudioTask);

            // Start update UI
            timerUpdate.Start();

            return true;
        }

        public bool StopThread()
        {
            timerUpdate.Stop();

            if (this.cts != null)
            {
                cts.Cancel();
                cts = null;
            }

            if (tasksCont != null)
            {
                tasksCont.Wait();
                tasksCont = null;
            }

            return true;
        }

        public void Pause(bool enable)
        {
            pauseFlag = enable;
        }

        public void Step(int flag)
        {
            // enable stepCount
            if (flag != 0) stepCount = Enumerable.Repeat(1, 12).ToArray();
            stepFlag = flag;
        }

        private void ThreadEntry(CancellationToken token, int channel)
        {
            while (!token.IsCancellationRequested)
            {
                // 1. Check condition
                if (blockQueues == null || pauseFlag)
                {
                    Utility.MRSleep(1);
                    continue;
                }

                FrameData data = blockQueues[channel].Peek();
                if (data == null)
                {
                    // 2. No data and then sleep 1ms
                    Utility.MRSleep(1);
                    continue;
                }
                else if (data.vsize == 0 || data.state < 0)
                {
                    // 3. No video stream
                    if (data.state < 0)
                    {
                        if (statChannel[channel] != -1) SaveChannel(data, channel);
                        statChannel[channel] = -1;
                    }
                    blockQueues[channel].Get(1);
                    Utility.MRSleep(1);
                    continue;
                }

                BuildSyncTime(data, channel);
                SaveChannel(data, channel);

                // 4. Initialize decoder
                if (!InitializeDecoder(data, channel))
                {
                    blockQueues[channel].Get(1);
                    Utility.MRSleep(1);
                    continue;
                }

                // 5. Check decoder's stepping state
                if (!QueryCanStep(channel))
                {
                    Utility.MRSleep(1);
                    continue;
                }

                // 6. Start play
                if (stepFlag != 0)
                {
                    if (stepCount[channel] == 0)
                    {
                        Utility.MRSleep(1);
                        continue;
                    }
                    stepCount[channel] = Math.Max(0, stepCount[channel] - 1);
                }
                else
                {
                    /* Master clock is real time elapsed */
                    long elaspseTime = GetStreamTime(data);
                    double waitTime = DateTime.Now.Subtract(syncSystemTime).TotalMilliseconds;
                   
                    // Video jump, if over 3 second at the play rate
                    waitPlay[channel] = elaspseTime / playRate > waitTime + 3000;

                    long computeTime = (long)(elaspseTime / playRate);

                    // Start simple wait/sync system time
                    if (computeTime > waitTime + 16)
                    {
                        if (TestVideoJump())
                        {
                            lock (objLock)
                            {
                                this.syncChannel = null;
                            }
                        }
                        Utility.MRSleep(1);
                        continue;
                    }
                }

                blockQueues[channel].Get(1);

                // Get information
                ShowShareMemory(data, channel);
            }
        }

        private void ThreadEntryAudio(CancellationToken token)
        {
            MRAudio aout = new MRAudio();
            aout.MRAudio_Init(6 /*SDL_AUDIO_FMT_CHS_5_1*/, 1 /*SDL_AUDIO_FMT_SIZE_16*/, 8000, 8);

            MRAudio aout2 = new MRAudio();
            aout2.MRAudio_Init(1 /*SDL_AUDIO_FMT_CHS_MONO*/, 1 /*SDL_AUDIO_FMT_SIZE_16*/, 8000, 16);

            MRFFmpeg ffmpeg2 = new MRFFmpeg();
            ffmpeg2.MRFFmpeg_OpenDecoder(MRFFmpeg.PIXEL_FMT_COLOR.PIXEL_R8G8B8);

            while (!token.IsCancellationRequested)
            {
                FrameData data = mrAudioQueue.Get(500);
                if (data != null)
                {
                    if (!Global.mrp2cfg.System.VideoNoise) aout.MRAudio_FillData(data.audio, data.asize);
                    else
                    {
                        IntPtr pData = IntPtr.Zero;
                        int pLen = ffmpeg2.MRFFmpeg_DecodeAudio(data.audio, data.asize, ref pData, true);
                        if (pLen > 0)
                        {
                            /* Remove Noise */
                            byte[] pArray = MRAudio.RemoveNoiseForPCM(pData, pLen, 1);
                            MRFFmpeg.MRFFmpeg_FreeAudioBuffer(ref pData);
                            aout2.MRAudio_FillData(pArray, pArray.Length);
                        }
                    }

#if DEBUG
                    Trace.WriteLine(string.Format("Audio Pts : {0} / {1}", DateTime.Now.ToString("hh:mm:ss.fff"), data.millisecond));
                    Trace.WriteLine(string.Format("Audio size : {0}", data.asize));
#endif
                }
            }

            ffmpeg2.Dispose();
            aout2.Dispose();
            aout.Dispose();
        }

        private void BuildSyncTime(FrameData data, int channel)
        {
            lock (objLock)
            {
                if (this.syncChannel == null)
                {
                    this.syncChannel = new SyncInfo[12];
                    this.syncStreamTime = null;
                    this.syncSystemTime = DateTime.Now;
                    this.stepChannel = null;
                }

                if (this.syncChannel[channel] == null)
                {
                    this.syncChannel[channel] = new SyncInfo();
                    this.syncChannel[channel].Init(data);

#if DEBUG
                    Trace.WriteLine(string.Format("Init SyncTime[{0}] : {1}.{2}", channel, this.syncChannel[channel].timestamp, this.syncChannel[channel].millisecond));
#endif

                    if (this.syncStreamTime == null)
                    {
                        this.syncStreamTime = this.syncChannel[channel];
                    }

                    if (this.syncStreamTime.TotalMilliseconds > this.syncChannel[channel].TotalMilliseconds)
                    {
                        this.syncStreamTime = this.syncChannel[channel];
                    }
                }
            }
        }

        private long GetStreamTime(FrameData data)
        {
            if (this.syncStreamTime == null) return 0;
            return Math.Max(data.TotalMilliseconds - this.syncStreamTime.TotalMilliseconds, 0);
        }

        public void InitShareMemory()
        {
            for (int i = 0; i < Global.smm.RealTimeData.Length; i++)
            {
                Global.smm.RealTimeData[i].videoSize = 0;
                Global.smm.RealTimeData[i].audioSize = 0;
                Global.smm.RealTimeData[i].textSize = 0;
            }

            Global.smm.RealTimeHeader.timestamp = 0;
            Global.smm.RealTimeHeader.timestamp_ms = 0;
        }

        private void ShowShareMemory(FrameData data, int channel)
        {
            MRFFmpeg.FrameStruct output;
            output = new MRFFmpeg.FrameStruct();

            int ret = -1;
            if (MRDecoder[channel] == 1)
            {
                /* Software + Hardware */
                int outW = 0, outH = 0;
                lock (objLock[channel])
                {
#if DEBUG
                    Trace.WriteLine("Call DecodeFrameAndShowHW..");
                    Stopwatch stopWatch = new Stopwatch();
                    stopWatch.Start();
#endif
                    ret = ffmpegs[channel].MRFFmpeg_DecodeFrameAndShowHW(data.video, data.vsize, ref outW, ref outH);
#if DEBUG
                    stopWatch.Stop();
                    TimeSpan ts = stopWatch.Elapsed;
                    Trace.WriteLine(string.Format("End DecodeFrameAndShowHW(" + channel + ") : {0} : {1} / {2}x{3}", ret, ts.Milliseconds, outW, outH));
#endif

                    if (genW[channel] == 0 && outW > 0) genW[channel] = outW;
                    if (genH[channel] == 0 && outH > 0) genH[channel] = outH;
                    if (data.isKey)
                    {
                        if ((outW != 0 && outW != genW[channel]) || (outH != 0 && outH != genH[channel]))
                        {
                            ffmpegs[channel].MRFFmpeg_FlushBuffers();
                            ffmpegs[channel].MRFFmpeg_CloseDecoder();
                            ffmpegs[channel].Dispose();
                            Utility.MRSleep(1000);
                        }
                    }
                }

                /* On fly change video size */
                bool invalidCall = data.isKey && ret == D3DERR_INVALIDCALL;
                bool sizeChanged = (outW != 0 && outW != genW[channel]) || (outH != 0 && outH != genH[channel]);
                if (invalidCall || sizeChanged)
                {
                    genW[channel] = genH[channel] = 0;
                    ReCreateHWDecoder(data, channel);
                }
            }
            else
            {
                /* Software Only */
                MRShareMemory.ReadIntPtrStruct vIP = Global.smm.RealTimeData[channel].videoIntPtr;
                output.data = vIP.pointer;

                lock (objLock[channel])
                {
#if DEBUG
                    Trace.WriteLine("Call DecodeFrame");
                    Stopwatch stopWatch = new Stopwatch();
                    stopWatch.Start();
#endif
                    ffmpegs[channel].MRFFmpeg_DecodeFrame(data.video, data.vsize, ref output, false);
#if DEBUG
                    stopWatch.Stop();
                    TimeSpan ts = stopWatch.Elapsed;
                    Trace.WriteLine(string.Format("End DecodeFrame({0}) : {1}", channel, ts.Milliseconds));
#endif
                }
                vIP.Release();
            }

#if DEBUG
            Trace.WriteLine(string.Format("End Decode[{0}] length : {1}", channel, output.length));
#endif

            if (output.length > 0 || ret == 0)
            {
                Global.smm.RealTimeData[channel].width = output.width; // reference info using
                Global.smm.RealTimeData[channel].height = output.height; // reference info using
                Global.smm.RealTimeData[channel].videoSize = (uint)output.length;
                if (MRDecoder[channel] == 1) Global.smm.RealTimeHeader.decodeStatus = channel + 100;
                else Global.smm.RealTimeHeader.decodeStatus = channel;
            }

            /* Update UI Channel information */
            if (channel == GetTextChannel())
            {
                Global.smm.RealTimeHeader.timestamp = data.timestamp;
                Global.smm.RealTimeHeader.timestamp_ms = data.millisecond;
            }

            if (data.asize > 0)
            {
                Global.smm.RealTimeData[channel].audioSize = (uint)data.asize;
                Global.smm.RealTimeData[channel].audioByteAray = data.audio;
                if (TestPutAudio(channel)) mrAudioQueue.Put(data);
            }

            if (data.text != null)
            {
                /* Api/Text */
                Dictionary<string, string> dict = ConvertMRText(data.text);
                string text = JSON.ObjectToJsonString(dict);
                Global.smm.RealTimeData[channel].text = text;

                /* Check may be need to save car_id to snapshot save path */
                SaveTextInformation(dict, channel);
            }
        }

        private void ReCreateHWDecoder(FrameData data, int channel)
        {
            MRFFmpeg.AV_CODEC_FMT input = MRFFmpeg.MRFFmpeg_GetVideoCodec(data.video);
            if (input != MRFFmpeg.AV_CODEC_FMT.CODEC_NONE)
            {
                int outW, outH;
                outW = outH = 0;
                if (0 == MRFFmpeg.MRFFmpeg_GetVideoWidthHeight(data.video, data.vsize, ref outW, ref outH, input))
                {
                    MRFFmpeg ffmpeg = new MRFFmpeg();
                    if (0 == ffmpeg.MRFFmpeg_OpenDecoderAndShowHW(outW, outH, this.screensList[channel], input))
                    {
                        lock (objLock[channel])
                        {
                            ffmpegs[channel].Dispose();
                            this.ffmpegs[channel] = ffmpeg;
                        }
                        this.MRDecoder[channel] = 1;
                        return;
                    }
                    else ffmpeg.Dispose();
                }
            }

            // No new decoder: the old one (already closed on a size change) goes, and the next
            // key frame opens one as at the start.
            this.MRDecoder[channel] = 0;
            lock (objLock[channel])
            {
                ffmpegs[channel].Dispose();
                this.ffmpegs[channel] = null;
            }
        }

        private bool InitializeDecoder(FrameData data, int channel)
        {
            if (ffmpegs[channel] != null)
            {
                return true;
            }

            if (!data.isKey)
            {
                return false;
            }

            MRFFmpeg.AV_CODEC_FMT input = MRFFmpeg.MRFFmpeg_GetVideoCodec(data.video);
            if (input == MRFFmpeg.AV_CODEC_FMT.CODEC_NONE)
            {
                return false;
            }

            if (HW[channel])
            {
                int outW = 0;
                int outH = 0;
                if (MRFFmpeg.MRFFmpeg_GetVideoWidthHeight(data.video, data.vsize, ref outW, ref outH, input) != 0)
                {
                    return false;
                }

                MRFFmpeg ffmpeg = new MRFFmpeg();
                if (ffmpeg.MRFFmpeg_OpenDecoderAndShowHW(outW, outH, this.screensList[channel], input) != 0)
                {
                    ffmpeg.Dispose();
                    return false;
                }
                this.ffmpegs[channel] = ffmpeg;
                this.MRDecoder[channel] = 1;
            }
            else
            {
                MRFFmpeg ffmpeg = new MRFFmpeg();
                if (ffmpeg.MRFFmpeg_OpenDecoder(MRFFmpeg.PIXEL_FMT_COLOR.PIXEL_ARGB888, input) != 0)
                {
                    ffmpeg.Dispose();
                    return false;
                }

                this.ffmpegs[channel] = ffmpeg;
                this.MRDecoder[channel] = 0;
            }
            return true;
        }

        private void SwitchToHWDecoder(MRFFmpeg.FrameStruct output, int channel)
        {
            if (HW[channel] == false) return;
            if (MRDecoder[channel] == 1 || MRDecoder[channel] < -2) return;

            MRDecoder[channel] = Math.Min(0, MRDecoder[channel]);
            MRDecoder[channel]--;

            MRFFmpeg ffmpeg = new MRFFmpeg();
            if (0 == ffmpeg.MRFFmpeg_OpenDecoderAndShowHW(output.width, output.height, this.screensList[channel]))
            {
                this.ffmpegs[channel].Dispose();
                this.ffmpegs[channel] = ffmpeg;
                this.MRDecoder[channel] = 1;
            }
            else ffmpeg.Dispose();
        }

        private void SwitchToSWDecoder(MRFFmpeg.FrameStruct output, int channel)
        {
            if (HW[channel] == true) return;
            if (MRDecoder[channel] == 0 || MRDecoder[channel] < -2) return;

            MRDecoder[channel] = Math.Min(0, MRDecoder[channel]);
            MRDecoder[channel]--;

            MRFFmpeg ffmpeg = new MRFFmpeg();
            if (0 == ffmpeg.MRFFmpeg_OpenDecoder(this.ffmpegs[channel].MRFFmpeg_GetOutputColor()))
            {
                this.ffmpegs[channel].MRFFmpeg_CloseDecoder();
                this.ffmpegs[channel] = ffmpeg;
                this.MRDecoder[channel] = 0;
            }
            else ffmpeg.Dispose();
        }

        private void SaveChannel(FrameData data, int channel)
        {
            // Under the lock BuildSyncTime clears stepChannel with.
            lock (objLock)
            {
                if (this.stepChannel == null)
                {
                    stepChannel = Enumerable.Repeat(0, 12).Select(_ => new SyncInfo()).ToArray();
                }
                this.stepChannel[channel].Init(data);
            }
        }

        private bool QueryCanStep(int channel)
        {
            // Read once: a sync reset in another channel clears the field. Cleared since
            // SaveChannel, the frame waits and is saved again.
            var stepChannel = this.stepChannel;
            if (stepChannel == null) return false;
            if (!stepChannel[channel].isKey) return true;

            foreach (var info in stepChannel.OrderBy(x => x.timestamp))
            {
                if (info.timestamp != 0)
                {
                    long diff = stepChannel[channel].timestamp - info.timestamp;
                    if (stepFlag > 0 && diff > 1) return false;
                    if (stepFlag < 0 && diff < -1) return false;
                    if (stepFlag == 0 && diff > 0) return false;
                }
            }

            return true;
        }

        private bool TestVideoJump()
        {
            for (int i = 0; i < waitPlay.Length; i++)
            {
                if (!waitPlay[i] && statChannel[i] > 0) return false;
            }

            return true;
        }

        private bool TestPutAudio(int channel)
        {
            if (playRate != 1)
            {
                return false;
            }

            if (stepFlag != 0)
            {
                return false;
            }

            if (channel != Global.smm.RealTimeHeader.focusChannel)
            {
                return false;
            }

            if ((Global.smm.RealTimeHeader.audioStatus & 1) != 0)
            {
                return false;
            }

            return true;
        }

        private Dictionary<string, string> CreateKeysMap()
        {
            if (keysMap != null)
                return keysMap;

            Dictionary<string, string> dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            dict.Add("CARID", "car_id");
            dict.Add("UTC", "utc_sec");
            dict.Add("LON", "lon");
            dict.Add("LAT", "lat");
            dict.Add("ALT", "alt");
            dict.Add("SPEED", "speed");
            dict.Add("TACH", "tach");
            dict.Add("HEAD", "head");
            dict.Add("GX", "g_sensor_x");
            dict.Add("GY", "g_sensor_y");
            dict.Add("GZ", "g_sensor_z");
            dict.Add("GT", "g_sensor_t");
            dict.Add("ALARMIN", "alarm_in");
            keysMap = dict;
            return keysMap;
        }

        private Dictionary<string, string> ConvertMRText(string vText)
        {
            Dictionary<string, string> keysMap = CreateKeysMap();
            Dictionary<string, string> dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            string[] texts = vText.Split('|');
            foreach (var t in texts)
            {
                string[] tt = t.Split('=');
                if (tt.Length == 2 && keysMap.ContainsKey(tt[0]))
                {
                    dict[keysMap[tt[0]]] = tt[1];
                }
            }
            return dict;
        }

        private void SaveTextInformation(Dictionary<string, string> dict, int channel)
        {
            if (dict.ContainsKey("car_id"))
            {
                string carID = dict["car_id"];
                if (!string.IsNullOrEmpty(carID))
                {
                    bool isZero = carID.Trim().SequenceEqual("0");
                    if (isZero == false)
                        snapshotCarID[channel] = carID;
                }
            }
        }

        private int GetTextChannel()
        {
            int textChannel = Global.smm.RealTimeHeader.textChannel;
            if (statChannel[textChannel] == 1 && waitPlay[textChannel] == false)
            {
                return textChannel;
            }

            for (int j = 0; j < statChannel.Length; j++)
            {
                if (statChannel[j] == 1 && waitPlay[j] == false)
                {
                    Global.smm.RealTimeHeader.textChannel = j;
                    return j;
                }
            }
            return Global.smm.RealTimeHeader.focusChannel;
        }

        public bool Snapshot(int channel)
        {
            // Before the first frame, or the first after a sync reset, there is no time to name it by.
            if (stepChannel == null) return false;

            if (MRDecoder[channel] == 1)
            {
                string path = GetSnapshotPath(channel);
                lock (objLock[channel])
                {
                    return (ffmpegs[channel].MRFFmpeg_DecodeFrameAndShowSnapshotHW(path) == 0);
                }
            }
            else
            {
                string path = GetSnapshotPath(channel);
                return SnapshotSoftware(channel, path);
            }
        }

        private string GetSnapshotPath(int channel)
        {
            string exportPath = Global.mrp2cfg.System.ExportPath;

            if (string.IsNullOrWhiteSpace(exportPath))
            {
                exportPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
            }
            else
            {
                exportPath = exportPath.Replace("/", "\\");
            }

            DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            DateTime timestamp = epoch.Add(TimeSpan.FromMilliseconds(stepChannel[channel].TotalMilliseconds));

            exportPath = Path.Combine(exportPath, "Snapshot");
            if (!string.IsNullOrEmpty(snapshotCarID[channel]) &&
                !string.IsNullOrWhiteSpace(snapshotCarID[channel]))
            {
                string carPath = Path.Combine(exportPath, snapshotCarID[channel]);
                if (IsInsideFolder(exportPath, carPath))
                    exportPath = carPath;
            }

            string path = exportPath;

#if DEBUG
            Trace.WriteLine("SnapshotPath : " + path);
#endif
            try
            {
                Directory.CreateDirectory(path);
            }
            catch (Exception) { }

            string filename = $"CH{channel + 1}" + timestamp.ToLocalTime().ToString("_yyyyMMddHHmmss_fff") + ".jpg";
            SnapshotPath = Path.Combine(path, filename);
            return SnapshotPath;
        }

        private static bool IsInsideFolder(string baseFolder, string path)
        {
            try
            {
                string basePath = Path.GetFullPath(baseFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                string fullPath = Path.GetFullPath(path);
                return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        private bool SnapshotSoftware(int channel, string path)
        {
            int frameW = Global.smm.RealTimeData[channel].width;
            int frameH = Global.smm.RealTimeData[channel].height;

            MRShareMemory.ReadIntPtrStruct vIP = Global.smm.RealTimeData[channel].videoIntPtr;

            /* ColorConvert to 24-bit RGB */
            int ret = 0;
            try
            {
                IntPtr pOutput = IntPtr.Zero;
                ret = MRFFmpeg.MRFFmpeg_ColorConvertAndScaleSize(vIP.pointer, frameW, frameH, this.ffmpegs[channel].MRFFmpeg_GetOutputColor(),
                                                                 ref pOutput, frameW, frameH, MRFFmpeg.PIXEL_FMT_COLOR.PIXEL_R8G8B8);

                if (ret > 0)
                {
                    // B,G,R bytes: the order of the Format24bppRgb bitmap SnapshotRGBToJPG fills.
                    string directory = Path.GetDirectoryName(path) + Path.DirectorySeparatorChar;
                    string filename = Path.GetFileName(path);
                    snapshotSDL.SnapshotRGBToJPG(directory, filename, pOutput, frameW, frameH, ret);
                    MRFFmpeg.MRFFmpeg_FreeBuffer(ref pOutput);
                }
            }
            catch (Exception ex)
            {
#if DEBUG
                Trace.WriteLine(ex.ToString());
                Trace.WriteLine(ex.StackTrace);
#endif
                return false;
            }
            finally
            {
                vIP.Release();
            }

            return (ret > 0);
        }

        public void FlushBuffers()
        {
            for (int i = 0; i < ffmpegs.Length; i++)
            {
                lock (objLock[i])
                {
                    if (ffmpegs[i] != null)
                        ffmpegs[i].MRFFmpeg_FlushBuffers();
                }
            }

            if (mrAudioQueue != null)
                mrAudioQueue.Clear();
        }
    }
}
