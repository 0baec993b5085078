/*
 * Plays recordings through an MRFS instance, channel by channel, and keeps each channel's open
 * state in channelState. After Init and Open, StartPlay starts each channel at SI.startTime and
 * drops any channel whose start position falls outside the SI time window. StartThread then runs a
 * loop that reads frames from every channel into that channel's five-frame queue, which consumers
 * drain. StopThread cancels the loop and waits for it, and Close and Destroy release the channels
 * and the library.
 */
using Plugin.SDK.HS_FileSystem;
using Plugin.SDK.HS_Queue;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
namespace MRPlayer
{
    internal class HDDSource
    {
        /// <summary>
        /// One flag per channel, true while the channel is open and playing; GetNextFrame refuses
        /// any channel whose flag is false.
        /// </summary>
        private bool[] channelState;
        private int _maxChannel;
        public int MaxChannel
        {
            get
            {
                return _maxChannel;
            }
            // Replaces channelState and every queue, so the open flags and queued frames are lost;
            // set it before Open and StartThread.
            set
            {
                _maxChannel = value;
                channelState = new bool[value];
                blockQueues = Enumerable.Repeat<int>(0, MaxChannel).Select(_ => new BlockingQueue<FrameData>(5)).ToArray();
            }
        }
        private Task task;
        private CancellationTokenSource cts;
        public BlockingQueue<FrameData>[] blockQueues;
        public MRFS mrfs = new MRFS();
        public SourceInfo SI;
        public HDDSource()
        {
            SI = new SourceInfo();
            MaxChannel = 12;
        }
        public int Init()
        {
            return mrfs.MRFS_Initial();
        }
        public int Destroy()
        {
            return mrfs.MRFS_Destroy();
        }
        public int Open()
        {
            // Tries every channel, and fails with -1 only when no channel opened, so a partial
            // open still counts as success.
            for (int i = 0; i < MaxChannel; i++)
            {
                int iret = mrfs.MRFS_Open(i);
                channelState[i] = (iret >= 0);
            }
            if (channelState.All(s => !s)) return -1;
            return 0;
        }
        public int Close(params int[] channels)
        {
            // Null or no arguments closes every channel from 0 to MaxChannel-1.
            if (channels == null || channels.Length == 0)
                channels = Enumerable.Range(0, MaxChannel).ToArray();
            foreach (int ch in channels)
            {
                mrfs.MRFS_Close(ch);
                channelState[ch] = false;
            }
            return 0;
        }
        /// <summary>
        /// Returns a bit mask of the channels left playing, where bit i set means channel i
        /// started; if only channels 0 and 2 pass, the result is 5.
        /// </summary>
        public int StartPlay(bool checkFirstFrame = false)
        {
            var channelBits = 0;
            for (int i = 0; i < MaxChannel; i++)
            {
                var iret = mrfs.MRFS_StartPlay(i, SI.startTime, SI.mode);
                if (iret == -1)
                {
                    mrfs.MRFS_Close(i);
                    channelState[i] = false;
                    continue;
                }
                uint e = SI.endTime;
                // With no end time the window is one hour. startTime 1000 gives e = 4600, and a
                // start position from 997 to 4603 is accepted, a three second margin on each side.
                if (e == 0)
                    e = SI.startTime + 3600;
                if (iret < SI.startTime - 3 || iret > e + 3)
                {
                    mrfs.MRFS_Close(i);
                    channelState[i] = false;
                    continue;
                }
                // Probes one frame to check that its UTC time also lies in the window, then
                // closes, reopens and restarts the channel at SI.startTime so that play starts
                // afresh after the probe.
                if (checkFirstFrame)
                {
                    var r = mrfs.MRFS_GetNextFrame(i);
                    var t = mrfs.MRFS_GetFrameUTC(i);
                    if (r < 0 || t < SI.startTime - 3 || t > e + 3)
                    {
                        mrfs.MRFS_Close(i);
                        channelState[i] = false;
                        continue;
                    }
                    mrfs.MRFS_Close(i);
                    mrfs.MRFS_Open(i);
                    mrfs.MRFS_StartPlay(i, SI.startTime, SI.mode);
                }
                channelBits |= (1 << i);
            }
            return channelBits;
        }
        public string GetAllTextData()
        {
            // Length in seconds: start 1000 and end 1600 give 600; a missing or earlier end falls
            // back to 3600.
            int length = SI.endTime > SI.startTime ? (int)(SI.endTime - SI.startTime) : 3600;
            return mrfs.MRFS_GetAllTextData2(SI.startTime, length, true);
        }
        public int SetDirection(int mode)
        {
            // Every open channel is changed, also after one rejects the mode; a closed one is
            // not asked, it starts in SI.mode. SI.mode changes only when all of them took it.
            if (Enumerable.Range(0, MaxChannel).Where(i => channelState[i]).Select(i => mrfs.MRFS_ChangePlayMode(i, mode)).Count(a => a == -1) > 0)
            {
                return -1;
            }
            SI.mode = mode;
            return 0;
        }
        /// <summary>
        /// Returns -1 for a channel that is not playing, the library's negative result when no
        /// frame is read, else 0; data is always assigned. Each frame gets fresh 512 KiB video and
        /// 8 KiB audio buffers, and a size of -1 leaves that stream's fields at their defaults.
        /// </summary>
        public int GetNextFrame(int channel, out FrameData data)
        {
            data = new FrameData();
            if (!channelState[channel]) return -1;
            int ret = mrfs.MRFS_GetNextFrame(channel);
            if (ret < 0) return ret;
            const int VSIZE = 1024 * 512;
            const int ASIZE = 1024 * 8;
            byte[] video = new byte[VSIZE];
            byte[] audio = new byte[ASIZE];
            var vsize = mrfs.MRFS_GetVideoData(channel, video, video.Length);
            if (vsize != -1)
            {
                data.video = video;
                data.vsize = vsize;
            }
            var asize = mrfs.MRFS_GetAudioData(channel, audio, audio.Length);
            if (asize != -1)
            {
                data.audio = audio;
                data.asize = asize;
            }
            data.isKey = mrfs.MRFS_IsIFrame(channel);
            data.timestamp = mrfs.MRFS_GetFrameUTC(channel);
            data.millisecond = mrfs.MRFS_GetFrameUTCms(channel);
            // The text is looked up by the frame's UTC second and millisecond, not by channel.
            data.text = mrfs.MRFS_GetTextData2(data.timestamp, (int)data.millisecond);
            data.fps = mrfs.MRFS_GetFPS(channel);
            return 0;
        }
        public void FlushQueues()
        {
            Array.ForEach(blockQueues, q => q.Clear());
        }
        public int[] ChannelState()
        {
            return channelState.Select(s => s ? 1 : 0).ToArray();
        }
        /// <summary>
        /// A channel is read only while its queue has room, so a queue never grows past five
        /// frames. A failed read still queues a frame with state -1, so a finished channel keeps
        /// adding such markers until its queue is full.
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
            // The local copy lets the continuation dispose this run's token source even after
            // StopThread clears cts or a new run replaces it.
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
                // task is the continuation, so this returns only after the loop has seen the
                // cancel and its token source is disposed.
                task.Wait();
                task = null;
            }
            return true;
        }
    }
}
