/*
 * Tests the play list form from the hub's side, plus the play list's readers for recordings.
 * WithPlayList starts a PipeServer on the command-center pipe, shows the form, and checks its
 * CMD_REGISTERED message before running a test body. OnHub takes the pipeID from the connect
 * message and queues every JSON object the form sends into fromList. Next pumps the WinForms loop
 * until one is queued, so all assertions run on the test thread. The other tests call
 * ShareMemoryAVI, ShareMemorySDF and AVISource.ReadPlayTime directly on recordings written into
 * temporary folders.
 */
extern alias PlayList;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using BrightIdeasSoftware;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Plugin.SDK.HS_FileSystem;
using Plugin.SDK.HS_IPC.Pipe;
using Xunit;
using PlayListForm = PlayList::Plugin.PlayList.PluginForm;
using PlayListGlobal = PlayList::MRPlayer.Global;
using ShareMemoryAVI = PlayList::MRPlayer.ShareMemoryAVI;
using ShareMemorySDF = PlayList::MRPlayer.ShareMemorySDF;
using SourceInfo = PlayList::MRPlayer.SourceInfo;

namespace MRPlayer2.Tests
{
    // 002 play list (Plugin.PlayList): the form as the hub drives it over _PIPE_CMD_CENTER_
    [Collection("_PIPE_CMD_CENTER_")]
    public class PlayListTests
    {
        /// <summary>
        /// Filled by OnHub and drained by Next; the concurrent queue lets the pipe callback and the
        /// pumping test thread share it.
        /// </summary>
        readonly ConcurrentQueue<JObject> fromList = new ConcurrentQueue<JObject>();
        /// <summary>
        /// Set from the "pipeID" field of the PIPE_CONNECT message. Every hub.SendMessage to the
        /// form uses it, so it must be set before the first command; WithPlayList first waits for
        /// CMD_REGISTERED, which comes after the connect.
        /// </summary>
        int pipeID;

        // vstest on Mono gives the test AppDomain a base directory without the trailing '/' that a
        // program's own domain has; the plugins append "plugins\..." to it, so it is put back.
        static void Pump(Func<bool> done, string what)
        {
            // Uses a wall-clock deadline of 15 s. DoEvents lets the form handle its UI and pipe
            // work while this thread waits. On timeout the assertion fails with "timed out waiting
            // for" plus the description.
            DateTime end = DateTime.Now.AddSeconds(15);
            while (!done())
            {
                Assert.True(DateTime.Now < end, "timed out waiting for " + what);
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        // the byte-mode pipe may deliver two messages in one read
        void OnHub(PipeServer.PIPE_STATUS status, string message)
        {
            // The connect message is itself JSON carrying the connection's pipeID.
            if (status == PipeServer.PIPE_STATUS.PIPE_CONNECT)
                pipeID = (int)JObject.Parse(message)["pipeID"];
            // Only message payloads are queued; connect and other statuses stop here.
            if (status != PipeServer.PIPE_STATUS.PIPE_GET_MESSAGE)
                return;
            // SupportMultipleContent makes the reader continue past the end of the first JSON
            // object. A read holding two objects back to back therefore enqueues both, with
            // JObject.Load consuming one object per loop.
            var reader = new JsonTextReader(new StringReader(message)) { SupportMultipleContent = true };
            while (reader.Read())
                fromList.Enqueue(JObject.Load(reader));
        }

        /// <summary>
        /// Returns the oldest queued message and waits up to 15 s through Pump. o is assigned by
        /// TryDequeue inside the lambda.
        /// </summary>
        JObject Next()
        {
            JObject o = null;
            Pump(() => fromList.TryDequeue(out o), "a message from the play list");
            return o;
        }

        /// <summary>
        /// Creates an empty recording file. When log is given, it also writes a sibling with the
        /// .log extension, so "...CH01.avi" gets "...CH01.log". The AVI test uses these log lines
        /// ("mode=1", "mode=2") as the source of a clip's event tags.
        /// </summary>
        static void Touch(string dir, string name, string log = null)
        {
            Directory.CreateDirectory(dir);
            File.WriteAllBytes(Path.Combine(dir, name), new byte[0]);
            if (log != null)
                File.WriteAllText(Path.Combine(dir, Path.ChangeExtension(name, "log")), log);
        }

        /// <summary>
        /// Selects the model first, then invokes the protected Control.OnMouseDoubleClick through
        /// reflection. This runs the tree's double-click handling without a real mouse, with a left
        /// button, two clicks, at 0,0.
        /// </summary>
        static void DoubleClick(TreeListView tree, object model)
        {
            tree.SelectedObject = model;
            typeof(Control).GetMethod("OnMouseDoubleClick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .Invoke(tree, new object[] { new MouseEventArgs(MouseButtons.Left, 2, 0, 0, 0) });
        }

        // the hub on _PIPE_CMD_CENTER_ and the play list form, registered
        void WithPlayList(Action<PipeServer, PlayListForm> test)
        {
            // The hub is started before the form is shown, because the registration is awaited
            // right after Show. The number 10 is passed through to PipeServer.Start as given.
            var hub = new PipeServer();
            hub.Start("_PIPE_CMD_CENTER_", 10, OnHub);
            var form = new PlayListForm();
            try
            {
                form.Show();
                JObject reg = Next();
                Assert.Equal("CMD_REGISTERED", (string)reg["cmd"]);
                Assert.Equal("@PlayList", (string)reg["name"]);
                // The form must list CMD_OPEN among the commands it receives, or the tests below
                // could not open a list.
                Assert.Contains("CMD_OPEN", reg["recvcmd"].Values<string>());
                test(hub, form);
            }
            finally
            {
                // Runs even when an assertion throws: the form is closed first, then the hub is
                // stopped.
                form.Close();
                hub.Stop();
            }
        }

        [Fact]
        public void OpenAviListsClipsAndNextPrevWalkAcrossDates()
        {
            // Uses a unique temporary root with two date folders. The first folder holds a
            // two-channel clip with one timestamp and three files with logs 3 s and 6 s apart. The
            // second folder holds a single file.
            string root = Path.Combine(Path.GetTempPath(), "playlist_" + Guid.NewGuid().ToString("N"));
            string day1 = Path.Combine(root, "2024-01-05"), day2 = Path.Combine(root, "2024-01-06");
            Touch(day1, "[DATE(2024.01.05)TIME(13.45.00)]CH01.avi");
            Touch(day1, "[DATE(2024.01.05)TIME(13.45.00)]CH02.avi");
            Touch(day1, "[DATE(2024.01.05)TIME(13.50.00)]CH01.avi", "mode=1\n");
            Touch(day1, "[DATE(2024.01.05)TIME(13.50.03)]CH02.avi", "mode=2\n");
            Touch(day1, "[DATE(2024.01.05)TIME(13.50.09)]CH01.avi", "mode=1\n");
            Touch(day2, "[DATE(2024.01.06)TIME(08.00.00)]CH01.avi");
            try
            {
                // the player writes the AVI folder's list into SM_PlayListAVI
                var avi = new ShareMemoryAVI { SearchPath = root };
                // Scans root and writes the list; the test requires WriteList to return 0.
                Assert.True(avi.SearchFiles());
                Assert.Equal(0, avi.WriteList());

                WithPlayList((hub, form) =>
                {
                    var tree = (TreeListView)form.Controls.Find("olvBase", true).Single();
                    // CMD_OPEN with type avi makes the form load that list; the Pump waits until
                    // the tree has any root.
                    hub.SendMessage(pipeID, "{\"cmd\":\"CMD_OPEN\",\"type\":\"avi\"}");
                    Pump(() => tree.Roots.Cast<object>().Any(), "the AVI list");

                    OLVColumn col = tree.GetColumn(0);
                    var roots = tree.Roots.Cast<object>().ToList();
                    // Expects one root per date folder, in folder order, formatted with slashes.
                    Assert.Equal(new[] { "2024/01/05", "2024/01/06" }, roots.Select(col.GetStringValue));
                    var clips = roots.SelectMany(r => tree.GetChildren(r).Cast<object>()).ToList();
                    // same timestamp: one clip of both channels; events within 5 s join, 6 s later starts a new clip
                    Assert.Equal(new[] { "13:45:00", "13:50:00 [PANIC,G-Sensor]", "13:50:09 [PANIC]", "08:00:00" }, clips.Select(col.GetStringValue));

                    // double-click a clip: stop, then start it with every channel file, full path
                    tree.Expand(roots[0]);
                    // The expected reply is CMD_STOP, then CMD_START with every channel's full
                    // path joined by "&&" in channel order.
                    DoubleClick(tree, clips[0]);
                    Assert.Equal("CMD_STOP", (string)Next()["cmd"]);
                    JObject start = Next();
                    Assert.Equal("CMD_START", (string)start["cmd"]);
                    Assert.Equal("avi", (string)start["type"]);
                    Assert.Equal(Path.Combine(day1, "[DATE(2024.01.05)TIME(13.45.00)]CH01.avi") + "&&" + Path.Combine(day1, "[DATE(2024.01.05)TIME(13.45.00)]CH02.avi"), (string)start["file"]);

                    // Sends a bare command and returns what the form answered. For CMD_START it
                    // returns the file name of the first channel: splitting "a&&b" on '&' gives
                    // "a", "", "b", and index 0 is the first path. For anything else it returns
                    // the command name.
                    Func<string, string> step = cmd =>
                    {
                        hub.SendMessage(pipeID, "{\"cmd\":\"" + cmd + "\"}");
                        JObject o = Next();
                        return (string)o["cmd"] == "CMD_START" ? Path.GetFileName(((string)o["file"]).Split('&')[0]) : (string)o["cmd"];
                    };
                    // Walks the clips in tree order. The 13:50:03 CH02 file is not a step of its
                    // own because it belongs to the 13:50:00 clip.
                    Assert.Equal("[DATE(2024.01.05)TIME(13.50.00)]CH01.avi", step("CMD_NEXT"));
                    Assert.Equal("[DATE(2024.01.05)TIME(13.50.09)]CH01.avi", step("CMD_NEXT"));
                    // The last NEXT crosses from the first date root into the second.
                    Assert.Equal("[DATE(2024.01.06)TIME(08.00.00)]CH01.avi", step("CMD_NEXT"));
                    // The tree selection follows the clip being played.
                    Assert.Same(clips[3], tree.SelectedObject);
                    Assert.Equal("[DATE(2024.01.05)TIME(13.50.09)]CH01.avi", step("CMD_PREV"));
                    Assert.Equal("[DATE(2024.01.05)TIME(13.50.00)]CH01.avi", step("CMD_PREV"));
                    Assert.Equal("[DATE(2024.01.05)TIME(13.45.00)]CH01.avi", step("CMD_PREV"));
                    // PREV on the first clip answers with CMD_STOP instead of wrapping around to
                    // the last clip.
                    Assert.Equal("CMD_STOP", step("CMD_PREV"));

                    DoubleClick(tree, clips[3]);
                    Assert.Equal("CMD_STOP", (string)Next()["cmd"]);
                    Assert.Equal("CMD_START", (string)Next()["cmd"]);
                    // NEXT from the last clip likewise answers CMD_STOP.
                    Assert.Equal("CMD_STOP", step("CMD_NEXT"));
                });
            }
            finally
            {
                // Removes the temporary tree even when the test fails.
                Directory.Delete(root, true);
            }
        }

        [Fact]
        public void ConfigReloadTranslatesTitleAndFallsBackToEnglish()
        {
            // This is the plugin's language folder under the test domain's base directory. A file
            // for the code "ts-TS" is written there with a single translation.
            string lang = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "plugins", "Plugin.PlayList", "Language");
            string partial = Path.Combine(lang, "ts-TS.txt");
            File.WriteAllText(partial, "Play list=Playlist (ts)\n");
            try
            {
                WithPlayList((hub, form) =>
                {
                    var tree = (TreeListView)form.Controls.Find("olvBase", true).Single();
                    // Before any reload the title is the English text.
                    Assert.Equal("Play list", form.Text);
                    // Writes the config JSON (DaylightSaving plus LanguageCode) into shared
                    // memory, sends CMD_CFGRELOAD, and waits for the title to change. Because it
                    // waits for a change, each call needs a language whose title differs from the
                    // current one; otherwise it times out after 15 s.
                    Func<string, string> reload = code =>
                    {
                        PlayListGlobal.smm.Config.json = "{\"System\":{\"DaylightSaving\":false},\"LanguageCode\":\"" + code + "\"}";
                        hub.SendMessage(pipeID, "{\"cmd\":\"CMD_CFGRELOAD\"}");
                        string before = form.Text;
                        Pump(() => form.Text != before, "the new title");
                        return form.Text;
                    };
                    // the shipped language file
                    Assert.Equal("播放清單", reload("zh-TW"));
                    // Column headers are translated as well as the title.
                    Assert.Equal("日期/時間", tree.GetColumn(0).Text);
                    // a file without "Date/Time": that text stays English
                    Assert.Equal("Playlist (ts)", reload("ts-TS"));
                    // "Date/Time" is missing from the partial file, so the header returns to
                    // English rather than keeping the previous translation.
                    Assert.Equal("Date/Time", tree.GetColumn(0).Text);
                });
            }
            finally
            {
                // Deletes the partial language file so it does not stay in the plugin's folder.
                File.Delete(partial);
            }
        }

        // n frames of the clip through MRAVI's writer, frame k followed by the text lines lines(k)
        static void WriteClip(string path, int n, Func<int, IEnumerable<string>> lines)
        {
            // Calls run in order: Init before SetFourccWriter and OpenWriter, and CloseWriter
            // before Destroy. Frames are 320x240 at RecordingMaker.Fps. n may not exceed the
            // number of frames in RecordingMaker.Frames().
            var avi = new MRAVI();
            avi.MRAVI_Init();
            avi.MRAVI_SetFourccWriter("H264");
            avi.MRAVI_OpenWriter(path, 320, 240, RecordingMaker.Fps, false, true);
            for (int k = 0; k < n; k++)
            {
                // Each frame's key flag comes from RecordingMaker.IsKey. Text lines are added
                // after their frame.
                byte[] frame = RecordingMaker.Frames()[k];
                avi.MRAVI_AddFrameWriter(frame, frame.Length, RecordingMaker.IsKey(frame));
                foreach (string line in lines(k))
                    avi.MRAVI_AddTextWriter(Encoding.UTF8.GetBytes(line));
            }
            avi.MRAVI_CloseWriter();
            avi.MRAVI_Destroy();
        }

        [Fact]
        public void AviTextAndPlayTimeReadTheChannelsTaggedInTheFileNames()
        {
            // A fixed start second used for the file names and the text stamps.
            const uint start = 1704167998;
            // "ch" in the folder's name; channel 9 is past the eight read; channel 2 is 1 s long, 1 s later
            string dir = RecordingMaker.TempDir("archive_");
            // Channel 1 and channel 9 start at start, and channel 2 at start + 1; the names come
            // from RecordingMaker.Name.
            string ch1 = Path.Combine(dir, RecordingMaker.Name(start, 1)), ch2 = Path.Combine(dir, RecordingMaker.Name(start + 1, 2)), ch9 = Path.Combine(dir, RecordingMaker.Name(start, 9));
            RecordingMaker.WriteAvi(ch1, start);
            RecordingMaker.WriteAvi(ch9, start);
            // Fps frames make channel 2 one second long. Only frame 0 carries a text line, stamped
            // start + 1.
            WriteClip(ch2, RecordingMaker.Fps, k => k == 0 ? new[] { RecordingMaker.Text(start + 1, 0) } : new string[0]);
            try
            {
                var avi = new ShareMemoryAVI();
                // Passes channels 1 and 9 joined by "&&"; BeginFileText must return 0. WriteText
                // is called once per successful NextFileText, then EndFileText finishes the read.
                Assert.Equal(0, avi.BeginFileText(ch1 + "&&" + ch9));
                while (avi.NextFileText())
                    avi.WriteText();
                avi.EndFileText();
                // The first text line read back must carry utc_sec start + 1 as a quoted string.
                Assert.Contains("\"utc_sec\":\"" + (start + 1) + "\"", avi.ReadText().First());

                // AVISource is looked up by name in the play list's assembly, and its static
                // ReadPlayTime is invoked with a null target. It fills startTime and endTime in
                // the SourceInfo passed to it.
                MethodInfo readPlayTime = typeof(ShareMemoryAVI).Assembly.GetType("MRPlayer.AVISource").GetMethod("ReadPlayTime");
                var si = new SourceInfo { file = ch1 + "&&" + ch2 + "&&" + ch9 };
                readPlayTime.Invoke(null, new object[] { si });
                // Across the three files the expected span is start to start + 3.
                Assert.Equal(new[] { start, start + 3 }, new[] { si.startTime, si.endTime });
                // no channel opens
                si = new SourceInfo { file = Path.Combine(dir, "missing_CH01.avi") };
                // With a path that does not exist, both times stay 0.
                readPlayTime.Invoke(null, new object[] { si });
                Assert.Equal(new[] { 0u, 0u }, new[] { si.startTime, si.endTime });
            }
            finally
            {
                // Removes the recordings' folder even on failure.
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void SdfTextOfSeveralChunksKeepsEveryLine()
        {
            const uint start = 1704260000;
            // 70 lines: the reader hands them out 60 at a time; GZ comes twice in a line
            string file = Path.Combine(RecordingMaker.TempDir("sdf_"), "[DATE(2024-01-03)TIME(05-33-20)].sdf");
            // A single frame carrying 70 lines, line i stamped start + i. Each line has GZ twice,
            // first 2 and then 4.
            WriteClip(file, 1, k => Enumerable.Range(0, 70).Select(i => "UTC=" + (start + i) + "|GX=1|GZ=2|GT=3|GZ=4"));
            // then a 10-line file: its table holds only its own seconds
            string next = Path.Combine(Path.GetDirectoryName(file), "[DATE(2024-01-03)TIME(05-50-00)].sdf");
            // The second file's ten lines are stamped from start + 1000 on.
            WriteClip(next, 1, k => Enumerable.Range(0, 10).Select(i => "UTC=" + (start + 1000 + i) + "|GX=1"));
            try
            {
                // the play list's reader and ControlCenter's
                foreach (dynamic sdf in new object[] { new ShareMemorySDF(), new global::MRPlayer.ShareMemorySDF() })
                {
                    sdf.BeginFileText(file);
                    while (sdf.NextFileText())
                        sdf.WriteText();
                    // Step order per file: BeginFileText, WriteText per NextFileText,
                    // WriteTextTable, EndFileText.
                    sdf.WriteTextTable();
                    sdf.EndFileText();

                    List<string> text = sdf.ReadText();
                    Assert.Equal(70, text.Count);
                    Assert.Equal("{\"utc_sec\":\"" + (start + 65) + "\",\"g_sensor_x\":\"1\",\"g_sensor_z\":\"4\",\"g_sensor_t\":\"3\"}", text[65]);
                    // Read through the play list's Global.smm: the table maps a second to a list
                    // whose first entry is 65, the index of that second's line.
                    Assert.Equal(65, PlayListGlobal.smm.AllText.tableData[start + 65][0]);

                    sdf.BeginFileText(next);
                    while (sdf.NextFileText())
                        sdf.WriteText();
                    sdf.WriteTextTable();
                    sdf.EndFileText();
                    // After the ten-line file the table holds exactly 10 seconds; the 70 from the
                    // first file are gone.
                    Assert.Equal(10, PlayListGlobal.smm.AllText.tableData.Count);
                }
            }
            finally
            {
                // Both SDF files share the temporary folder, which is deleted as a whole.
                Directory.Delete(Path.GetDirectoryName(file), true);
            }
        }
    }
}
