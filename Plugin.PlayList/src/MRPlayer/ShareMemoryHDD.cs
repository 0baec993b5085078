/*
 * Loads the hour and event lists from the MRFS store into a playlist, exchanges it through the
 * shared PlayListHDD slot, and extracts text for a time range. BeginFileText opens MRFS and splits
 * the range into blocks; each NextFileText fetches one block's text and parses it into JSON
 * records, WriteText appends them to the shared AllText store and indexes them by second and
 * millisecond, WriteTextTable publishes that index, and EndFileText releases MRFS. The parsing and
 * writing steps match the AVI variant.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Plugin.SDK.HS_FileSystem;
using Plugin.SDK.HS_JSON;

namespace MRPlayer
{
    public class ShareMemoryHDD
    {
        /// <summary>
        /// Null until LoadPlaylist or ReadList runs; WriteList returns -1 while it is null.
        /// </summary>
        public ListInfo Playlist;
        private MRFS mrfs;
        private TextInfo textInfo;
        private ShareMemoryTextData[] jsonData;
        private Dictionary<uint, Dictionary<int, int>> tableData;

        /// <summary>
        /// Opens a fresh MRFS instance only for these two reads and destroys it before returning.
        /// </summary>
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
            {
                return -1;
            }
            Global.smm.PlayListHDD.timeList = Playlist.timeList;
            Global.smm.PlayListHDD.eventList = Playlist.eventList;
            return 0;
        }

        public ListInfo ReadList()
        {
            Playlist = new ListInfo();
            // Missing shared lists become empty ones, and the time list is sorted in place before
            // it is returned.
            Playlist.timeList = Global.smm.PlayListHDD.timeList ?? new uint[0];
            Playlist.eventList = (List<Dictionary<string, object>>)Global.smm.PlayListHDD.eventList ?? new List<Dictionary<string, object>>();
            Array.Sort(Playlist.timeList);
            return Playlist;
        }

        /// <summary>
        /// The MRFS instance opened here stays open across NextFileText calls until EndFileText;
        /// the shared text count and the table are reset to start a new extraction.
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
            {
                return false;
            }
            uint time = textInfo.CurrentTime();
            uint size = textInfo.CurrentSize();
            // Fetches the text for one block, starting at the block's time and covering its size,
            // which is shorter for the final block.
            string text = mrfs.MRFS_GetAllTextData2(time, (int)size, false);
            Dictionary<string, string> keys = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            keys.Add("UTC", "utc_sec");
            keys.Add("msUTC", "utc_ms");
            keys.Add("GX", "g_sensor_x");
            keys.Add("GY", "g_sensor_y");
            keys.Add("GZ", "g_sensor_z");
            keys.Add("GT", "g_sensor_t");
            keys.Add("LON", "lon");
            keys.Add("LAT", "lat");
            string[] separators = new string[] { "\n", "\r\n" };
            string[] lines = text.Split(separators, StringSplitOptions.RemoveEmptyEntries);
            List<Dictionary<string, string>> records = new List<Dictionary<string, string>>();
            foreach (string line in lines)
            {
                Dictionary<string, string> record = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                int utc;
                foreach (string pair in line.Split('|'))
                {
                    string[] parts = pair.Split('=');
                    if (parts.Length == 2 && keys.ContainsKey(parts[0]))
                    {
                        record[keys[parts[0]]] = parts[1];
                    }
                }
                // Only lines whose UTC value parses as an integer become records; unknown keys and
                // pairs with more than one '=' are dropped.
                if (record.ContainsKey(keys["UTC"]) && int.TryParse(record[keys["UTC"]], out utc))
                {
                    records.Add(record);
                }
            }
            jsonData = records.Select(d =>
            {
                int ms = 0;
                string msText;
                if (d.TryGetValue(keys["msUTC"], out msText))
                {
                    // A missing or unparsable millisecond value leaves ms at 0.
                    int.TryParse(msText, out ms);
                }
                uint sec = uint.Parse(d[keys["UTC"]]);
                string json = JSON.ObjectToJsonString<Dictionary<string, string>>(d);
                return new ShareMemoryTextData { text = json, sec = sec, ms = ms };
            }).ToArray();
            return true;
        }

        public void WriteText()
        {
            if (jsonData == null)
            {
                return;
            }
            foreach (ShareMemoryTextData data in jsonData)
            {
                int index = Global.smm.AllText.count;
                Global.smm.AllText.text(index, data.text);
                Global.smm.AllText.count = index + 1;
                Dictionary<int, int> msTable;
                if (!tableData.TryGetValue(data.sec, out msTable))
                {
                    msTable = new Dictionary<int, int>();
                    tableData.Add(data.sec, msTable);
                }
                // When two records share a second and millisecond, the later index wins in the
                // table.
                msTable[data.ms] = index;
            }
        }

        public void WriteTextTable()
        {
            Global.smm.AllText.tableData = tableData;
        }

        public List<string> ReadText()
        {
            List<string> result = new List<string>();
            int count = Global.smm.AllText.count;
            for (int i = 0; i < count; i++)
            {
                result.Add(Global.smm.AllText.text(i));
            }
            return result;
        }

        public class ListInfo
        {
            public uint[] timeList;
            public List<Dictionary<string, object>> eventList;
        }

        /// <summary>
        /// Steps through [timestamp, timestamp + count) in blocks of 900 units. Example: timestamp
        /// 1000 and count 2000 give blocks at 1000 (size 900), 1900 (size 900) and 2800 (size 200),
        /// then stop because 3700 is at or past 3000.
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
                _count = count;
                startTime = timestamp;
                endTime = timestamp + count;
                blockSize = 900u;
                // uint.MaxValue marks the position before the first block, so the first MoveNext
                // moves to block 0.
                blockIndex = uint.MaxValue;
            }

            internal uint CurrentTime()
            {
                return TimestampOfBlock(blockIndex);
            }

            internal uint CurrentSize()
            {
                // The final block is clipped to the time left before the end of the range.
                return Math.Min(blockSize, endTime - CurrentTime());
            }

            internal uint TimestampOfBlock(uint block)
            {
                return startTime + blockSize * block;
            }

            internal bool MoveNext()
            {
                if (blockIndex == uint.MaxValue)
                {
                    blockIndex = 0u;
                    // With a count of 0 the first block already starts at the end, so no block is
                    // produced.
                    if (TimestampOfBlock(blockIndex) >= endTime)
                    {
                        return false;
                    }
                }
                else
                {
                    if (TimestampOfBlock(blockIndex + 1u) >= endTime)
                    {
                        return false;
                    }
                    blockIndex++;
                }
                return true;
            }
        }
    }
}
