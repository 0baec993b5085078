/*
 * Plain data holders for playback: a decoded frame with its payloads and time, a source file with
 * its time window, a sync point copied from a frame, and a pair of paths. Times are kept as whole
 * seconds plus a separate millisecond part.
 */
namespace MRPlayer
{
    public class FrameData
    {
        public uint timestamp;
        public uint millisecond;
        public byte[] video;
        public byte[] audio;
        public string text;
        public int vsize;
        public int asize;
        public bool isKey;
        public uint fps;
        public int state;

        public long TotalMilliseconds
        {
            // The 1000L literal makes the arithmetic long, so timestamp 5 with millisecond 250
            // yields 5250 and a large uint timestamp cannot wrap.
            get { return timestamp * 1000L + millisecond; }
        }
    }

    public class SourceInfo
    {
        public string file;
        public uint startTime;
        public uint endTime;
        public int mode = 1;
    }

    public class SyncInfo
    {
        public bool isKey;
        public long timestamp;
        public long millisecond;

        public long TotalMilliseconds
        {
            get { return timestamp * 1000L + millisecond; }
        }

        /// <summary>
        /// Copies only the time and key flag from the frame; the payloads are not kept.
        /// </summary>
        public void Init(FrameData data)
        {
            timestamp = data.timestamp;
            millisecond = data.millisecond;
            isKey = data.isKey;
        }
    }

    public class MRP2Center
    {
        public string AVIPath;
        public string SDFPath;
    }
}
