/*
 * Reads up to MaxChannel AVI recordings, one MRAVI reader per channel, and turns each block into a
 * FrameData holding the key flag, audio and video payloads, fps, and timestamps parsed from the
 * text track. Each file is assigned to a channel by a "CHn" tag in its path, and channelState
 * records which channels opened. Callers must run Init, set SI.file, then Open and StartPlay.
 * After that they either pull frames with GetNextFrame and GotoNextBlock, or let StartThread fill
 * the bounded per-channel blockQueues until StopThread. Close and Destroy then release the
 * readers. MaxChannel should be set before Init so that avis, channelState and blockQueues have
 * the same length.
 */
using Plugin.SDK.HS_FileSystem;
using Plugin.SDK.HS_Queue;
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace MRPlayer
{
    class AVISource
    {
        /// <summary>
        /// Matches "UTC=digits" or "msUTC=digits" in any letter case; GetNextFrame uses it to read
        /// timestamps out of the text block.
        /// </summary>
        private Regex regexTs;

        /// <summary>
        /// All three are indexed by zero-based channel, and channelState[i] is true only after Open
        /// read a file into avis[i] successfully.
        /// </summary>
        private MRAVI[] avis;
        private bool[] channelState;
        private int _maxChannel;
        public SourceInfo SI;

        private Task task;
        private CancellationTokenSource cts;
        /// <summary>
        /// Only ThreadEntry fills these queues; each holds at most five frames.
        /// </summary>
        public BlockingQueue<FrameData>[] blockQueues;

        public int MaxChannel
        {
            get
            {
                return _maxChannel;
            }
            set
            {
                _maxChannel = value;

                // Setting the value discards any queued frames and open flags, but avis is not
                // resized here; only Init builds it.
                channelState = new bool[value];
                blockQueues = Enumerable.Repeat(0, value)
                    .Select(_ => new BlockingQueue<FrameData>(5))
                    .ToArray();
            }
        }

        public AVISource()
        {
            regexTs = new Regex(@"(ms)?UTC=[0-9]+", RegexOptions.IgnoreCase | RegexOptions.Compiled);
            SI = new SourceInfo();
            MaxChannel = 8;
        }

        /// <summary>
        /// Creates a new reader for every channel. If any of them returns -1 the result is -1, but
        /// the remaining readers are still initialised.
        /// </summary>
        public int Init()
        {
            avis = Enumerable
                .Repeat(0, MaxChannel)
                .Select(_ => new MRAVI())
                .ToArray();

            int initRet = 0;
            foreach (var avi in avis)
            {
                if (avi.MRAVI_Init() == -1)
                {
                    initRet = -1;
                }
            }

            return initRet;
        }

        /// <summary>
        /// Needs Init to have run, since avis is created there. Any non-zero result from a reader
        /// turns the overall result into -1.
        /// </summary>
        public int Destroy()
        {
            int destroyRet = 0;
            foreach (var avi in avis)
            {
                if (avi.MRAVI_Destroy() != 0)
                {
                    destroyRet = -1;
                }
            }

            return destroyRet;
        }

        public int Open()
        {
            // SI.file holds paths joined by "&&", so "a_CH1.avi&&b_CH2.avi" gives two files.
            // Repeated paths are read only once.
            var files = SI.file.Split(new string[] { "&&" }, StringSplitOptions.None)
                .Distinct()
                .ToArray();

            // Channels not named in this call end up marked closed, but their readers are left as
            // they are.
            Array.Clear(channelState, 0, channelState.Length);
            foreach (string file in files)
            {
                // The last "CH" with digits in the path is the channel tag, so a folder name with
                // "ch" in it does not win.
                Match match = Regex.Match(file, @"CH[0-9]+", RegexOptions.IgnoreCase | RegexOptions.RightToLeft);
                if (match.Success)
                {
                    // "CH1" maps to index 0; a number outside 1..MaxChannel is skipped.
                    int channel = int.Parse(match.Value.Substring(2)) - 1;
                    if (channel >= 0 && channel < avis.Length)
                    {
                        // The reader is closed before reading so that it can be reused. When two
                        // files map to the same channel, the later one decides its state.
                        avis[channel].MRAVI_Close();
                        int ret = avis[channel].MRAVI_Read(file);

                        channelState[channel] = (ret == 0);
                    }
                }
            }

            // Fails only when no channel opened; a partial open still returns 0.
            if (channelState.All((bool f) => f == false))
            {
                return -1;
            }
            return 0;
        }

        /// <summary>
        /// Closes every reader and clears every flag, whatever their state; the result is always 0.
        /// </summary>
        public int Close()
        {
            for (int i = 0; i < avis.Length; i++)
            {
                avis[i].MRAVI_Close();
                channelState[i] = false;
            }

            return 0;
        }

        /// <summary>
        /// Every channel is first moved to its first block. When SI.startTime is non-zero, the
        /// result of the seek to that second replaces the first-block result. The method returns 0
        /// if at least one channel ended with 0, otherwise -1.
        /// </summary>
        public int StartPlay()
        {
            int ret = -1;
            for (int i = 0; i < avis.Length; i++)
            {
                int subret = GotoFirstBlock(i);
                if (SI.startTime != 0)
                {
                    subret = GotoXSecBlock(i, (int)SI.startTime);
                }
                if (subret == 0)
                {
                    ret = 0;
                }
            }

            return ret;
        }

        /// <summary>
        /// All four Goto methods follow the same pattern. They return -1 for a channel that is not
        /// open, move the video position, and, unless that move returned -1, align the audio and
        /// text positions to the new video block.
        /// </summary>
        public int GotoFirstBlock(int channel)
        {
            if (!channelState[channel])
            {
                return -1;
            }

            int ret = avis[channel].MRAVI_GotoFirstVideoBlock();
            if (ret != -1)
            {
                avis[channel].MRAVI_GotoAudioBlockByVideo();
                avis[channel].MRAVI_GotoTextBlockByVideo();
            }

            return ret;
        }

        /// <summary>
        /// Advances one block; GetNextFrame does not advance on its own.
        /// </summary>
        public int GotoNextBlock(int channel)
        {
            if (!channelState[channel])
            {
                return -1;
            }

            int ret = avis[channel].MRAVI_GotoNextVideoBlock();
            if (ret != -1)
            {
                avis[channel].MRAVI_GotoAudioBlockByVideo();
                avis[channel].MRAVI_GotoTextBlockByVideo();
            }
            
            return ret;
        }

        /// <summary>
        /// Moves back to the previous key video block.
        /// </summary>
        public int GotoPreKeyBlock(int channel)
        {
            if (!channelState[channel])
            {
                return -1;
            }

            int ret = avis[channel].MRAVI_GotoPreKeyVideoBlock();
            if (ret != -1)
            {
                avis[channel].MRAVI_GotoAudioBlockByVideo();
                avis[channel].MRAVI_GotoTextBlockByVideo();
            }

            return ret;
        }

        /// <summary>
        /// sec is passed to the reader unchanged; StartPlay supplies SI.startTime cast to int.
        /// </summary>
        public int GotoXSecBlock(int channel, int sec)
        {
            if (!channelState[channel])
            {
                return -1;
            }

            int ret = avis[channel].MRAVI_GotoXSecVideoBlock(sec);
            if (ret != -1)
            {
                avis[channel].MRAVI_GotoAudioBlockByVideo();
                avis[channel].MRAVI_GotoTextBlockByVideo();
            }

            return ret;
        }

        /// <summary>
        /// Stores the mode only; ThreadEntry reads it to decide whether to queue key frames only.
        /// </summary>
        public int SetDirection(int mode)
        {
            SI.mode = mode;
            return 0;
        }

        /// <summary>
        /// Reads the current block without moving. data is always a new FrameData, even when the
        /// method returns -1, which happens for a closed channel or a zero-size video block.
        /// </summary>
        public int GetNextFrame(int channel, out FrameData data)
        {
            data = new FrameData();
            if (!channelState[channel])
            {
                return -1;
            }

            if (avis[channel].MRAVI_GetCurrVideoBlockSize() == 0)
            {
                return -1;
            }

            data.isKey = avis[channel].MRAVI_isKeyFrame();
            data.vsize = avis[channel].MRAVI_GetCurrVideoBlockSize();
            data.asize = avis[channel].MRAVI_GetCurrAudioBlockSize();
            data.video = avis[channel].MRAVI_GetCurrVideoBlock();
            data.audio = avis[channel].MRAVI_GetCurrAudioBlock();
            data.fps = (uint)avis[channel].MRAVI_GetFPS();

            byte[] textData = avis[channel].MRAVI_GetCurrTextBlock();
            if (textData != null)
            {
                data.text = Encoding.UTF8.GetString(textData);

                // parse UTC=(\d+)
                foreach (Match tsMatch in regexTs.Matches(data.text))
                {
                    string[] split = tsMatch.Value.Split('=');
                    uint tsValue = uint.Parse(split.Last());

                    if (split.First().Length == 3)
                    {
                        data.timestamp = tsValue;
                    }
                    else
                    {
                        data.millisecond = tsValue;
                    }
                }
            }

            return 0;
        }

        /// <summary>
        /// Empties every queue without moving any reader.
        /// </summary>
        public void FlushQueues()
        {
            Array.ForEach(blockQueues, (BlockingQueue<FrameData> q) => q.Clear());
        }

        /// <summary>
        /// Gives the lowest open channel index. It also returns 0 when nothing is open, so use
        /// ChannelState to tell that case apart from channel 0 being open.
        /// </summary>
        public int FirstChannel
        {
            get
            {
                for (int i = 0; i < channelState.Length; i++)
                {
                    if (channelState[i])
                    {
                        return i;
                    }
                }

                return 0;
            }
        }


        /// <summary>
        /// Uses a separate instance so the caller's readers are not moved, and ignores the results
        /// of Init, Open and StartPlay. For each channel that yields a frame it takes the first
        /// frame's timestamp and that timestamp plus the recording length. Channels at 1000 with
        /// length 60 and at 1005 with length 50 give a start of 1000 and an end of 1060. A non-zero
        /// si.startTime on entry makes StartPlay seek before the first frame is read.
        /// </summary>
        public static void ReadPlayTime(SourceInfo si)
        {
            AVISource instance = new AVISource();

            instance.SI = si;
            instance.Init();
            instance.Open();
            instance.StartPlay();

            var start = new System.Collections.Generic.List<uint>();
            var end = new System.Collections.Generic.List<uint>();
            
            for (int i = 0; i < instance.MaxChannel; i++)
            {
                FrameData currFrame;
                if (instance.GetNextFrame(i, out currFrame) >= 0)
                {
                    uint length = (uint)instance.avis[i].MRAVI_GetAviLengthTime();
                    start.Add( currFrame.timestamp );
                    end.Add( currFrame.timestamp + length );
                }
            }

            // Both are 0 when no channel produced a frame.
            si.startTime = start.Any() ? start.Min() : 0;
            si.endTime = end.Any() ? end.Max() : 0;

            instance.Close();
            instance.Destroy();
        }

        /// <summary>
        /// Returns one value per reader, including readers for closed channels.
        /// </summary>
        public int[] GetFPS()
        {
            return avis.Select((MRAVI avi) => avi.MRAVI_GetFPS()).ToArray();
        }

        /// <summary>
        /// 1 for an open channel, 0 otherwise, in channel order.
        /// </summary>
        public int[] ChannelState()
        {
            return channelState.Select(s => s ? 1 : 0).ToArray();
        }

        /// <summary>
        /// Runs until the token is cancelled. Each pass reads at most one frame per channel, then
        /// sleeps 1 ms.
        /// </summary>
        private void ThreadEntry(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                for (int i = 0; i < MaxChannel; i++)
                {
                    // A channel is read only while its queue has room, so its reader never gets
                    // more than five frames ahead of consumers. Closed channels keep refilling
                    // their queues with state -1 frames.
                    if (blockQueues[i].Count() < blockQueues[i].Maximum())
                    {
                        FrameData data;

                        if (GetNextFrame(i, out data) < 0)
                        {
                            // A failed read is still queued with state -1, also in key-only mode,
                            // so consumers can see the end of a channel.
                            data.state = -1;
                        }

                        bool pass = true;
                        // Key-jump directions queue only key frames and the end of data, but the
                        // reader still advances over every block.
                        if (SI.mode >= (int)DirectionMode.DIRECTION_KEYJUMPF)
                        {
                            pass = data.isKey || data.state < 0;
                        }

                        if (pass)
                        {
                            blockQueues[i].Put(data);
                        }

                        // The reader advances even after a failed read; for a closed channel this
                        // just returns -1.
                        GotoNextBlock(i);
                    }
                }

                Thread.Sleep(1);
            }
        }

        /// <summary>
        /// Refuses to start while an earlier task is still running. The local copy of cts means the
        /// continuation disposes the source of its own run, even after the cts field is replaced.
        /// task holds the continuation, so waiting on it also waits for the dispose.
        /// </summary>
        public bool StartThread()
        {
            if (task != null && !task.IsCompleted)
            {
                return false;
            }

            cts = new CancellationTokenSource();
            CancellationTokenSource capture = cts;

            task = Task.Factory.StartNew(_ =>
            {
                ThreadEntry(capture.Token);
            }, null, TaskCreationOptions.LongRunning).ContinueWith(_ =>
            {
                capture.Dispose();
            });

            return true;
        }

        /// <summary>
        /// Cancellation has to come before Wait, because ThreadEntry leaves its loop only on
        /// cancellation and would otherwise never finish. The result is always true.
        /// </summary>
        public bool StopThread()
        {
            if (cts != null)
            {
                cts.Cancel();
                cts = null;
            }

            if (task != null)
            {
                task.Wait();
                task = null;
            }

            return true;
        }
    }
}
