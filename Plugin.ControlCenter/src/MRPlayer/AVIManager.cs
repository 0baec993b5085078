/*
 * Plays up to twelve video channels from per-channel frame queues and publishes the decoded
 * pictures, audio, text and time into the shared memory block Global.smm. StartThread launches one
 * long-running task per channel and one audio task. Each channel task peeks its queue and opens a
 * hardware or software decoder on the first key frame. It then holds frames back for pause, step
 * mode and cross-channel timestamps, paces them by FPS and playRate, and decodes them in
 * ShowShareMemory. Audio from the focus channel goes through mrAudioQueue to the audio task. A
 * per-channel lock in objLock keeps decoder use by the channel task, the refresh timer, Snapshot
 * and FlushBuffers from overlapping.
 */
using Plugin.SDK.HS_Audio;
using Plugin.SDK.HS_FFmpeg;
using Plugin.SDK.HS_JSON;
using Plugin.SDK.HS_Queue;
using Plugin.SDK.HS_Utility;
using Plugin.SDK.SDL2;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace MRPlayer
{
    internal class AVIManager
    {
        /// <summary>
        /// One lock per channel, created anew in StartThread; every decode, dispose or swap of
        /// ffmpegs[i] outside the single channel task's own opening of it happens under objLock[i].
        /// </summary>
        private object[] objLock;

        private Task[] tasks;
        /// <summary>
        /// Completes when all twelve channel tasks and the audio task have finished; StopThread
        /// waits on it and StartThread refuses to start again until it has completed.
        /// </summary>
        private Task tasksCont;
        private CancellationTokenSource cts;
        private MRFFmpeg[] ffmpegs;

        /// <summary>
        /// Hand-off from the channel tasks to ThreadEntryAudio of frames whose audio should be
        /// heard; FlushBuffers clears it.
        /// </summary>
        private BlockingQueue<FrameData> mrAudioQueue;
        private Task mrAudioTask;

        /// <summary>
        /// Static, so it is created once and shared by every AVIManager; it is used only to write
        /// software snapshots to JPEG.
        /// </summary>
        static public DrawSDL snapshotSDL;
        public string SnapshotPath;
        /// <summary>
        /// This class reads statChannel but never creates it. GetTextChannel treats 1 as a channel
        /// whose time can be shown, and ThreadEntry writes -1 when a closing frame arrives.
        /// </summary>
        public int[] statChannel;
        public List<IntPtr> screensList;

        /// <summary>
        /// One queue per channel, indexed by channel; while it is null the channel tasks just idle.
        /// </summary>
        public BlockingQueue<FrameData>[] blockQueues;
        public SyncInfo[] syncChannel;
        /// <summary>
        /// The latest peeked frame's sync data per channel, created lazily by SaveChannel.
        /// QueryCanStep compares timestamps across it, and GetSnapshotPath names files by it.
        /// </summary>
        private SyncInfo[] stepChannel;
        public double playRate = 1.0;
        public bool HWDecode;
        /// <summary>
        /// Per-channel choice of hardware decoding, copied from configuration on each StartThread.
        /// </summary>
        private bool[] HW = new bool[12];
        private bool pauseFlag;
        /// <summary>
        /// 0 means timed playback; a non-zero value means step mode, and its sign picks which
        /// timestamp difference QueryCanStep blocks on.
        /// </summary>
        private int stepFlag;
        /// <summary>
        /// 1 means ffmpegs[channel] is a hardware decoder drawing to screensList[channel], and 0
        /// means a software decoder writing into shared memory.
        /// </summary>
        private int[] MRDecoder = new int[12];
        /// <summary>
        /// Frames each channel may still show in step mode; each non-zero Step call sets every
        /// entry to 1, so every channel advances one frame per call.
        /// </summary>
        private int[] stepCount = new int[12];
        private int[] snapshotCount = new int[12];
        /// <summary>
        /// Last non-empty, non-"0" car ID seen in each channel's text, used as the snapshot
        /// subfolder.
        /// </summary>
        private string[] snapshotCarID = new string[12];
        public int[] FPS;

        private System.Timers.Timer timerUpdate;    // 更新畫面使用的計時器
        private Dictionary<string, string> keysMap; // JSON對應AVI資料Key

        public AVIManager()
        {
            FPS = Enumerable.Repeat<int>(30, 12).ToArray();

            // The Panel is never shown; it only supplies a window handle for DrawSDL.Open.
            if (snapshotSDL == null)
            {
                var panel = new Panel();

                snapshotSDL = new DrawSDL();
                snapshotSDL.Open(panel.Handle);
            }

            // 更新畫面使用的計時器
            this.timerUpdate = new System.Timers.Timer();
            // The handler refreshes paused or closed hardware channels every 100 ms once
            // StartThread starts the timer.
            this.timerUpdate.Interval = 100.0;
            this.timerUpdate.Elapsed += TimerUpdate;
        }

        // 更新計時器方法
        private void TimerUpdate(object sender, EventArgs e)
        {
            // With the handler removed, Elapsed events raised while this pass runs invoke nothing,
            // so two passes do not run at once.
            this.timerUpdate.Elapsed -= TimerUpdate;

            for (int i = 0; i < this.ffmpegs.Length; i++)
            {
                // 鎖影格會讀不到avframe.data，要更新
                if ((this.MRDecoder[i] == 1 && this.pauseFlag) || (this.MRDecoder[i] == 1 && this.statChannel[i] < 0))
                {
                    lock (this.objLock[i])
                    {
                        this.ffmpegs[i].MRFFmpeg_DecodeFrameAndShowUpdateFrameHW();
                    }
                }
            }

            this.timerUpdate.Elapsed += TimerUpdate;
        }

        public bool StartThread()
        {
            // A start while the previous run is still finishing returns false instead of launching
            // a second set of tasks on the same fields.
            if (tasksCont != null && !tasksCont.IsCompleted)
                return false;

            // Zeroing the sizes first keeps readers of shared memory from showing the previous
            // session's frames.
            InitShareMemory();

            // Takes at most twelve flags from the configuration.
            HW = Global.mrp2cfg.System.HW.Take(HW.Length).ToArray();
            objLock = Enumerable.Repeat(0, 12).Select(_ => new object()).ToArray();
            // A fresh array means every channel opens a new decoder on its first key frame after
            // each start.
            ffmpegs = new MRFFmpeg[12];

            cts = new CancellationTokenSource();
            mrAudioQueue = new BlockingQueue<FrameData>(30);
            mrAudioTask = Task.Run(() => ThreadEntryAudio(cts.Token));
            // Each lambda captures its own i from Range, so task i serves channel i.
            tasks = Enumerable.Range(0, 12).Select(i => new Task(() =>
            {
                // When its loop ends, a task disposes its own decoder, under the channel lock a
                // running timer pass or snapshot holds, and marks the channel as software.
                this.ThreadEntry(this.cts.Token, i);
                lock (this.objLock[i])
                {
                    if (this.ffmpegs[i] != null)
                        this.ffmpegs[i].Dispose();
                }
                // Marks the channel as software after its decoder is gone, so a later timer pass
                // skips it.
                this.MRDecoder[i] = 0;
            }
            , TaskCreationOptions.LongRunning
            )).ToArray();

            Parallel.ForEach(tasks, task => task.Start());
            tasksCont = Task.WhenAll(tasks);
            // Adds the audio task, so a single Wait in StopThread covers all thirteen tasks.
            tasksCont = Task.WhenAll(tasksCont, mrAudioTask);

            this.timerUpdate.Start();
            return true;
        }

        /// <summary>
        /// The timer is stopped first so it starts no pass on decoders that the ending tasks
        /// dispose; a pass still running holds the channel lock they dispose under. The call
        /// blocks until every task has finished.
        /// </summary>
        public bool StopThread()
        {
            this.timerUpdate.Stop();

            if (cts != null)
            {
                this.cts.Cancel();
                // The tasks keep the token they were given, which stays cancelled; a later
                // StartThread creates a new source.
                this.cts = null;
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
            // Read by the channel tasks without a lock. While set, they sleep in 1 ms steps and
            // leave queued frames in place.
            this.pauseFlag = enable;
        }

        public void Step(int flag)
        {
            // 進入單格播放，步進數歸1
            if (flag != 0)
                stepCount = Enumerable.Repeat<int>(1, 12).ToArray();

            this.stepFlag = flag;
        }

        /// <summary>
        /// The frame is peeked and only removed once it is consumed or has no video. A frame that
        /// has to wait (pause, step gate, sync) stays at the head of the queue.
        /// </summary>
        private void ThreadEntry(CancellationToken token, int channel)
        {
            while (!token.IsCancellationRequested)
            {
                // blockQueues調用stop時是null
                if (blockQueues == null || pauseFlag)
                {
                    Utility.MRSleep(1);
                    continue;
                }

                // Peek leaves the frame queued, so a frame that has to wait is retried on the next
                // pass.
                FrameData data = blockQueues[channel].Peek();
                if (data == null)
                {
                    Utility.MRSleep(1);
                    continue;
                }

                // 通道關閉
                if (data.vsize == 0 || data.state < 0)
                {
                    if (data.state < 0)
                        this.statChannel[channel] = -1;

                    // Removed, so the frames queued behind it still play.
                    blockQueues[channel].Get(1);
                    Utility.MRSleep(1);
                    continue;
                }
                // Recorded before any gate, so QueryCanStep and snapshot naming see the frame even
                // while it waits.
                SaveChannel(data, channel);

                // Frames that arrive before a decoder could be opened, such as non-key frames, are
                // dropped, so each channel starts at its first decodable key frame.
                if (!InitializeDecoder(data, channel))
                {
                    blockQueues[channel].Get(1);
                    Utility.MRSleep(1);
                    continue;
                }

                if (!QueryCanStep(channel))
                {
                    Utility.MRSleep(1);
                    continue;
                }

                if (stepFlag != 0)
                {
                    // With its one step used, a channel waits here until the next Step call
                    // refills stepCount.
                    if (stepCount[channel] == 0)
                    {
                        Utility.MRSleep(1);
                        continue;
                    }
                    stepCount[channel] = Math.Max(0, stepCount[channel] - 1);

                    blockQueues[channel].Get(1);
                    ShowShareMemory(data, channel);
                }
                else
                {
                    // Example: FPS 30 at playRate 2 gives 1000/30/2 ≈ 16.7 ms per frame. From
                    // playRate 4 up the FPS is ignored: rate 4 gives 250 ms and rate 8 gives 125
                    // ms.
                    double delay = (1000.0 / this.FPS[channel]) / this.playRate;
                    if (this.playRate >= 4)
                        delay = (1000) / playRate;

                    // Dequeue and decode time is measured and subtracted from the delay. For
                    // example, with a 33.3 ms delay and 10 ms of decoding, the task sleeps 23 ms;
                    // if decoding takes longer than the delay, it sleeps 0.
                    Stopwatch stopWatch = new Stopwatch();
                    stopWatch.Start();

                    blockQueues[channel].Get(1);
                    ShowShareMemory(data, channel);
                    stopWatch.Stop();
                    Thread.Sleep(Math.Max(0, (int)(delay - stopWatch.ElapsedMilliseconds)));
                }
            }
        }

        /// <summary>
        /// 音訊播放執行緒
        /// </summary>
        private void ThreadEntryAudio(CancellationToken token)
        {
            // The first player takes the frame's audio bytes as they are; the second, set up with
            // different parameters, takes the decoded, noise-reduced PCM.
            MRAudio mrAudio = new MRAudio();
            mrAudio.MRAudio_Init(6, 1, 8000, 8);

            MRAudio mrAudio1 = new MRAudio();
            mrAudio1.MRAudio_Init(1, 1, 8000, 16);

            MRFFmpeg mrFFmpeg = new MRFFmpeg();
            // This decoder is used only for MRFFmpeg_DecodeAudio.
            mrFFmpeg.MRFFmpeg_OpenDecoder(MRFFmpeg.PIXEL_FMT_COLOR.PIXEL_R8G8B8);

            while (!token.IsCancellationRequested)
            {
                FrameData data = mrAudioQueue.Get(500);
                // An empty result just loops, so cancellation is noticed between frames.
                if (data == null)
                    continue;

                // The setting is read for each frame, so switching it takes effect during
                // playback.
                if (Global.mrp2cfg.System.VideoNoise == false)
                {
                    mrAudio.MRAudio_FillData(data.audio, data.asize);
                }
                else
                {
                    IntPtr rawBuf = IntPtr.Zero;
                    int rawSize = mrFFmpeg.MRFFmpeg_DecodeAudio(data.audio, data.asize, ref rawBuf, true);

                    if (rawSize > 0)
                    {
                        // RemoveNoiseForPCM returns a managed array, so the native buffer can be
                        // freed before the data is played.
                        byte[] pcmBuf = MRAudio.RemoveNoiseForPCM(rawBuf, rawSize, 1);
                        MRFFmpeg.MRFFmpeg_FreeAudioBuffer(ref rawBuf);

                        mrAudio1.MRAudio_FillData(pcmBuf, pcmBuf.Length);
                    }
                }
            }

            // Reached only after cancellation ends the loop.
            mrFFmpeg.Dispose();
            mrAudio1.Dispose();
            mrAudio.Dispose();
        }

        /// <summary>
        /// Only sizes and the header time are cleared; widths, heights and text keep their old
        /// values until a new frame overwrites them.
        /// </summary>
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
            MRFFmpeg.FrameStruct output = new MRFFmpeg.FrameStruct();

            var tmpRtn = -1;
            // The hardware decoder draws straight into the channel's window, so a return of 0 is
            // the only sign of success; output stays empty.
            if (MRDecoder[channel] == 1)
            {
                lock (this.objLock[channel])
                {
                    tmpRtn = this.ffmpegs[channel].MRFFmpeg_DecodeFrameAndShowHW(data.video, data.vsize);
                }
                // 視訊播放過程硬解碼器出問題，需重開
                if (data.isKey && tmpRtn == HDDManager.D3DERR_INVALIDCALL)
                    ReCreateHWDecoder(data, channel);
            }
            else
            {
                // The software decoder writes the picture straight into the channel's mapped
                // shared-memory video area, which is released once decoding ends.
                var vmap = Global.smm.RealTimeData[channel].videoIntPtr;
                output.data = vmap.pointer;
                lock (this.objLock[channel])
                {
                    this.ffmpegs[channel].MRFFmpeg_DecodeFrame(data.video, data.vsize, ref output, false);
                }
                vmap.Release();
            }

            // For a hardware frame, width, height and videoSize are published as 0, because output
            // is never filled. decodeStatus marks the channel and decoder kind: for channel 3,
            // hardware gives 103 and software gives 3.
            if (output.length > 0 || tmpRtn == 0)
            {
                Global.smm.RealTimeData[channel].width = output.width;
                Global.smm.RealTimeData[channel].height = output.height;
                Global.smm.RealTimeData[channel].videoSize = (uint)output.length;
                if (MRDecoder[channel] == 1)
                    Global.smm.RealTimeHeader.decodeStatus = channel + 100;
                else
                    Global.smm.RealTimeHeader.decodeStatus = channel;
            }

            // 本機播放，時間顯示的是Focus Channel
            // 伺服器播放，時間顯示的是聲音通道
            if (channel == GetTextChannel())
            {
                Global.smm.RealTimeHeader.timestamp = data.timestamp;
                Global.smm.RealTimeHeader.timestamp_ms = data.millisecond;
            }

            // Decode Audio
            if (data.asize > 0)
            {
                Global.smm.RealTimeData[channel].audioSize = (uint)data.asize;
                Global.smm.RealTimeData[channel].audioByteAray = data.audio;
                if (TestPutAudio(channel))
                    this.mrAudioQueue.Put(data);
            }

            // Text data
            if (data.text != null)
            {
                // The JSON holds only the keys that ConvertMRText recognises.
                var dict = ConvertMRText(data.text);

                Global.smm.RealTimeData[channel].text = JSON.ObjectToJsonString(dict);

                SaveTextInformation(dict, channel);
            }
        }

        /// <summary>
        /// 嘗試重建硬解碼器
        /// </summary>
        private void ReCreateHWDecoder(FrameData data, int channel)
        {
            // The new decoder is opened before the old one is touched, so on any failure the
            // channel keeps its current decoder.
            var codec = MRFFmpeg.MRFFmpeg_GetVideoCodec(data.video);
            if (codec != MRFFmpeg.AV_CODEC_FMT.CODEC_NONE)
            {
                int width = 0;
                int height = 0;
                var tmpRtn = MRFFmpeg.MRFFmpeg_GetVideoWidthHeight(data.video, data.vsize, ref width, ref height, codec);
                if (tmpRtn == 0)
                {
                    var tmpMRFFmpeg = new MRFFmpeg();
                    tmpRtn = tmpMRFFmpeg.MRFFmpeg_OpenDecoderAndShowHW(width, height, screensList[channel], codec);
                    if (tmpRtn == 0)
                    {
                        // Swapped under the channel lock the timer and Snapshot decode under.
                        lock (this.objLock[channel])
                        {
                            this.ffmpegs[channel].Dispose();
                            this.ffmpegs[channel] = tmpMRFFmpeg;
                        }
                        this.MRDecoder[channel] = 1;
                        return;
                    }
                    tmpMRFFmpeg.Dispose();
                }
            }
        }

        /// <summary>
        /// 嘗試開啟解碼器
        /// </summary>
        private bool InitializeDecoder(FrameData data, int channel)
        {
            // Once a channel has a decoder it is kept; this method does not reopen it later.
            if (this.ffmpegs[channel] != null)
                return true;

            // 不是關鍵影格直接拋棄
            if (data.isKey == false)
                return false;

            var codec = MRFFmpeg.MRFFmpeg_GetVideoCodec(data.video);
            if (codec == MRFFmpeg.AV_CODEC_FMT.CODEC_NONE)
                return false;

            // Hardware decoding needs the picture size from the key frame's bitstream and the
            // target window screensList[channel].
            if (HW[channel])
            {
                int width = 0;
                int height = 0;
                var tmpRtn = MRFFmpeg.MRFFmpeg_GetVideoWidthHeight(data.video, data.vsize, ref width, ref height, codec);
                if (tmpRtn != 0)
                    return false;

                var tmpMRFFmpeg = new MRFFmpeg();
                tmpRtn = tmpMRFFmpeg.MRFFmpeg_OpenDecoderAndShowHW(width, height, screensList[channel], codec);
                if (tmpRtn != 0)
                {
                    tmpMRFFmpeg.Dispose();
                    return false;
                }
                this.ffmpegs[channel] = tmpMRFFmpeg;
                this.MRDecoder[channel] = 1;

                return true;
            }
            else
            {
                var tmpMRFFmpeg = new MRFFmpeg();
                // SnapshotSoftware later reads this RGB24 output through MRFFmpeg_GetOutputColor.
                var tmpRtn = tmpMRFFmpeg.MRFFmpeg_OpenDecoder(MRFFmpeg.PIXEL_FMT_COLOR.PIXEL_RGB24, codec);
                if (tmpRtn != 0)
                {
                    tmpMRFFmpeg.Dispose();
                    return false;
                }
                this.ffmpegs[channel] = tmpMRFFmpeg;
                this.MRDecoder[channel] = 0;

                return true;
            }
        }

        private void SwitchToHWDecoder(MRFFmpeg.FrameStruct output, int channel)
        {
            if (!HW[channel])
                return;

            if (MRDecoder[channel] == 1 || MRDecoder[channel] < -2)
                return;

            MRDecoder[channel] = Math.Min(0, MRDecoder[channel]);
            MRDecoder[channel]--;

            // 嘗試開啟硬解碼器
            var tmpMRFFmpeg = new MRFFmpeg();
            var tmpRtn = tmpMRFFmpeg.MRFFmpeg_OpenDecoderAndShowHW(output.width, output.height, screensList[channel]);
            if (tmpRtn == 0)
            {
                this.ffmpegs[channel].Dispose();
                this.ffmpegs[channel] = tmpMRFFmpeg;
                this.MRDecoder[channel] = 1;
                return;
            }
            tmpMRFFmpeg.Dispose();
        }
        private void SwitchToSWDecoder(MRFFmpeg.FrameStruct output, int channel)
        {
            if (HW[channel])
                return;

            if (MRDecoder[channel] == 0 || MRDecoder[channel] < -2)
                return;

            MRDecoder[channel] = Math.Min(0, MRDecoder[channel]);
            MRDecoder[channel]--;

            // 嘗試開啟軟體解碼器
            var tmpMRFFmpeg = new MRFFmpeg();
            var tmpRtn = tmpMRFFmpeg.MRFFmpeg_OpenDecoder(this.ffmpegs[channel].MRFFmpeg_GetOutputColor());
            if (tmpRtn == 0)
            {
                this.ffmpegs[channel].MRFFmpeg_CloseDecoder();
                this.ffmpegs[channel] = tmpMRFFmpeg;
                this.MRDecoder[channel] = 0;
                return;
            }
            tmpMRFFmpeg.Dispose();
        }

        private void SaveChannel(FrameData data, int channel)
        {
            // Created on the first frame of any channel; until then Snapshot returns false.
            if (stepChannel == null)
                stepChannel = Enumerable.Repeat<int>(0, 12).Select(_ => new SyncInfo()).ToArray();

            stepChannel[channel].Init(data);
        }

        /// <summary>
        /// 依照影格計算查看是否可以步進
        /// </summary>
        private bool QueryCanStep(int channel)
        {
            // Only key frames are held back; the frames between them play freely. Each key frame
            // is compared with every channel's last timestamp, its own included (difference 0),
            // and zero timestamps are skipped as not yet known. Example: moving forward in step
            // mode, a channel at 105 waits while another is at 103 (difference 2 > 1). In timed
            // play it waits while any channel is behind at all.
            if (!stepChannel[channel].isKey)
                return true;

            foreach (var syncData in stepChannel)
            {
                if (syncData.timestamp == 0)
                    continue;

                var diff = stepChannel[channel].timestamp - syncData.timestamp;
                if (stepFlag > 0 && diff > 1)
                    return false;
                if (stepFlag < 0 && diff < -1)
                    return false;
                if (stepFlag == 0 && diff > 0)
                    return false;
            }
            // 通過所有測試
            return true;
        }

        /// <summary>
        /// Audio is played only at 1x speed, outside step mode, for the focus channel, and while
        /// bit 0 of the header's audioStatus is clear.
        /// </summary>
        private bool TestPutAudio(int channel)
        {
            if (playRate != 1)
                return false;

            if (stepFlag != 0)
                return false;

            if (channel != Global.smm.RealTimeHeader.focusChannel)
                return false;

            if ((Global.smm.RealTimeHeader.audioStatus & 0x01) != 0)
                return false;

            return true;
        }

        private Dictionary<string, string> CreateKeysMap()
        {
            if (this.keysMap == null)
            {
                // Keys are matched case-insensitively, so "carid" and "CarId" both map to car_id.
                // The map is built once and cached in keysMap.
                var tmpKeysMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                tmpKeysMap.Add("CARID", "car_id"); // 車號
                tmpKeysMap.Add("UTC", "utc_sec"); // UTC
                tmpKeysMap.Add("LON", "lon"); // 經度
                tmpKeysMap.Add("LAT", "lat"); // 緯度
                tmpKeysMap.Add("ALT", "alt"); // 海拔
                tmpKeysMap.Add("SPEED", "speed"); // 速度
                tmpKeysMap.Add("TACH", "tach"); // 轉速
                tmpKeysMap.Add("HEAD", "head"); // 方位
                tmpKeysMap.Add("GX", "g_sensor_x"); // G-SENSOR X
                tmpKeysMap.Add("GY", "g_sensor_y"); // G-SENSOR Y
                tmpKeysMap.Add("GZ", "g_sensor_z"); // G-SENSOR Z
                tmpKeysMap.Add("GT", "g_sensor_t"); // G-SENSOR T
                tmpKeysMap.Add("ALARMIN", "alarm_in"); // 警報輸入
                this.keysMap = tmpKeysMap;
                return this.keysMap;
            }
            return this.keysMap;
        }

        /// <summary>
        /// Example: "CARID=AB12|SPEED=60|X=1" gives {car_id: AB12, speed: 60}. Unknown keys and
        /// pieces without exactly one '=' are dropped, and a key given twice keeps its later value.
        /// </summary>
        private Dictionary<string, string> ConvertMRText(string vText)
        {
            var tmpKeysMap = CreateKeysMap();

            var newDict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var values = vText.Split(new char[] { '|' });
            foreach (var val in values)
            {
                var pair = val.Split(new char[] { '=' });
                if (pair.Length == 2 && tmpKeysMap.ContainsKey(pair[0]))
                    newDict[tmpKeysMap[pair[0]]] = pair[1];
            }

            return newDict;
        }

        private void SaveTextInformation(Dictionary<string, string> dict, int channel)
        {
            if (dict.ContainsKey("car_id"))
            {
                var carID = dict["car_id"];
                // Example: "AB12" is saved, while "", " 0 " and "0" are ignored; a channel keeps
                // its last accepted ID.
                if (string.IsNullOrEmpty(carID) == false && !carID.Trim().SequenceEqual("0"))
                    snapshotCarID[channel] = carID;
            }
        }

        private int GetTextChannel()
        {
            // If the header's channel has status 1, it is used. Otherwise the first channel with
            // status 1 is chosen and written back to the header. If there is none, the focus
            // channel is used. Example: statChannel {0,0,1,…} with textChannel 0 returns 2 and
            // stores 2.
            var textChannel = Global.smm.RealTimeHeader.textChannel;

            if (statChannel[textChannel] == 1)
                return textChannel;

            var index = Array.IndexOf(statChannel, 1);
            // IndexOf returns the lower bound minus one (here -1) when no channel has status 1.
            if (index >= statChannel.GetLowerBound(0))
            {
                Global.smm.RealTimeHeader.textChannel = index;
                return index;
            }

            return Global.smm.RealTimeHeader.focusChannel;
        }

        public bool Snapshot(int channel)
        {
            bool tmpRtn = false;

            // Before the first peeked frame there is no picture and no time to name it by.
            if (this.stepChannel == null)
                return false;

            // A hardware decoder writes the JPEG itself, while a software channel is converted
            // from shared memory by SnapshotSoftware.
            if (MRDecoder[channel] == 1)
            {
                var path = GetSnapshotPath(channel);
                lock (this.objLock[channel])
                {
                    tmpRtn = this.ffmpegs[channel].MRFFmpeg_DecodeFrameAndShowSnapshotHW(path) == 0;
                }
            }
            else
            {
                var path = GetSnapshotPath(channel);
                return SnapshotSoftware(channel, path);
            }

            return tmpRtn;
        }

        /// <summary>
        /// Builds &lt;export&gt;\Snapshot[\carID]\CH&lt;n&gt;_yyyyMMddHHmmss_fff.jpg from the
        /// frame's epoch milliseconds in local time. Channel 0 becomes CH1. The result is also
        /// stored in SnapshotPath.
        /// </summary>
        private string GetSnapshotPath(int channel)
        {
            string exportPath = Global.mrp2cfg.System.ExportPath;

            // With no export path set, the user's Documents folder is used; otherwise forward
            // slashes become backslashes.
            if (string.IsNullOrWhiteSpace(exportPath))
                exportPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            else
                exportPath = exportPath.Replace("/", "\\");

            DateTime utcStartTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            var date = utcStartTime.Add(TimeSpan.FromMilliseconds(this.stepChannel[channel].TotalMilliseconds));

            var snapshotDir = Path.Combine(exportPath, "Snapshot");
            if (!string.IsNullOrEmpty(snapshotCarID[channel]) && !string.IsNullOrWhiteSpace(snapshotCarID[channel])
                && IsSingleFolderName(snapshotCarID[channel]))
                snapshotDir = Path.Combine(snapshotDir, snapshotCarID[channel]);

            var path = snapshotDir;

            try
            {
                // A failure here is ignored, so the snapshot write that follows fails instead.
                Directory.CreateDirectory(path);
            }
            catch (Exception)
            {
                // 環境有問題先忽略
            }

            var fname = string.Format("CH{0}", (channel + 1))
                        + date.ToLocalTime().ToString("_yyyyMMddHHmmss_fff") + ".jpg";

            this.SnapshotPath = Path.Combine(path, fname);

            return this.SnapshotPath;
        }

        private static bool IsSingleFolderName(string name)
        {
            // Invalid file-name characters include the path separators, so an ID such as "A/B"
            // cannot add folder levels. After trimming spaces and trailing dots, ".." or "  "
            // leave nothing and are rejected.
            if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                return false;

            var trimmed = name.Trim().TrimEnd('.');
            return trimmed.Length > 0;
        }

        private bool SnapshotSoftware(int channel, string path)
        {
            // If no software frame has been published since the last InitShareMemory, there is
            // nothing to save.
            if (Global.smm.RealTimeData[channel].videoSize == 0)
                return false;

            var vmap = Global.smm.RealTimeData[channel].videoIntPtr;

            var width = Global.smm.RealTimeData[channel].width;
            var height = Global.smm.RealTimeData[channel].height;

            int dstSize = 0;
            try
            {
                /* 
                 * 一開始通道打開就會建立DrawSDL導致畫面有影格的殘影，
                 * 開一個無穿透格式的Buffer讀取影格後，再轉Snapshot SDL的Buffer。
                 */

                IntPtr bufSDL = IntPtr.Zero;
                dstSize = MRFFmpeg.MRFFmpeg_ColorConvertAndScaleSize(vmap.pointer, width, height, this.ffmpegs[channel].MRFFmpeg_GetOutputColor()
                                      , ref bufSDL, width, height, MRFFmpeg.PIXEL_FMT_COLOR.PIXEL_R8G8B8);
                if (dstSize > 0)
                {
                    // The frame is converted to BGR24 into a new buffer, the byte order of the
                    // Format24bppRgb bitmap SnapshotRGBToJPG fills. The buffer is only freed when
                    // the conversion produced data.
                    snapshotSDL.SnapshotRGBToJPG(Path.GetDirectoryName(path) + Path.DirectorySeparatorChar, Path.GetFileName(path), bufSDL, width, height, dstSize);
                    MRFFmpeg.MRFFmpeg_FreeBuffer(ref bufSDL);
                }
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                // Released whether the conversion succeeds, returns nothing or throws.
                vmap.Release();
            }

            return dstSize > 0;
        }

        /// <summary>
        /// Each decoder is flushed under its channel lock, and then audio still waiting to play is
        /// discarded.
        /// </summary>
        public void FlushBuffers()
        {
            for (int i = 0; i < this.ffmpegs.Length; i++)
            {
                lock (this.objLock[i])
                {
                    if (this.ffmpegs[i] != null)
                        this.ffmpegs[i].MRFFmpeg_FlushBuffers();
                }
            }
            if (this.mrAudioQueue != null)
                this.mrAudioQueue.Clear();
        }
    }
}
