/*
 * Reads up to MaxChannel recordings side by side, one MRAVI reader per channel, and hands out
 * their frames as FrameData. Open splits SI.file into paths and maps each to a channel, and
 * channelState records which channels opened. Call Init, then Open, then StartPlay. After that,
 * either step channels by hand with the Goto methods and GetNextFrame, or call StartThread so a
 * background loop fills blockQueues for consumers. channelState and avis are shared between that
 * loop and the caller, and StopThread cancels the loop and waits for it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Plugin.SDK.HS_FileSystem;
using Plugin.SDK.HS_Queue;

namespace MRPlayer {
  internal class AVISource {
    /// <summary>
    /// Setting this replaces channelState and blockQueues, dropping their contents. Init sizes avis
    /// from this value, so set it before Init.
    /// </summary>
    public int MaxChannel {
      set {
        _maxChannel = value;
        channelState = new bool[value];
        blockQueues = Enumerable.Repeat(0, value).Select(_ => new BlockingQueue<FrameData>(5)).ToArray();
      }
      get {
        return _maxChannel;
      }
    }
    public AVISource() {
      // Matches "UTC=digits" or "msUTC=digits" in a text block, in any letter case.
      regexTs = new Regex("(ms)?UTC=[0-9]+", RegexOptions.IgnoreCase | RegexOptions.Compiled);
      SI = new SourceInfo();
      MaxChannel = 12;
    }
    /// <summary>
    /// Every reader is initialized even after one fails, and the result is -1 if any of them
    /// returned -1.
    /// </summary>
    public int Init() {
      avis = Enumerable.Repeat(0, MaxChannel).Select(_ => new MRAVI()).ToArray();
      int init = 0;
      foreach (var avi in avis) {
        if (avi.MRAVI_Init() == -1) {
          init = -1;
        }
      }
      return init;
    }
    /// <summary>
    /// avis is only assigned in Init, so Init must run first. The result is -1 if any reader
    /// returns nonzero.
    /// </summary>
    public int Destroy() {
      int destroy = 0;
      foreach (var avi in avis) {
        if (avi.MRAVI_Destroy() != 0) {
          destroy = -1;
        }
      }
      return destroy;
    }
    public int Open() {
      // Distinct drops repeated paths, so a file listed twice is opened once.
      string[] files = SI.file.Split(new string[] { "&&" }, StringSplitOptions.None).Distinct().ToArray();
      Array.Clear(channelState, 0, channelState.Length);
      foreach (var file in files) {
        // RightToLeft takes the last CHn in the path, so "CH9/x_CH02.avi" gives CH02, which is
        // channel 1.
        Match regexChannel = Regex.Match(file, @"CH[0-9]+", RegexOptions.IgnoreCase | RegexOptions.RightToLeft);
        if (regexChannel.Success) {
          int channel = int.Parse(regexChannel.Value.Substring(2)) - 1;

          // Paths without CHn, or with a channel outside 1 to avis.Length, are skipped silently.
          if (channel >= 0 && channel < avis.Length) {
            // Closing first means a reopened channel drops its previous file.
            avis[channel].MRAVI_Close();
            int open = avis[channel].MRAVI_Read(file);
            channelState[channel] = (open == 0);
          }
        }
      }
      // Fails only when no channel opened.
      if (channelState.All(f => !f)) {
        return -1;
      } else {
        return 0;
      }
    }
    public int Close() {
      for (int channel = 0; channel < avis.Length; channel++) {
        avis[channel].MRAVI_Close();
        channelState[channel] = false;
      }
      return 0;
    }
    /// <summary>
    /// Each channel seeks to its first block, then to SI.startTime seconds if that is nonzero. The
    /// result is 0 if at least one channel ended up positioned.
    /// </summary>
    public int StartPlay() {
      int start = -1;
      for (int channel = 0; channel < avis.Length; channel++) {
        int play = GotoFirstBlock(channel);
        if (SI.startTime != 0) {
          play = GotoXSecBlock(channel, (int)SI.startTime);
        }
        if (play == 0) {
          start = 0;
        }
      }
      return start;
    }
    /// <summary>
    /// Each Goto method moves video and then aligns audio and text to it. An unopened channel or a
    /// video failure returns -1.
    /// </summary>
    public int GotoFirstBlock(int channel) {
      if (!channelState[channel]) {
        return -1;
      }
      int ret = avis[channel].MRAVI_GotoFirstVideoBlock();
      if (ret != -1) {
        avis[channel].MRAVI_GotoAudioBlockByVideo();
        avis[channel].MRAVI_GotoTextBlockByVideo();
      }
      return ret;
    }
    public int GotoNextBlock(int channel) {
      if (!channelState[channel]) {
        return -1;
      }
      int ret = avis[channel].MRAVI_GotoNextVideoBlock();
      if (ret != -1) {
        avis[channel].MRAVI_GotoAudioBlockByVideo();
        avis[channel].MRAVI_GotoTextBlockByVideo();
      }
      return ret;
    }
    public int GotoPreKeyBlock(int channel) {
      if (!channelState[channel]) {
        return -1;
      }
      int ret = avis[channel].MRAVI_GotoPreKeyVideoBlock();
      if (ret != -1) {
        avis[channel].MRAVI_GotoAudioBlockByVideo();
        avis[channel].MRAVI_GotoTextBlockByVideo();
      }
      return ret;
    }
    public int GotoXSecBlock(int channel, int sec) {
      if (!channelState[channel]) {
        return -1;
      }
      int ret = avis[channel].MRAVI_GotoXSecVideoBlock(sec);
      if (ret != -1) {
        avis[channel].MRAVI_GotoAudioBlockByVideo();
        avis[channel].MRAVI_GotoTextBlockByVideo();
      }
      return ret;
    }
    public int SetDirection(int mode) {
      SI.mode = mode;
      return 0;
    }
    /// <summary>
    /// data is never null, even on failure, so callers can mark it. A zero-size current video block
    /// is treated as end of data.
    /// </summary>
    public int GetNextFrame(int channel, out FrameData data) {
      data = new FrameData();
      if (!channelState[channel]) {
        return -1;
      }
      if (avis[channel].MRAVI_GetCurrVideoBlockSize() == 0) {
        return -1;
      }

      data.isKey = avis[channel].MRAVI_isKeyFrame();
      data.vsize = avis[channel].MRAVI_GetCurrVideoBlockSize();
      data.video = avis[channel].MRAVI_GetCurrVideoBlock();
      data.asize = avis[channel].MRAVI_GetCurrAudioContinuousBlockSize();
      data.audio = avis[channel].MRAVI_GetCurrAudioContinuousBlock();
      data.fps = (uint)avis[channel].MRAVI_GetFPS();
      byte[] text = avis[channel].MRAVI_GetCurrTextBlock();
      if (text != null) {
        data.text = Encoding.UTF8.GetString(text, 0, avis[channel].MRAVI_GetCurrTextBlockSize());
        // A three-character prefix ("UTC") sets timestamp and "msUTC" sets millisecond, so
        // "UTC=100 msUTC=250" gives 100 and 250. Later matches overwrite earlier ones.
        foreach (Match tsMatch in regexTs.Matches(data.text)) {
          string[] split = tsMatch.Value.Split('=');
          uint time = uint.Parse(split.Last());
          if (split.First().Length == 3) {
            data.timestamp = time;
          } else {
            data.millisecond = time;
          }
        }
      }

      return 0;
    }
    public void FlushQueues() {
      Array.ForEach(blockQueues, q => q.Clear());
    }
    /// <summary>
    /// Returns 0 when no channel is open, the same value as when channel 0 is open.
    /// </summary>
    public int FirstChannel {
      get {
        for (int channel = 0; channel < channelState.Length; channel++) {
          if (channelState[channel]) {
            return channel;
          }
        }
        return 0;
      }
    }
    /// <summary>
    /// Writes into si the earliest first-frame timestamp and the latest timestamp plus file length.
    /// For example, channel 0 at 100 with length 60 and channel 1 at 130 with length 20 give 100
    /// and 160. Channels whose timestamp is 0 are ignored, and both values are 0 if none remain.
    /// </summary>
    public static void ReadPlayTime(SourceInfo si) {
      var source = new AVISource();
      source.SI = si;
      source.Init();
      source.Open();
      source.StartPlay();

      var times = new List<uint>();
      var endTimes = new List<uint>();
      for (int channel = 0; channel < source.MaxChannel; channel++) {

        FrameData data;

        if (source.GetNextFrame(channel, out data) >= 0) {

          uint length = (uint)source.avis[channel].MRAVI_GetAviLengthTime();
          if (data.timestamp != 0) {
            times.Add(data.timestamp);
            endTimes.Add(data.timestamp + length);
          }
        }
      }
      si.startTime = times.Any() ? times.Min() : 0;
      si.endTime = endTimes.Any() ? endTimes.Max() : 0;
      source.Close();
      source.Destroy();
    }
    public int[] GetFPS() {
      return avis.Select(avi => avi.MRAVI_GetFPS()).ToArray();
    }
    public int[] ChannelState() {
      return channelState.Select(s => s ? 1 : 0).ToArray();
    }
    /// <summary>
    /// Round-robin over channels, skipping full queues. A failed read is still queued with state -1
    /// to signal end of data, and the position advances after every frame.
    /// </summary>
    void ThreadEntry(CancellationToken token) {
      while (!token.IsCancellationRequested) {
        for (int channel = 0; channel < MaxChannel; channel++) {
          if (!blockQueues[channel].isFull()) {
            FrameData data;
            if (GetNextFrame(channel, out data) < 0) {
              data.state = -1;
            }

            bool isEnqueue = true;
            // Modes 4 and above queue key frames and the end of data only, but the position still
            // advances past every frame.
            if (SI.mode >= 4) {
              isEnqueue = data.isKey || data.state < 0;
            }

            if (isEnqueue) {
              blockQueues[channel].Put(data);
            }

            GotoNextBlock(channel);
          }
        }

        Thread.Sleep(1);
      }
    }
    /// <summary>
    /// Returns false while an earlier loop is still running. The local copy keeps the token and its
    /// disposal tied to this run even after StopThread clears cts.
    /// </summary>
    public bool StartThread() {
      if (task != null && !task.IsCompleted) {
        return false;
      }

      cts = new CancellationTokenSource();
      var _cts = cts;
      task = Task.Factory.StartNew(_ => ThreadEntry(_cts.Token), null, TaskCreationOptions.LongRunning)
                         .ContinueWith(_ => _cts.Dispose());

      return true;
    }
    /// <summary>
    /// Cancels and then waits for the loop and its disposing continuation before clearing the
    /// fields.
    /// </summary>
    public bool StopThread() {
      if (cts != null) {
        cts.Cancel();
        cts = null;
      }

      if (task != null) {
        task.Wait();
        task = null;
      }

      return true;
    }

    private Regex regexTs;
    private MRAVI[] avis;
    private bool[] channelState;
    private int _maxChannel;
    public SourceInfo SI;
    private Task task;
    private CancellationTokenSource cts;
    public BlockingQueue<FrameData>[] blockQueues;
  }
}
