/*
 * Finds recording files named "[DATE(yyyy-MM-dd)TIME(HH-mm-ss)]" with an .sdf or .sdfs ending,
 * either under SearchPath or on a removable drive holding a marker file. The list is published as
 * JSON in Global.smm.PlayListSD, and ReadList turns it back into entries. A second path plays one
 * file through SDFS, converts its text records into JSON strings, stores them in consecutive
 * Global.smm.AllText slots, and builds a second-to-millisecond-to-slot table. The calls must come
 * in order: SearchFiles before WriteList, then BeginFileText, alternating NextFileText and
 * WriteText, WriteTextTable, and finally EndFileText.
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
        /// <summary>
        /// Shape of the shared JSON: the search root plus date-to-file lists, with normal files
        /// under video and protected files under events.
        /// </summary>
        private class JsonInfo
        {
            public string path;
            public Dictionary<string, List<string>> video;
            public Dictionary<string, List<string>> events;
        }

        /// <summary>
        /// timestamp is filled only by the search; entries built by ReadList leave it 0.
        /// </summary>
        public struct ListInfo
        {
            public string file;
            public bool isProtected;
            public uint timestamp;
            public string date;
        }

        public string SearchPath { get; set; }
        /// <summary>
        /// Updated by CheckParams from marker files, and left unchanged when none is found.
        /// </summary>
        public int MR430Model;
        public List<ListInfo> SearchResult;

        private SDFS sdfs = new SDFS();

        /// <summary>
        /// jsonData holds the records from the most recent NextFileText. tableData maps second,
        /// then millisecond, to a text slot.
        /// </summary>
        private ShareMemoryTextData[] jsonData;
        private Dictionary<uint, Dictionary<int, int>> tableData;

        public ShareMemorySDF()
        {
        }

        /// <summary>
        /// Returns the root of the first removable drive, in DriveInfo.GetDrives order, that holds
        /// any of the tag files, or an empty string when none does.
        /// </summary>
        private string GetTaggedDisk(params string[] tags)
        {
            foreach (DriveInfo drive in DriveInfo.GetDrives())
            {
                if (drive.DriveType == DriveType.Removable)
                {
                    foreach (string tag in tags)
                    {
                        if (File.Exists(Path.Combine(drive.Name, tag)))
                        {
                            return drive.Name;
                        }
                    }
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Falls back to a tagged drive only when SearchPath does not exist, and overwrites
        /// SearchPath with that drive's root. Returns false when no such drive exists.
        /// </summary>
        public bool SearchFiles()
        {

            if (!Directory.Exists(SearchPath))
            {
                string[] tags = new string[] { "F134#81", "F134#61" };

                string tagDisk = GetTaggedDisk(tags);
                if (string.IsNullOrEmpty(tagDisk))
                {
                    return false;
                }

                SearchPath = tagDisk;
            }

            SearchDirs();
            return true;
        }

        /// <summary>
        /// Builds a new list on each call. The event subfolder is searched separately and flagged
        /// protected. The main walk never enters it, because it descends only into folders whose
        /// names contain a date. Results are sorted by full path.
        /// </summary>
        private void SearchDirs()
        {
            SearchResult = new List<ListInfo>();

            SearchImpl(SearchPath, false);

            string eventPath = Path.Combine(SearchPath, "event");

            if (Directory.Exists(eventPath))
            {
                SearchImpl(eventPath, true);
            }

            SearchResult.Sort((ListInfo x, ListInfo y) => string.Compare(x.file, y.file));
        }

        private void SearchImpl(string path, bool isProtected)
        {
            string date = @"\d{4}-\d{2}-\d{2}";
            string time = @"\d{2}-\d{2}-\d{2}";
            // Not anchored, so the pattern can match anywhere in a file name; "_n" is an optional
            // numeric suffix.
            string sdfsRegex = "\\[DATE\\(" + date + "\\)TIME\\(" + time + "\\)\\](_[0-9]+)?.sdf[s]?";

            Queue<string> dirs = new Queue<string>();
            dirs.Enqueue(path);

            while (dirs.Any())
            {
                DirectoryInfo current = new DirectoryInfo(dirs.Dequeue());

                // Descends only into subfolders whose names contain a yyyy-MM-dd pattern somewhere
                // in them.
                current.GetDirectories()
                       .Where(di => Regex.IsMatch(di.Name, date))
                       .ToList()
                       .ForEach(di => dirs.Enqueue(di.FullName));

                current.GetFiles()
                       .Where(fi => Regex.IsMatch(fi.Name, sdfsRegex, RegexOptions.IgnoreCase))
                       .ToList()
                       .ForEach(fi =>
                       {
                           string strDate = Regex.Match(fi.Name, date).Value;
                           // The time is searched right to left because a yyyy-MM-dd date already
                           // contains a two-two-two digit run, which a left-to-right search would
                           // return instead of the TIME part.
                           string strTime = Regex.Match(fi.Name, time, RegexOptions.RightToLeft).Value;

                           // Digits that do not form a valid date or time make ParseExact throw.
                           DateTime dateTime = DateTime.ParseExact(strDate + "@" + strTime, "yyyy-MM-dd@HH-mm-ss", null);
                           // Seconds since 1970-01-01, with the file's own date and time used as
                           // is and no time zone applied.
                           uint timestamp = (uint)dateTime.Subtract(new DateTime(1970, 1, 1)).TotalSeconds;

                           ListInfo listInfo = new ListInfo();

                           listInfo.file = fi.FullName;
                           listInfo.timestamp = timestamp;
                           listInfo.isProtected = isProtected;
                           listInfo.date = strDate;

                           SearchResult.Add(listInfo);
                       });
            }
        }

        /// <summary>
        /// Returns -1 before any search has run; otherwise it replaces the shared JSON with the
        /// current result.
        /// </summary>
        public int WriteList()
        {
            if (SearchResult == null)
            {
                return -1;
            }

            string json = PlaylistToJson();

            Global.smm.PlayListSD.json = json;
            return 0;
        }

        private string PlaylistToJson()
        {
            JsonInfo jsonInfo = new JsonInfo();

            jsonInfo.video = new Dictionary<string, List<string>>();
            jsonInfo.events = new Dictionary<string, List<string>>();

            jsonInfo.path = SearchPath;

            foreach (ListInfo atom in SearchResult)
            {
                // Entries found under the event folder are stored under events, all others under
                // video, each keyed by date.
                Dictionary<string, List<string>> used = atom.isProtected ? jsonInfo.events : jsonInfo.video;
                
                if (!used.ContainsKey(atom.date))
                {
                    used[atom.date] = new List<string>();
                }

                used[atom.date].Add(atom.file);
            }

            return JSON.ObjectToJsonString(jsonInfo);
        }

        /// <summary>
        /// Every marker is checked in turn and later checks override earlier ones, so when the
        /// markers for 0 and 55 both exist the result is 55. Nothing changes when no marker is
        /// found.
        /// </summary>
        private void CheckParams(string path)
        {
            int newModel = -1;

            if (File.Exists(Path.Combine(path, "F134#81")))
            {
                newModel = 0;
            }

            if (File.Exists(Path.Combine(path, "F134#61")))
            {
                newModel = 1;
            }

            if (File.Exists(Path.Combine(path, "F134#52")))
            {
                newModel = 2;
            }

            if (File.Exists(Path.Combine(path, "F134#53")))
            {
                newModel = 3;
            }

            if (File.Exists(Path.Combine(path, "F134#43")))
            {
                newModel = 4;
            }

            if (File.Exists(Path.Combine(path, "F134#54")))
            {
                newModel = 54;
            }

            if (File.Exists(Path.Combine(path, "F134#55")))
            {
                newModel = 55;
            }

            if (newModel > -1)
            {
                MR430Model = newModel;
            }

        }

        /// <summary>
        /// Returns an empty list when the shared string is not valid JSON. As a side effect it
        /// refreshes MR430Model from markers in the stored path. The combined list is sorted by
        /// file path, the same way SearchDirs sorts.
        /// </summary>
        public List<ListInfo> ReadList()
        {
            string json = Global.smm.PlayListSD.json;

            if (!JSON.isValidJson(json))
            {
                return new List<ListInfo>();
            }

            JsonInfo jsonInfo = JSON.JsonStringToObject<JsonInfo>(json);

            var video = jsonInfo.video;
            var events = jsonInfo.events;

            List<ListInfo> result = new List<ListInfo>();

            foreach (var item in video)
            {
                foreach (string path in item.Value)
                {
                    ListInfo info = new ListInfo();
                    info.date = item.Key;
                    info.isProtected = false;
                    info.file = path;

                    result.Add(info);
                }
            }
            foreach (var item in events)
            {
                foreach (string path in item.Value)
                {
                    ListInfo info = new ListInfo();
                    info.date = item.Key;
                    info.isProtected = true;
                    info.file = path;

                    result.Add(info);
                }
            }

            CheckParams(jsonInfo.path);

            result.Sort((ListInfo x, ListInfo y) => string.Compare(x.file, y.file));
            return result;
        }

        /// <summary>
        /// Return values from SDFS are not checked, and the method always returns 0. Playback
        /// starts at 0 going forward at normal speed.
        /// </summary>
        public int BeginFileText(string file)
        {
            sdfs.SDFS_Initial();
            sdfs.SDFS_OpenPlay(file);
            sdfs.SDFS_StartPlay(0, SDFS.PLAY_MODE.FORWARD_X1);

            // tableData starts here, so WriteText fails unless BeginFileText has run first. Text is
            // written from slot 0 on, in a new table, for each file.
            Global.smm.AllText.count = 0;
            tableData = new Dictionary<uint, Dictionary<int, int>>();

            return 0;
        }

        /// <summary>
        /// Closes playback and releases SDFS; call this after the last NextFileText.
        /// </summary>
        public int EndFileText()
        {
            sdfs.SDFS_ClosePlay();
            sdfs.SDFS_Destroy();

            return 0;
        }

        /// <summary>
        /// Fetches the next batch of text and returns false when nothing more comes. Each line is
        /// one record of '|'-separated key=value items. Items with unknown keys or more than one
        /// '=' are dropped, and a record is kept only if its UTC value parses as an int. jsonData
        /// is replaced on every call, so WriteText must run before the next call or those records
        /// are lost.
        /// </summary>
        public bool NextFileText()
        {
            string strData = sdfs.SDFS_GetTextDataIncremental();
            if (string.IsNullOrEmpty(strData))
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

            string[] splitLine = strData.Split(new string[] { "\n", "\r\n" }, StringSplitOptions.RemoveEmptyEntries);

            List<Dictionary<string, string>> dicData = new List<Dictionary<string, string>>();
            foreach (string objectData in splitLine)
            {
                Dictionary<string, string> atom = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (string item in objectData.Split('|'))
                {
                    string[] split = item.Split('=');
                    if (split.Length == 2)
                    {
                        if (keys.ContainsKey(split[0]))
                        {
                            atom[keys[split[0]]] = split[1];
                        }
                    }
                }
                int utc;
                if (atom.ContainsKey(keys["UTC"]) && int.TryParse(atom[keys["UTC"]], out utc))
                {
                    dicData.Add(atom);
                }
            }

            jsonData = dicData
                .Select((Dictionary<string, string> d) =>
                {
                    // ms stays 0 when msUTC is missing or is not a number.
                    int ms = 0;
                    string msTryValue;
                    if (d.TryGetValue(keys["msUTC"], out msTryValue))
                    {
                        int.TryParse(msTryValue, out ms);
                    }

                    uint sec = uint.Parse(d[keys["UTC"]]);
                    // Produces a JSON object with the renamed keys, so "UTC=100|GX=3" becomes
                    // utc_sec "100" and g_sensor_x "3", with the values kept as strings.
                    string text = JSON.ObjectToJsonString(d);
                    return new ShareMemoryTextData { text = text, sec = sec, ms = ms };
                })
                .ToArray();

            return true;
        }

        /// <summary>
        /// Records (100,0), (100,500) and (101,0) written from an empty state go into slots 0, 1
        /// and 2, and the table becomes {100:{0:0, 500:1}, 101:{0:2}}. A repeated second and
        /// millisecond pair points to the later slot.
        /// </summary>
        public void WriteText()
        {
            if (jsonData == null)
            {
                return;
            }

            // Each call appends after the slots of the earlier calls.
            foreach (var atom in jsonData)
            {
                int last = Global.smm.AllText.count;
                Global.smm.AllText.text(last, atom.text);
                Global.smm.AllText.count = last + 1;

                Dictionary<int, int> msTable;
                if (!tableData.TryGetValue(atom.sec, out msTable))
                {
                    msTable = new Dictionary<int, int>();
                    tableData.Add(atom.sec, msTable);
                }
                msTable[atom.ms] = last;
            }
        }

        /// <summary>
        /// Publishes the table built so far; call it after the last WriteText.
        /// </summary>
        public void WriteTextTable()
        {
            Global.smm.AllText.tableData = tableData;
        }

        /// <summary>
        /// Reads slots 0 to count-1 in order, which is the order WriteText stored them.
        /// </summary>
        public List<string> ReadText()
        {
            List<string> texts = new List<string>();

            int count = Global.smm.AllText.count;
            for (int i = 0; i < count; i++)
            {
                texts.Add(Global.smm.AllText.text(i));
            }
            return texts;
        }
    }
}
