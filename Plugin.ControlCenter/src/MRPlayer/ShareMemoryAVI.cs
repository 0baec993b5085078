/*
 * Finds recording files under a folder tree and exchanges their list and text data with the shared
 * memory in Global.smm. SearchFiles builds a sorted list with event flags taken from each file's
 * .log companion; WriteList stores that list as JSON, and ReadList parses it back with channel,
 * date and time. For text, BeginFileText opens a file and resets AllText, and each NextFileText
 * parses a batch of blocks. WriteText then stores the batch at once, or CacheText collects it for
 * CacheTextWriteTable, and EndFileText closes the file.
 */
using Plugin.SDK.HS_FileSystem;
using Plugin.SDK.HS_JSON;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace MRPlayer
{
    public class ShareMemoryAVI
    {
        /// <summary>
        /// Null until SearchFiles runs, and WriteList reports that case as -1.
        /// </summary>
        public List<ListInfo> SearchResult;

        public string SearchPath { get; set; }

        private AVISource avis = null;
        /// <summary>
        /// The records from the latest NextFileText call, replaced on each call.
        /// </summary>
        private ShareMemoryTextData[] jsonData = null;
        private Dictionary<uint, Dictionary<int, int>> tableData = null; // { second: [ms: index] }
        private Dictionary<uint, Dictionary<int, string>> tableCache = null; // { second: [ms: data] }
        /// <summary>
        /// The number of the next block ReadFileTextBlocks reads; BeginFileText sets it to 1.
        /// </summary>
        private int xSecBlock = 0;
        private Dictionary<string, string> keysMap = null;

        public ShareMemoryAVI() { }

        public bool SearchFiles()
        {
            // A missing folder returns false and keeps any earlier result; otherwise the list is
            // rebuilt and sorted by full path.
            if (!Directory.Exists(SearchPath))
                return false;

            SearchResult = new List<ListInfo>();            
            SearchImpl(SearchPath);
            SearchResult.Sort((x, y) => string.Compare(x.file, y.file));
            return true;
        }

        /// <summary>
        /// Walks the tree breadth first. The start folder is always scanned, but a subfolder is
        /// entered only when its name contains a date-like run; a '.' in these patterns matches any
        /// character, so any separator fits.
        /// </summary>
        private void SearchImpl(string path)
        {
            var YMD = @"\d{4}.\d{2}.\d{2}";
            var HMS = @"\d{2}.\d{2}.\d{2}";
            // Two name forms are accepted, [DATE(Y.M.D)TIME(h.m.s)]CHnn and
            // Y.M.D_h.m.s-Y.M.D_h.m.s-CHnn, each ending in .avi or .dat with case ignored.
            var standard = @"\[DATE\(" + YMD + @"\)TIME\(" + HMS + @"\)\]CH\d{2}.(avi|dat)$";
            var rangePattern = YMD + @"_" + HMS + @"-" + YMD + @"_" + HMS + @"-CH\d{2}.(avi|dat)$";

            var dirs = new Queue<string>();
            dirs.Enqueue(path);
            
            while (dirs.Any())
            {
                var d = new DirectoryInfo(dirs.Dequeue());

                // path enqueue
                d.GetDirectories()
                    .Where(di => Regex.IsMatch(di.Name, YMD))
                    .ToList()
                    .ForEach(di => dirs.Enqueue(di.FullName));
                
                // list up avis
                foreach (var fi in d.GetFiles()
                    .Where(fi => Regex.IsMatch(fi.Name, standard, RegexOptions.IgnoreCase) ||
                                Regex.IsMatch(fi.Name, rangePattern, RegexOptions.IgnoreCase))
                    .ToArray())
                {
                    var logFile = Path.ChangeExtension(fi.FullName, "log");
                    var events = GetEvents(logFile);

                    // Both values come from the start of the name: the first date, and the time
                    // followed by ')]' or by '-' and four digits, which skips the range form's end
                    // time. Separators become '-' so that one exact format parses both forms.
                    var dateString = Regex.Replace(Regex.Match(fi.Name, YMD).Value, @"[^-\d]", "-");
                    var timeString = Regex.Replace(Regex.Match(fi.Name, HMS + @"(?=\)]|-\d{4})").Value, @"[^-\d]", "-");
                    var dateTime = DateTime.ParseExact(dateString + "@" + timeString, @"yyyy-MM-dd@HH-mm-ss", null);

                    // Seconds from the Unix epoch to the file's own clock time, with no time zone
                    // conversion.
                    var timestamp = (long)dateTime.Subtract(new DateTime(1970, 1, 1)).TotalSeconds;

                    ListInfo info = default(ListInfo);
                    info.dir = Path.GetDirectoryName(fi.FullName);
                    info.file = fi.FullName;
                    info.events = events;
                    info.timestamp = timestamp;

                    SearchResult.Add(info);
                }
            }
        }

        /// <summary>
        /// Returns null when there is no log or no flag is set. Every mode=N value in the log is
        /// ORed together, and bit i names eventMap[i]; bits past the eighth are dropped. mode=1 and
        /// mode=4 give 5, binary 101, so PANIC and HDD ERROR.
        /// </summary>
        private string[] GetEvents(string logFile)
        {
            if (!File.Exists(logFile)) return null;

            // log info
            var mode = 0;
            foreach (var line in File.ReadLines(logFile))
            {
                var m = Regex.Match(line, @"mode=[0-9]+", RegexOptions.IgnoreCase);
                if (m.Success)
                {
                    var b = int.Parse(m.Value.Split('=').Last());
                    mode = mode | b;
                }
            }
            var list = new List<string>();
            var eventMap = new[]
            {
                "PANIC", "G-Sensor", "HDD ERROR", "ALARM IN",
                "MIRROR", "MOTION", "SPEED", "VLOSS",
            };
            var events = Convert.ToString(mode, 2)
                .Reverse()
                .Select(bit => int.Parse(bit.ToString()))
                .Take(eventMap.Length)
                .ToArray();
            for (int i = 0; i < events.Length; i++)
            {
                if (events[i] == 1)
                {
                    list.Add(eventMap[i]);
                }
            }
            
            return (list.Any()) ? list.ToArray() : null;
        }

        public int WriteList()
        {
            if (SearchResult == null)
                return -1;

            // An empty result list is stored as an empty string.
            var json = PlaylistToJson();
            Global.smm.PlayListAVI.json = json;

            return 0;
        }

        private string PlaylistToJson()
        {
            if (SearchResult.Count == 0) return string.Empty;

            var jInfo = new JsonInfo();
            jInfo.files = new List<JsonInfo.FilesField>();
            jInfo.path = SearchPath;
            foreach (var r in SearchResult)
            {
                var sr = new JsonInfo.FilesField();
                sr.name = r.file;
                sr.events = r.events;
                jInfo.files.Add(sr);
            }
            return JSON.ObjectToJsonString(jInfo);
        }

        /// <summary>
        /// Invalid JSON gives an empty list. Only names containing CH and digits are kept, and
        /// those digits are the channel; dir is the playlist's search path, not the file's own
        /// folder.
        /// </summary>
        public List<ListInfo> ReadList()
        {
            var jsonString = Global.smm.PlayListAVI.json;
            if (!JSON.isValidJson(jsonString))
                return new List<ListInfo>(); 
            var jsonObj = JSON.JsonStringToObject<JsonInfo>(jsonString);

            var list = new List<ListInfo>();
            foreach (var r in jsonObj.files)
            {
                var file = r.name;
                var events = r.events;

                var match = Regex.Match(Path.GetFileName(file), @"CH[0-9]+", RegexOptions.IgnoreCase);
                if (match.Success)
                {
                    var YMD = @"\d{4}.\d{2}.\d{2}";
                    var HMS = @"\d{2}.\d{2}.\d{2}";

                    var channel = int.Parse(match.Value.Substring(2));

                    var dateString = Regex.Replace(Regex.Match(Path.GetFileName(file), YMD).Value, @"[^-\d]", "-");
                    var timeString = Regex.Replace(Regex.Match(Path.GetFileName(file), HMS + @"(?=\)]|-\d{4})").Value, @"[^-\d]", "-");
                    var dateTime = DateTime.ParseExact(dateString + "@" + timeString, @"yyyy-MM-dd@HH-mm-ss", null);

                    var timestamp = (long)dateTime.Subtract(new DateTime(1970, 1, 1)).TotalSeconds;

                    ListInfo info;
                    info.dir = jsonObj.path;
                    info.file = file;
                    info.events = events;
                    info.timestamp = timestamp;
                    info.date = dateString;
                    info.time = timeString;
                    info.channel = channel;

                    list.Add(info);
                }
            }
            return list;
        }

        /// <summary>
        /// date, time and channel are set only by ReadList; SearchImpl leaves them at their
        /// defaults.
        /// </summary>
        public struct ListInfo { public string dir, file; public long timestamp; public string[] events; public string date, time; public int channel; }

        private class JsonInfo
        {
            public string path;
            public List<FilesField> files;

            public class FilesField
            {
                public string name;
                public string[] events;
            }
        }

        /// <summary>
        /// Maps the short field names in text lines to JSON keys, ignoring case, and is built only
        /// once.
        /// </summary>
        private Dictionary<string, string> CreateKeysMap()
        {
            if (keysMap == null)
            {
                var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                map.Add("UTC", "utc_sec");
                map.Add("msUTC", "utc_ms");
                map.Add("GX", "g_sensor_x");
                map.Add("GY", "g_sensor_y");
                map.Add("GZ", "g_sensor_z");
                map.Add("GT", "g_sensor_t");
                map.Add("LON", "lon");
                map.Add("LAT", "lat");
                keysMap = map;
                return keysMap;
            }
            return keysMap;
        }

        /// <summary>
        /// Must come before NextFileText, WriteText and CacheText, which use avis and the two
        /// tables created here. It resets AllText.count, so writes start again at index 0.
        /// </summary>
        public int BeginFileText(string file)
        {
            avis = new AVISource();
            avis.SI.file = file;
            avis.Init();
            avis.Open();
            avis.StartPlay();
            xSecBlock = 1;

            Global.smm.AllText.count = 0;
            tableData = new Dictionary<uint, Dictionary<int, int>>();
            tableCache = new Dictionary<uint, Dictionary<int, string>>();

            return 0;
        }

        /// <summary>
        /// Only the cache is cleared; tableData stays as it was published.
        /// </summary>
        public int EndFileText()
        {
            tableCache.Clear();
            avis.Close();
            avis.Destroy();
            return 0;
        }

        /// <summary>
        /// Returns false when no more text is read. Each line splits on '|' into KEY=value fields,
        /// and only mapped keys are kept, under their new names. A line survives only if its UTC
        /// field parses as an integer. UTC=1000|msUTC=250|GX=0.1|X=1 gives utc_sec, utc_ms and
        /// g_sensor_x, and a missing or unreadable msUTC counts as 0.
        /// </summary>
        public bool NextFileText()
        {
            var text = ReadFileTextBlocks();
            if (string.IsNullOrEmpty(text))
                return false;

            var keysMap = CreateKeysMap();
            var splits = text.Split(new string[] { "\n", "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            var dicts = new List<Dictionary<string, string>>();
            foreach (var line in splits)
            {
                var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var field in line.Split('|'))
                {
                    var pair = field.Split('=');
                    if (pair.Length == 2 && keysMap.ContainsKey(pair[0]))
                    {
                        dict[keysMap[pair[0]]] = pair[1];
                    }
                }
                int sec;
                if (dict.ContainsKey(keysMap["UTC"]) && int.TryParse(dict[keysMap["UTC"]], out sec))
                {
                    dicts.Add(dict);
                }
            }
            jsonData = dicts.Select(d =>
            {
                var ms = 0;
                string mss;
                if (d.TryGetValue(keysMap["msUTC"], out mss))
                {
                    int.TryParse(mss, out ms);
                }
                var sec = uint.Parse(d[keysMap["UTC"]]);
                var jsonString = JSON.ObjectToJsonString(d);

                return new ShareMemoryTextData()
                {
                    text = jsonString,
                    sec = sec,
                    ms = ms,
                };
            }).ToArray();

            return true;
        }

        /// <summary>
        /// Reads at most 50 blocks per call from the first channel, one frame per block, and stops
        /// at the first failed seek or read; the next call continues from xSecBlock.
        /// </summary>
        private string ReadFileTextBlocks()
        {
            var sb = new StringBuilder();
            var ch = avis.FirstChannel;
            foreach (int i in Enumerable.Range(0, 50))
            {
                FrameData data;
                if (avis.GotoXSecBlock(ch, xSecBlock) == -1 ||
                    avis.GetNextFrame(ch, out data) == -1)
                    break;
                sb.AppendLine(data.text);
                xSecBlock++;
            }
            return sb.ToString();
        }

        /// <summary>
        /// Each record is written at index AllText.count, and count rises only on success, so a
        /// failed record takes no slot. The table maps second to millisecond to index, and a
        /// repeated second and millisecond keeps the later index.
        /// </summary>
        public void WriteText()
        {
            if (jsonData == null)
                return;
            foreach (var d in jsonData)
            {
                var offset = Global.smm.AllText.count;
                if (Global.smm.AllText.text(offset, d.text) >= 0)
                {
                    Global.smm.AllText.count = (offset + 1); // offset: successful index value

                    // store table
                    Dictionary<int, int> t;
                    if (!tableData.TryGetValue(d.sec, out t)) // new sec
                    {
                        t = new Dictionary<int, int>();
                        tableData.Add(d.sec, t);
                    }
                    t[d.ms] = offset;
                }
            }
        }

        /// <summary>
        /// Publishes the table object itself to shared memory.
        /// </summary>
        public void WriteTextTable()
        {
            Global.smm.AllText.tableData = tableData;
        }

        /// <summary>
        /// Groups records by second and millisecond without writing them; a duplicate keeps the
        /// last text.
        /// </summary>
        public void CacheText()
        {
            if (jsonData == null)
                return;
            foreach (var d in jsonData)
            {
                // directory
                Dictionary<int, string> t;
                if (!tableCache.TryGetValue(d.sec, out t))
                {
                    t = new Dictionary<int, string>();
                    tableCache.Add(d.sec, t);
                }
                t[d.ms] = d.text;
            }
        }

        /// <summary>
        /// Writes the cached texts from index 0 in the dictionaries' enumeration order, advancing
        /// the index only on success. count is raised but never lowered. The entries are merged
        /// into tableData, replacing any index stored for the same key, and the table is then
        /// published.
        /// </summary>
        public void CacheTextWriteTable()
        {
            var index = 0;
            // first by second
            foreach (var sec in tableCache)
            {
                // then by millisecond
                foreach (var ms in sec.Value)
                {
                    if (Global.smm.AllText.text(index, ms.Value) >= 0)
                    {
                        if (Global.smm.AllText.count < (index + 1))
                            Global.smm.AllText.count = (index + 1); // index: successful write offset of json string

                        // directory
                        Dictionary<int, int> m;
                        if (!tableData.TryGetValue(sec.Key, out m))
                        {
                            m = new Dictionary<int, int>();
                            tableData.Add(sec.Key, m);
                        }
                        m[ms.Key] = index++;
                    }
                }
            }
            // flush table to memory
            WriteTextTable();
        }

        /// <summary>
        /// Reads back the first AllText.count strings, starting at index 0.
        /// </summary>
        public List<string> ReadText()
        {
            var textCount = Global.smm.AllText.count;
            var list = new List<string>();
            for (var i = 0; i < textCount; i++)
            {
                list.Add(Global.smm.AllText.text(i));
            }
            return list;
        }
    }
}
