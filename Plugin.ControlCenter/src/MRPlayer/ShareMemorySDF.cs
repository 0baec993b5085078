/*
 * Finds recorded sdf and sdfs files on disk, publishes them as a JSON playlist in
 * Global.smm.PlayListSD, and fills the shared text area with sensor records read from one file.
 * SearchFiles resolves SearchPath and fills SearchResult, WriteList serialises it, and ReadList
 * parses it back. A text pass opens a file with BeginFileText, calls NextFileText until it returns
 * false, and after each chunk uses either WriteText to store records at once or CacheText to
 * collect them for CacheTextWriteTable; EndFileText closes the file.
 */
using Plugin.SDK.HS_FileSystem;
using Plugin.SDK.HS_JSON;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace MRPlayer
{
    public class ShareMemorySDF
    {
        private SDFS sdfs = new SDFS();
        public struct ListInfo
        {
            public string file;
            public bool isProtected;
            public uint timestamp;
            public string date;
        }
        /// <summary>
        /// Null until SearchFiles succeeds; WriteList returns -1 while it is null.
        /// </summary>
        public List<ListInfo> SearchResult = null;
        public string SearchPath { get; set; }
        private ShareMemoryTextData[] jsonData;
        private Dictionary<uint/*seconds*/, Dictionary<int/*ms*/, int/*index*/>> tableData;
        /// <summary>
        /// Seconds-to-milliseconds-to-text buffer filled by CacheText; a repeated timestamp keeps
        /// only its latest text.
        /// </summary>
        private Dictionary<uint/*seconds*/, Dictionary<int/*ms*/, string/*text*/>> tableCache;

        /// <summary>
        /// Returns the root of the first removable drive that holds a file named by any of the tags
        /// at its top level, or an empty string when none does.
        /// </summary>
        private string GetTaggedDisk(params string[] tags)
        {
            DriveInfo[] drives = DriveInfo.GetDrives();
            foreach (DriveInfo di in drives)
            {
                if (di.DriveType == DriveType.Removable)
                {
                    foreach (string tag in tags)
                    {
                        if (File.Exists(Path.Combine(di.Name, tag)))
                            return di.Name;
                    }
                }
            }
            return string.Empty;
        }

        public bool SearchFiles()
        {
            // A missing or unset SearchPath is replaced by a tagged removable drive's root; with
            // neither, SearchResult is left as it was and false is returned.
            if (!Directory.Exists(this.SearchPath))
            {
                string[] tags = new string[] { "F134#81", "F134#61" };
                string drive = GetTaggedDisk(tags);
                if (string.IsNullOrEmpty(drive)) return false;
                this.SearchPath = drive;
            }
            SearchDirs();
            return true;
        }

        private void SearchDirs()
        {
            this.SearchResult = new List<ListInfo>();

            // The root scan only descends into date-named folders, so the event folder is not
            // reached there and is scanned separately as protected.
            SearchImpl(this.SearchPath, false);

            var eventPath = Path.Combine(this.SearchPath, "event");
            if (Directory.Exists(eventPath))
                SearchImpl(eventPath, true);

            SearchResult.Sort((x, y) => String.Compare(x.file, y.file));
        }

        private void SearchImpl(string path, bool isProtected)
        {
            string dateRegex = @"\d{4}-\d{2}-\d{2}";
            string timeRegex = @"\d{2}-\d{2}-\d{2}";
            // Names must contain a [DATE(...)TIME(...)] stamp, an optional _N suffix and an sdf or
            // sdfs extension; the pattern is not anchored, so it can match inside a longer name.
            string sdfsRegex = @"\[DATE\(" + dateRegex + @"\)TIME\(" + timeRegex + @"\)\](_[0-9]+)?.sdf[s]?";

            var dirs = new Queue<string>();

            dirs.Enqueue(path);

            // Breadth-first walk that descends only into subfolders whose names contain a date.
            while (dirs.Any())
            {
                var dir = new DirectoryInfo(dirs.Dequeue());

                dir.GetDirectories().Where(di => Regex.IsMatch(di.Name, dateRegex)).ToList()
                    .ForEach(di => dirs.Enqueue(di.FullName));

                dir.GetFiles().Where(fi => Regex.IsMatch(fi.Name, sdfsRegex, RegexOptions.IgnoreCase)).ToList()
                    .ForEach(fi =>
                    {
                        var sDate = Regex.Match(fi.Name, dateRegex).Value;
                        // Searched right to left because the yyyy-MM-dd date also contains a
                        // yy-MM-dd run that fits the time pattern, so a left-to-right search would
                        // take part of the date.
                        var sTime = Regex.Match(fi.Name, timeRegex, RegexOptions.RightToLeft).Value;
                        var dt = DateTime.ParseExact(sDate + "@" + sTime, "yyyy-MM-dd@HH-mm-ss", null);
                        // Seconds since the Unix epoch, counting the stamped time as if it were
                        // UTC because the parsed value carries no time zone.
                        uint timestamp = (uint)dt.Subtract(new DateTime(1970, 1, 1)).TotalSeconds;

                        this.SearchResult.Add(new ListInfo { file = fi.FullName, timestamp = timestamp, isProtected = isProtected, date = sDate });
                    });
            }
        }

        public int WriteList()
        {
            if (this.SearchResult == null) return -1;

            string json = PlaylistToJson();

            Global.smm.PlayListSD.json = json;

            return 0;
        }

        private string PlaylistToJson()
        {
            // Groups file paths by their date string, under events for protected entries and video
            // for the rest, alongside the search root.
            JsonInfo info = new JsonInfo();
            info.video = new Dictionary<string, List<string>>();
            info.events = new Dictionary<string, List<string>>();
            info.path = this.SearchPath;
            foreach (var r in this.SearchResult)
            {
                Dictionary<string, List<string>> dict = r.isProtected ? info.events : info.video;
                if (!dict.ContainsKey(r.date))
                    dict[r.date] = new List<string>();
                dict[r.date].Add(r.file);
            }
            return JSON.ObjectToJsonString(info);
        }

        public List<ListInfo> ReadList()
        {
            string json = Global.smm.PlayListSD.json;
            // Anything that isValidJson rejects yields an empty list.
            if (!JSON.isValidJson(json)) return new List<ListInfo>();
            JsonInfo info = JSON.JsonStringToObject<JsonInfo>(json);

            var video = info.video;
            var events = info.events;
            // Rebuilt entries carry only file, date and protection; the timestamp is not in the
            // JSON, so it stays 0.
            List<ListInfo> infoList = new List<ListInfo>();
            foreach (var p in video)
            {
                foreach (string f in p.Value)
                {
                    infoList.Add(new ListInfo { date = p.Key, isProtected = false, file = f });
                }
            }
            foreach (var p in events)
            {
                foreach (string f in p.Value)
                {
                    infoList.Add(new ListInfo { date = p.Key, isProtected = true, file = f });
                }
            }
            infoList.Sort((x, y) => String.Compare(x.file, y.file));
            return infoList;
        }

        private Dictionary<string, string> keysMap = null;

        private Dictionary<string, string> CreateKeysMap()
        {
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

        public int BeginFileText(string file)
        {
            // Opens the file and starts forward playback from position 0, then resets the shared
            // count and both tables for the new pass.
            this.sdfs.SDFS_Initial();
            this.sdfs.SDFS_OpenPlay(file);
            this.sdfs.SDFS_StartPlay(0, SDFS.PLAY_MODE.FORWARD_X1); /* SDFS_GetTextData() only works in play mode */

            Global.smm.AllText.count = 0;

            this.tableData = new Dictionary<uint, Dictionary<int, int>>();
            this.tableCache = new Dictionary<uint, Dictionary<int, string>>();

            return 0;
        }

        public int EndFileText()
        {
            // Only the cache is cleared; tableData is kept so it can still be published.
            this.tableCache.Clear();
            this.sdfs.SDFS_ClosePlay();
            this.sdfs.SDFS_Destroy();

            return 0;
        }

        public bool NextFileText()
        {
            /* text is set between SDFS_GetTextDataIncremental() calls
                     * so it must be used immediately.
                     * 
                     * however, empty string will be returned when either error
                     * or end of file reached.
                     */
            string fileText = this.sdfs.SDFS_GetTextDataIncremental();
            // Each call replaces jsonData, so the previous chunk must be written or cached before
            // the next call.
            if (string.IsNullOrEmpty(fileText)) return false;

            var keys = CreateKeysMap();
            var text = fileText.Split(new string[] { "\n", "\r\n" }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Split('|'));

            // Parsed exactly as in ShareMemoryHDD.NextFileText: KEY=value fields per line, lines
            // without an int UTC dropped, ms defaulting to 0.
            jsonData = text.Select(x =>
            {
                var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                foreach (string kv in x)
                {
                    var t = kv.Split(new char[] { '=' });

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
                // Appends after the records already stored in this pass and advances the count
                // only on a non-negative write result.
                int index = Global.smm.AllText.count;

                if (Global.smm.AllText.text(index, data.text) >= 0)
                {
                    Global.smm.AllText.count = index + 1;

                    if (!tableData.TryGetValue(data.sec, out var ms_index))
                    {
                        ms_index = new Dictionary<int, int>();
                        tableData.Add(data.sec, ms_index);
                    }

                    ms_index[data.ms] = index;
                }
            }
        }

        public void WriteTextTable()
        {
            Global.smm.AllText.tableData = this.tableData;
        }

        /// <summary>
        /// Collects the current chunk by timestamp instead of writing it, so a record repeated
        /// across chunks keeps only its latest text.
        /// </summary>
        public void CacheText()
        {
            if (this.jsonData == null) return;

            foreach (var data in this.jsonData)
            {
                if (!tableCache.TryGetValue(data.sec, out var ms_text))
                {
                    ms_text = new Dictionary<int, string>();
                    tableCache.Add(data.sec, ms_text);
                }

                ms_text[data.ms] = data.text;
            }
        }

        public void CacheTextWriteTable()
        {
            // Writes from slot 0 regardless of the current count, walking the cache in its
            // enumeration order.
            int index = 0;

            foreach (var sec_msText in tableCache)
            {
                foreach (var ms_text in sec_msText.Value)
                {
                    if (Global.smm.AllText.text(index, ms_text.Value) >= 0)
                    {
                        // The count is only raised, never lowered, so slots beyond the cache from
                        // an earlier WriteText stay counted.
                        if (Global.smm.AllText.count < index + 1)
                            Global.smm.AllText.count = index + 1;

                        if (!tableData.TryGetValue(sec_msText.Key, out var ms_index))
                        {
                            ms_index = new Dictionary<int, int>();
                            tableData.Add(sec_msText.Key, ms_index);
                        }

                        // The index moves on only after a successful write, so a failed text's
                        // slot is taken by the next one.
                        ms_index[ms_text.Key] = index++;
                    }
                }
            }

            // Publishes tableData, which also holds any entries from earlier WriteText calls of
            // this pass.
            WriteTextTable();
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

        /// <summary>
        /// Shape of the playlist JSON: search root plus date-keyed lists of file paths for video
        /// and events.
        /// </summary>
        private class JsonInfo
        {
            public string path;
            public Dictionary<string, List<string>> video;
            public Dictionary<string, List<string>> events;
        }
    }
}
