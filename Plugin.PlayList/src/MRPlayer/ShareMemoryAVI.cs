/*
 * Finds recorded video files under a root folder, publishes them as a JSON playlist in the shared
 * PlayListAVI slot, and reads that playlist back with date, time and channel taken from each file
 * name. A second path extracts the text track of one file: BeginFileText opens the source and
 * resets the shared text count and the lookup table, each NextFileText reads the next batch of
 * blocks and parses it into JSON records, WriteText appends those records to the shared AllText
 * store, WriteTextTable publishes the second-to-millisecond index, and EndFileText closes the
 * source.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Plugin.SDK.HS_JSON;

namespace MRPlayer
{
    public class ShareMemoryAVI
    {
        /// <summary>
        /// Null until SearchFiles succeeds; WriteList returns -1 while it is null.
        /// </summary>
        public List<ListInfo> SearchResult;
        private AVISource avis;
        private ShareMemoryTextData[] jsonData;
        /// <summary>
        /// Maps a record's UTC second to its millisecond values, each pointing at the record's
        /// index in the shared AllText store.
        /// </summary>
        private Dictionary<uint, Dictionary<int, int>> tableData;
        /// <summary>
        /// Next block number for ReadFileTextBlocks; BeginFileText sets it to 1 and each block read
        /// moves it on by one.
        /// </summary>
        private int xSecBlock;

        public string SearchPath { get; set; }

        /// <summary>
        /// A missing root folder returns false and leaves any earlier result untouched; otherwise
        /// the result is rebuilt and sorted by full path with culture-sensitive string comparison.
        /// </summary>
        public bool SearchFiles()
        {
            if (!Directory.Exists(SearchPath))
            {
                return false;
            }
            SearchResult = new List<ListInfo>();
            SearchImpl(SearchPath);
            SearchResult.Sort((x, y) => string.Compare(x.file, y.file));
            return true;
        }

        private void SearchImpl(string path)
        {
            // The unescaped '.' matches any separator character, so the date and time parts of a
            // name can use dashes, dots or other characters.
            string datePattern = @"\d{4}.\d{2}.\d{2}";
            string timePattern = @"\d{2}.\d{2}.\d{2}";
            // Two name forms are accepted: a bracketed DATE(...)TIME(...) prefix before CHnn, or a
            // start-end range of date_time pairs before CHnn, each ending in .avi or .dat with any
            // letter case.
            string bracketPattern = @"\[DATE\(" + datePattern + @"\)TIME\(" + timePattern + @"\)\]CH\d{2}.(avi|dat)$";
            string rangePattern = datePattern + "_" + timePattern + "-" + datePattern + "_" + timePattern + @"-CH\d{2}.(avi|dat)$";
            Queue<string> dirs = new Queue<string>();
            dirs.Enqueue(path);
            // The walk is breadth-first through a queue, and the root folder is scanned whatever
            // its name.
            while (dirs.Any())
            {
                DirectoryInfo dir = new DirectoryInfo(dirs.Dequeue());
                // Only subfolders whose names contain a date-shaped match are queued, so other
                // folders are never searched.
                dir.GetDirectories()
                    .Where(di => Regex.IsMatch(di.Name, datePattern))
                    .ToList()
                    .ForEach(di => dirs.Enqueue(di.FullName));
                FileInfo[] files = dir.GetFiles()
                    .Where(fi => Regex.IsMatch(fi.Name, bracketPattern, RegexOptions.IgnoreCase) || Regex.IsMatch(fi.Name, rangePattern, RegexOptions.IgnoreCase))
                    .ToArray();
                foreach (FileInfo fi in files)
                {
                    // Events come from a .log file with the same base name beside the media file;
                    // when it is missing, events stay null.
                    string logFile = Path.ChangeExtension(fi.FullName, "log");
                    string[] events = GetEvents(logFile);
                    // Every non-digit, non-dash character in the matched date becomes a dash, so
                    // the date fits the "yyyy-MM-dd" part of the parse format.
                    string date = Regex.Replace(Regex.Match(fi.Name, datePattern).Value, @"[^-\d]", "-");
                    // The lookahead takes a time followed either by ")]" or by "-" and four
                    // digits; in the range form that is the start time, because the end time is
                    // followed by "-CH" instead.
                    string time = Regex.Replace(Regex.Match(fi.Name, timePattern + @"(?=\)]|-\d{4})").Value, @"[^-\d]", "-");
                    DateTime dateTime = DateTime.ParseExact(date + "@" + time, "yyyy-MM-dd@HH-mm-ss", null);
                    // The parsed wall-clock time is counted as seconds from the Unix epoch with no
                    // time-zone conversion.
                    long timestamp = (long)dateTime.Subtract(new DateTime(1970, 1, 1)).TotalSeconds;
                    ListInfo info = new ListInfo();
                    info.dir = Path.GetDirectoryName(fi.FullName);
                    info.file = fi.FullName;
                    info.events = events;
                    info.timestamp = timestamp;
                    SearchResult.Add(info);
                }
            }
        }

        /// <summary>
        /// Every "mode=N" value in the log is OR-ed together, and each set bit from the lowest
        /// upward selects the event name at the same position; bits past the eighth are ignored.
        /// </summary>
        private string[] GetEvents(string logFile)
        {
            if (!File.Exists(logFile))
            {
                return null;
            }
            int mode = 0;
            foreach (string line in File.ReadLines(logFile))
            {
                Match match = Regex.Match(line, "mode=[0-9]+", RegexOptions.IgnoreCase);
                if (match.Success)
                {
                    int value = int.Parse(match.Value.Split('=').Last());
                    mode |= value;
                }
            }
            List<string> events = new List<string>();
            string[] eventNames = new string[] { "PANIC", "G-Sensor", "HDD ERROR", "ALARM IN", "MIRROR", "MOTION", "SPEED", "VLOSS" };
            // Example: lines with mode=5 and mode=2 give 7, binary "111", reversed to bits 1,1,1,
            // which yield PANIC, G-Sensor and HDD ERROR.
            int[] bits = Convert.ToString(mode, 2)
                .Reverse()
                .Select(bit => int.Parse(bit.ToString()))
                .Take(eventNames.Length)
                .ToArray();
            for (int i = 0; i < bits.Length; i++)
            {
                if (bits[i] == 1)
                {
                    events.Add(eventNames[i]);
                }
            }
            // A log with no mode lines or only zero values returns null rather than an empty
            // array.
            if (!events.Any())
            {
                return null;
            }
            return events.ToArray();
        }

        public int WriteList()
        {
            if (SearchResult == null)
            {
                return -1;
            }
            string json = PlaylistToJson();
            Global.smm.PlayListAVI.json = json;
            return 0;
        }

        /// <summary>
        /// Only the search root, the file paths and the events are written; nothing found yields an
        /// empty string.
        /// </summary>
        private string PlaylistToJson()
        {
            if (SearchResult.Count == 0)
            {
                return string.Empty;
            }
            JsonInfo info = new JsonInfo();
            info.files = new List<JsonInfo.FilesField>();
            info.path = SearchPath;
            foreach (ListInfo item in SearchResult)
            {
                JsonInfo.FilesField field = new JsonInfo.FilesField();
                field.name = item.file;
                field.events = item.events;
                info.files.Add(field);
            }
            return JSON.ObjectToJsonString<JsonInfo>(info);
        }

        /// <summary>
        /// Parses the shared playlist JSON and returns an empty list when that text is not valid
        /// JSON, including the empty string written for an empty search.
        /// </summary>
        public List<ListInfo> ReadList()
        {
            string json = Global.smm.PlayListAVI.json;
            if (!JSON.isValidJson(json))
            {
                return new List<ListInfo>();
            }
            JsonInfo info = JSON.JsonStringToObject<JsonInfo>(json);
            List<ListInfo> result = new List<ListInfo>();
            foreach (JsonInfo.FilesField field in info.files)
            {
                string fileName = Path.GetFileName(field.name);
                string[] events = field.events;
                // Entries whose file name has no "CH" followed by digits are skipped; the digits
                // after "CH" give the channel number.
                Match channelMatch = Regex.Match(fileName, "CH[0-9]+", RegexOptions.IgnoreCase);
                if (channelMatch.Success)
                {
                    string datePattern = @"\d{4}.\d{2}.\d{2}";
                    string timePattern = @"\d{2}.\d{2}.\d{2}";
                    int channel = int.Parse(channelMatch.Value.Substring(2));
                    string date = Regex.Replace(Regex.Match(fileName, datePattern).Value, @"[^-\d]", "-");
                    string time = Regex.Replace(Regex.Match(fileName, timePattern + @"(?=\)]|-\d{4})").Value, @"[^-\d]", "-");
                    DateTime dateTime = DateTime.ParseExact(date + "@" + time, "yyyy-MM-dd@HH-mm-ss", null);
                    long timestamp = (long)dateTime.Subtract(new DateTime(1970, 1, 1)).TotalSeconds;
                    ListInfo item = new ListInfo();
                    // Here dir is the search root stored in the JSON, whereas SearchImpl stores
                    // each file's own folder.
                    item.dir = info.path;
                    item.file = field.name;
                    item.events = events;
                    item.timestamp = timestamp;
                    item.date = date;
                    item.time = time;
                    item.channel = channel;
                    result.Add(item);
                }
            }
            return result;
        }

        /// <summary>
        /// Must be called before NextFileText and WriteText; it resets the shared text count to 0
        /// and starts a new lookup table, so any earlier text in the shared store is overwritten.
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
            return 0;
        }

        public int EndFileText()
        {
            avis.Close();
            avis.Destroy();
            return 0;
        }

        /// <summary>
        /// Returns false when no block text could be read, which ends the caller's loop; jsonData
        /// is replaced only on success.
        /// </summary>
        public bool NextFileText()
        {
            string text = ReadFileTextBlocks();
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }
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
            // Each line holds "key=value" pairs split by '|'; a pair is kept only when it has
            // exactly one '=' and a known key, which is matched in any case and renamed to its
            // JSON name.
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
                // Lines without an integer UTC value are dropped. Example:
                // "UTC=100|msUTC=250|GX=1|FOO=2" keeps utc_sec 100, utc_ms 250 and g_sensor_x 1.
                if (record.ContainsKey(keys["UTC"]) && int.TryParse(record[keys["UTC"]], out utc))
                {
                    records.Add(record);
                }
            }
            // A missing or unparsable millisecond value leaves ms at 0, because int.TryParse
            // writes 0 on failure.
            jsonData = records.Select(d =>
            {
                int ms = 0;
                string msText;
                if (d.TryGetValue(keys["msUTC"], out msText))
                {
                    int.TryParse(msText, out ms);
                }
                uint sec = uint.Parse(d[keys["UTC"]]);
                string json = JSON.ObjectToJsonString<Dictionary<string, string>>(d);
                return new ShareMemoryTextData { text = json, sec = sec, ms = ms };
            }).ToArray();
            return true;
        }

        /// <summary>
        /// Joins the text of one frame from each block on the first channel, one line per block,
        /// and stops early when seeking or reading fails.
        /// </summary>
        private string ReadFileTextBlocks()
        {
            StringBuilder builder = new StringBuilder();
            int channel = avis.FirstChannel;
            // At most 50 blocks are read per call, starting at the current xSecBlock, which
            // advances past each block read.
            for (int i = 0; i < 50; i++)
            {
                FrameData frame;
                if (avis.GotoXSecBlock(channel, xSecBlock) == -1 || avis.GetNextFrame(channel, out frame) == -1)
                {
                    break;
                }
                builder.AppendLine(frame.text);
                xSecBlock++;
            }
            return builder.ToString();
        }

        /// <summary>
        /// Each record is written at the current shared count, which then grows by one, so records
        /// from successive calls follow each other in the store.
        /// </summary>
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
                // A second record with the same second and millisecond replaces the earlier index
                // in the table, though both texts stay in the store.
                msTable[data.ms] = index;
            }
        }

        /// <summary>
        /// Publishes the table built up by WriteText; it is meant to run after the last WriteText
        /// call.
        /// </summary>
        public void WriteTextTable()
        {
            Global.smm.AllText.tableData = tableData;
        }

        /// <summary>
        /// Returns every text in the shared store from index 0 up to the current count, in write
        /// order.
        /// </summary>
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

        public struct ListInfo
        {
            public string dir;
            public string file;
            public long timestamp;
            public string[] events;
            public string date;
            public string time;
            public int channel;
        }
    }
}
