/*
 * Plays one SDFS file that holds several channels: Open, Close and StartPlay act on the whole file
 * named by SI.file, while frames are read per channel. StartThread runs a loop that fills one
 * five-frame queue per channel, and StopThread cancels that loop and waits for it. ReadPlayTime
 * opens a file only to find its time range.
 */
using Plugin.SDK.HS_FileSystem;
using Plugin.SDK.HS_Queue;
using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace MRPlayer
{
    internal class SDFSource
    {
        private int _maxChannel;
        public int MaxChannel
        {
            get
            {
                return _maxChannel;
            }
            set
            {
                _maxChannel = value;
                // Rebuilds every queue and drops queued frames; no per-channel open state is kept.
                blockQueues = Enumerable.Repeat<int>(0, value).Select(_ => new BlockingQueue<FrameData>(5)).ToArray();
            }
        }
        private Task task;
        private CancellationTokenSource cts;
        public BlockingQueue<FrameData>[] blockQueues;
        public SDFS sdfs = new SDFS();
        public SourceInfo SI;
        public SDFSource()
        {
            SI = new SourceInfo();
            MaxChannel = 12;
        }
        public int Init()
        {
            return sdfs.SDFS_Initial();
        }
        public int Destroy()
        {
            return sdfs.SDFS_Destroy();
        }
        public int Open()
        {
            return sdfs.SDFS_OpenPlay(SI.file);
        }
        public int Close()
        {
            return sdfs.SDFS_ClosePlay();
        }
        public int StartPlay()
        {
            return sdfs.SDFS_StartPlay(SI.startTime, (SDFS.PLAY_MODE)SI.mode);
        }
        /// <summary>
        /// SI.mode takes the new mode only when the library did not return -1, and the library's
        /// result is returned either way.
        /// </summary>
        public int SetDirection(SDFS.PLAY_MODE mode)
        {
            var iret = sdfs.SDFS_ChangePlayMode(mode);
            if (iret != -1)
            {
                SI.mode = (int)mode;
            }
            return iret;
        }
        /// <summary>
        /// Returns the library's negative result when no frame is read, else 0; data is always
        /// assigned. Each frame gets a fresh 1472 KiB video buffer and an 8 KiB audio buffer, and a
        /// size of -1 leaves that stream's fields at their defaults.
        /// </summary>
        public int GetNextFrame(int channel, out FrameData data)
        {
            data = new FrameData();
            int ret = sdfs.SDFS_GetNextFrame(channel);
            if (ret < 0) return ret;
            const int VSIZE = 1472 * 1024;
            const int ASIZE = 1024 * 8;
            byte[] video = new byte[VSIZE];
            byte[] audio = new byte[ASIZE];
            var vsize = sdfs.SDFS_GetVideoData(channel, video, video.Length);
            if (vsize != -1)
            {
                data.video = video;
                data.vsize = vsize;
            }
            var asize = sdfs.SDFS_GetAudioData(channel, audio, audio.Length);
            if (asize != -1)
            {
                data.audio = audio;
                data.asize = asize;
            }
            data.isKey = sdfs.SDFS_IsIFrame(channel);
            data.timestamp = sdfs.SDFS_GetFrameUTC(channel);
            data.millisecond = sdfs.SDFS_GetFrameUTCus(channel) / 1000;  // us to ms
            data.fps = sdfs.SDFS_GetFPS(channel);

            // Text comes from the channel itself, up to 2048 bytes decoded as UTF-8; when no bytes
            // come back the text field keeps its default.
            byte[] textBuf = new byte[2048];
            var textSize = sdfs.SDFS_GetTextData(channel, textBuf, textBuf.Length);
            if (textSize > 0)
            {
                data.text = Encoding.UTF8.GetString(textBuf, 0, textSize);
            }
            return 0;
        }
        public void FlushQueues()
        {
            Array.ForEach(blockQueues, q => q.Clear());
        }
        /// <summary>
        /// Opens si.file on a temporary instance and reads the first frame of each channel.
        /// si.startTime becomes the earliest nonzero frame time, or 0 if there is none, and
        /// si.endTime adds the file's total seconds. Times 0, 1005 and 1002 with 600 total seconds
        /// give 1002 and 1602.
        /// </summary>
        public static void ReadPlayTime(SourceInfo si)
        {
            var sdf = new SDFSource();
            sdf.SI = si;
            sdf.Init();
            sdf.Open();
            sdf.StartPlay();

            var timeList = new System.Collections.Generic.List<uint>();
            for (int i = 0; i < sdf.MaxChannel; i++)
            {
                sdf.sdfs.SDFS_GetNextFrame(i);
                var timestamp = sdf.sdfs.SDFS_GetFrameUTC(i);
                if (timestamp > 0)
                    timeList.Add(timestamp);
            }
            si.startTime = timeList.Any() ? timeList.Min() : 0;
            si.endTime = si.startTime + (uint)sdf.sdfs.SDFS_GetTotalSec();

            sdf.Close();
            sdf.Destroy();
        }
        public int[] ChannelState()
        {
            // Reports every channel as 1, since open state is not tracked per channel.
            return Enumerable.Repeat(1, MaxChannel).ToArray();
        }
        /// <summary>
        /// A channel is read only while its queue has room, and a failed read still queues a frame
        /// with state -1.
        /// </summary>
        private void ThreadEntry(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                for (int i = 0; i < MaxChannel; i++)
                {
                    if (!blockQueues[i].isFull())
                    {
                        FrameData frame;
                        if (GetNextFrame(i, out frame) < 0)
                        {
                            frame.state = -1;
                        }
                        blockQueues[i].Put(frame);
                    }
                }
                Thread.Sleep(1);
            }
        }
        public bool StartThread()
        {
            if (task != null && !task.IsCompleted)
                return false;
            cts = new CancellationTokenSource();
            // Captured so the continuation disposes this run's token source even after cts is
            // cleared or replaced.
            var source = cts;
            task = Task.Factory.StartNew(_ => ThreadEntry(source.Token), null, TaskCreationOptions.LongRunning)
                .ContinueWith(_ => source.Dispose());
            return true;
        }
        public bool StopThread()
        {
            if (cts != null)
            {
                cts.Cancel();
                cts = null;
            }
            if (task != null)
            {
                // Waits for the continuation, so the loop has ended and its token source is
                // disposed.
                task.Wait();
                task = null;
            }
            return true;
        }
    }
}
