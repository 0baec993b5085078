/*
 * Reads the hour list and event list from an MRFS store into shared memory, and fills the shared
 * text area with sensor records for a time range. LoadPlaylist fills Playlist, WriteList copies it
 * into Global.smm.PlayListHDD, and ReadList rebuilds it from there. A text pass needs
 * BeginFileText first, then NextFileText and WriteText in turns until NextFileText returns false,
 * then WriteTextTable and EndFileText. TextInfo cuts the range into blocks, while jsonData and
 * tableData carry records and slot indexes between calls.
 */
using Plugin.SDK.HS_FileSystem;
using Plugin.SDK.HS_JSON;
using MRPlayer;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MRPlayer
{
    public class ShareMemoryHDD
    {
        /// <summary>
        /// Created by BeginFileText and destroyed by EndFileText; LoadPlaylist opens its own
        /// instance instead.
        /// </summary>
        private MRFS mrfs;
        private TextInfo textInfo;
        /// <summary>
        /// Null until LoadPlaylist or ReadList runs; WriteList returns -1 while it is null.
        /// </summary>
        public ListInfo Playlist = null;
        private ShareMemoryTextData[] jsonData;
        private Dictionary<uint/*seconds*/, Dictionary<int/*ms*/, int/*index*/>> tableData;

        public void LoadPlaylist()
        {
            MRFS fileSystem = new MRFS();

            fileSystem.MRFS_Initial();

            Playlist = new ListInfo();
            Playlist.timeList = fileSystem.MRFS_GetHourList();
            Playlist.eventList = fileSystem.MRFS_GetEventList();

            fileSystem.MRFS_Destroy();
        }

        public int WriteList()
        {
            if (Playlist == null)
                return -1;

            Global.smm.PlayListHDD.timeList = Playlist.timeList;
            Global.smm.PlayListHDD.eventList = Playlist.eventList;

            return 0;
        }

        public ListInfo ReadList()
        {
            Playlist = new ListInfo();
            Playlist.timeList = Global.smm.PlayListHDD.timeList ?? new uint[] { };
            // Missing lists in shared memory become empty ones, and the time list is then sorted
            // ascending in place.
            Playlist.eventList = (List<Dictionary<string, object>>)Global.smm.PlayListHDD.eventList ?? new List<Dictionary<string, object>>();

            Array.Sort(Playlist.timeList);

            return Playlist;
        }

        private Dictionary<string, string> keysMap = null;

        private Dictionary<string, string> CreateKeysMap()
        {
            // Built once; the comparer lets utc and UTC both map to utc_sec.
            if (keysMap != null) return keysMap;

            keysMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            keysMap.Add("UTC", "utc_sec");
            keysMap.Add("msUTC", "utc_ms");
            keysMap.Add("GX", "g_sensor_x");
            keysMap.Add("GY", "g_sensor_y");
            keysMap.Add("GZ", "g_sensor_z");
            keysMap.Add("GT", "g_sensor_t");
            keysMap.Add("LON", "lon");
            keysMap.Add("LAT", "lat");

            return keysMap;
        }

        /// <summary>
        /// Must precede NextFileText and WriteText; resets the shared text count to 0 and starts a
        /// new table, as the records of an earlier pass are overwritten.
        /// </summary>
        public void BeginFileText(uint timestamp, uint count)
        {
            mrfs = new MRFS();
            mrfs.MRFS_Initial();

            textInfo = new TextInfo();
            textInfo.Initial(timestamp, count);

            Global.smm.AllText.count = 0;

            tableData = new Dictionary<uint, Dictionary<int, int>>();
        }

        public void EndFileText()
        {
            mrfs.MRFS_Destroy();
        }

        public bool NextFileText()
        {
            if (!textInfo.MoveNext())
                return false;

            uint start = textInfo.CurrentTime();
            uint size = textInfo.CurrentSize();

            // Reads the current block from its start time for CurrentSize units; jsonData is
            // replaced on every call, so WriteText must run before the next call or this block's
            // records are lost.
            string fileText = mrfs.MRFS_GetAllTextData2(start, (int)size, false);
            var keys = CreateKeysMap();
            var text = fileText.Split(new string[] { "\n", "\r\n" }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Split('|'));

            // Each line of pipe-separated KEY=value fields becomes a dictionary under the mapped
            // names; for example UTC=100|msUTC=250|GX=3 gives utc_sec 100, utc_ms 250 and
            // g_sensor_x 3, with values kept as strings.
            jsonData = text.Select(x =>
            {
                var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                foreach (string kv in x)
                {
                    var t = kv.Split(new char[] { '=' });

                    // Unknown keys and fields without exactly one '=' are dropped; a repeated
                    // known key in one line keeps its later value.
                    if (t.Length == 2 && keys.ContainsKey(t[0])) d[keys[t[0]]] = t[1];
                }

                return d;
            })
            .Where(x => x.ContainsKey(keys["UTC"]) && int.TryParse(x[keys["UTC"]], out var _))
            .Select(d =>
            {
                int ms = 0;

                if (d.TryGetValue(keys["msUTC"], out var v))
                {
                    // A missing or unparsable msUTC leaves ms at 0, since TryParse writes 0 on
                    // failure.
                    int.TryParse(v, out ms);
                }

                uint sec = uint.Parse(d[keys["UTC"]]);

                string json = JSON.ObjectToJsonString(d);

                return new ShareMemoryTextData { text = json, sec = sec, ms = ms };
            })
            .ToArray();

            return true;
        }

        public void WriteText()
        {
            if (this.jsonData == null) return;

            foreach (var data in this.jsonData)
            {
                // Appends from the count that BeginFileText reset to 0, advancing it only when the
                // write returns a non-negative result, so a failed record's slot is reused by the
                // next one.
                int index = Global.smm.AllText.count;

                if (Global.smm.AllText.text(index, data.text) >= 0)
                {
                    Global.smm.AllText.count = index + 1;

                    if (!tableData.TryGetValue(data.sec, out var ms_index))
                    {
                        ms_index = new Dictionary<int, int>();
                        tableData.Add(data.sec, ms_index);
                    }

                    // A second record with the same seconds and milliseconds points the table at
                    // the newer slot; the older text still occupies its own slot.
                    ms_index[data.ms] = index;
                }
            }
        }

        public void WriteTextTable()
        {
            Global.smm.AllText.tableData = this.tableData;
        }

        public List<string> ReadText()
        {
            List<string> texts = new List<string>();

            var max_index = Global.smm.AllText.count;

            for (int i = 0; i < max_index; i++)
            {
                texts.Add(Global.smm.AllText.text(i));
            }
            return texts;
        }

        public class ListInfo
        {
            public uint[] timeList;
            public List<Dictionary<string, object>> eventList;
        }

        /// <summary>
        /// Cuts the range of count units starting at timestamp into consecutive blocks of at most
        /// 900.
        /// </summary>
        private class TextInfo
        {
            private uint _count;
            private uint startTime;
            private uint endTime;
            private uint blockSize;
            private uint blockIndex;

            internal void Initial(uint timestamp, uint count)
            {
                this._count = count;
                this.startTime = timestamp;
                this.endTime = timestamp + count;
                this.blockSize = 900;
                this.blockIndex = uint.MaxValue;
            }

            internal uint CurrentTime()
            {
                return TimestampOfBlock(blockIndex);
            }

            internal uint CurrentSize()
            {
                // The last block is cut at endTime; for timestamp 1000 and count 2000 the blocks
                // start at 1000, 1900 and 2800 with sizes 900, 900 and 200.
                return Math.Min(this.blockSize, this.endTime - this.CurrentTime());
            }

            internal uint TimestampOfBlock(uint block)
            {
                return this.startTime + this.blockSize * block;
            }

            /// <summary>
            /// Only moves on when the next block still starts before endTime, so with count 0 even
            /// the first call returns false, and CurrentTime and CurrentSize are meaningful only
            /// after a true result.
            /// </summary>
            internal bool MoveNext()
            {
                //first time
                if (this.blockIndex == uint.MaxValue)
                {
                    this.blockIndex = 0;
                    if (TimestampOfBlock(this.blockIndex) >= this.endTime)
                    {
                        return false;
                    }
                }
                else
                {
                    if (TimestampOfBlock(blockIndex + 1) >= endTime)
                    {
                        return false;
                    }
                    this.blockIndex++;
                }

                return true;
            }
        }
    }
}
