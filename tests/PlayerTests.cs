/*
 * Tests the ControlCenter player panel by acting as a registered play list on its hub. WithPlayer
 * writes an export path and hardware flags into the config shared memory, points MRFS_DISK at a
 * temporary folder, shows the PluginForm, and connects a PipeClient that registers as "@PlayList".
 * Messages the panel sends back are split into JSON objects, and their cmd names go into toList.
 * Click presses a panel button and checks the queued name; Send builds a command. Play waits on
 * RealTimeHeader, each channel's RealTimeData and the FlyController timeline, and Stop waits until
 * /proc/self/fd shows no file of the folder open.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using MRPlayer;
using MRPlayerLib2.FlyController;
using Plugin.ControlCenter;
using Plugin.SDK.HS_IPC.Pipe;
using Plugin.SDK.HS_JSON;
using Xunit;

namespace MRPlayer2.Tests
{
    // The ControlCenter panel plays what a play list registered on its hub sends, as 002 sends it
    [Collection("_PIPE_CMD_CENTER_")]
    public class PlayerTests
    {
        /// <summary>
        /// The first second of the recordings written by most tests.
        /// </summary>
        const uint Start = 1704167998;
        /// <summary>
        /// A BlockingCollection so that Click and Play can wait with TryTake and a timeout.
        /// </summary>
        readonly BlockingCollection<string> toList = new BlockingCollection<string>();
        PluginForm form;
        PipeClient list;
        /// <summary>
        /// Set by WithPlayer for each test; OpenFiles matches open files by this prefix.
        /// </summary>
        string folder;

        /// <summary>
        /// Needs libc and the Linux /proc file system.
        /// </summary>
        [DllImport("libc")]
        static extern int readlink(string path, byte[] buf, int size);

        // the files of the folder that this process holds open
        int OpenFiles()
        {
            var buf = new byte[4096];
            // Each entry in /proc/self/fd is a link to an open file. readlink returns the byte
            // count (no terminating NUL) or -1, hence the n > 0 check. Targets longer than 4096
            // bytes are cut to the buffer, and only the prefix is compared.
            return Directory.GetFiles("/proc/self/fd").Count(fd => { int n = readlink(fd, buf, buf.Length); return n > 0 && Encoding.UTF8.GetString(buf, 0, n).StartsWith(folder); });
        }

        static void Pump(Func<bool> done, string what)
        {
            // Allows up to 20 s before failing with "no <what> within 20 s".
            var clock = Stopwatch.StartNew();
            while (!done())
            {
                Assert.True(clock.ElapsedMilliseconds < 20000, "no " + what + " within 20 s");
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        void Click(string button, string sent)
        {
            // Finds the button by its text inside pnlButtons. Cast<Button> needs every child of
            // that panel to be a Button. With sent null no reply is checked; otherwise the next
            // queued cmd must arrive within 5 s and match, and the failure message shows what
            // came.
            form.Controls.Find("pnlButtons", true).Single().Controls.Cast<Button>().Single(b => b.Text == button).PerformClick();
            string got = null;
            Assert.True(sent == null || toList.TryTake(out got, 5000) && got == sent, "the play list got " + got);
        }

        // the play list's message: cmd, then key/value pairs
        void Send(string cmd, params object[] pairs)
        {
            // Pairs alternate key and value, so Send("CMD_SEARCH", "timestamp", first) gives
            // {"cmd":"CMD_SEARCH","timestamp":first}. An odd pair count would read past the array.
            var dic = new Dictionary<string, dynamic> { ["cmd"] = cmd };
            for (int i = 0; i < pairs.Length; i += 2)
                dic[(string)pairs[i]] = pairs[i + 1];
            list.SendMessage(JSON.ObjectToJsonString(dic));
        }

        // the panel with a play list registered on its hub, the export path in SM_Config
        void WithPlayer(Action test)
        {
            folder = RecordingMaker.TempDir("mrp2_player_");
            // HW is an array of twelve false entries; ExportPath is the test folder.
            Global.smm.Config.json = "{\"System\":{\"ExportPath\":\"" + folder + "\",\"HW\":[" + string.Join(",", Enumerable.Repeat("false", 12)) + "]}}";
            Global.smm.RealTimeHeader.focusChannel = 0;
            // The previous MRFS_DISK value is kept and restored in finally.
            string disk = Environment.GetEnvironmentVariable("MRFS_DISK");
            Environment.SetEnvironmentVariable("MRFS_DISK", folder);
            form = new PluginForm();
            try
            {
                form.Show();
                list = new PipeClient { PIPE_NAME = "@PlayList" };
                // Connects to the panel's PIPE_NAME. On connect it replies CMD_REGISTERED with the
                // pipeID from the connect message, the commands it sends and the ones it wants to
                // receive.
                list.Start(".", PluginForm.PIPE_NAME, 1000, (status, message) =>
                {
                    if (status == PipeClient.PIPE_STATUS.PIPE_CONNECT)
                        Send("CMD_REGISTERED", "pipeID", JSON.JsonStringToDynamicObject(message).pipeID, "name", "@PlayList", "sendcmd", new[] { "CMD_START" },
                            "recvcmd", new[] { "CMD_READ_TEXT", "CMD_PREV", "CMD_NEXT", "CMD_START_F1", "CMD_STOP" });
                    // The zero-width split falls between a '}' and a following '{' without
                    // consuming either, so "{a}{b}" becomes "{a}" and "{b}".
                    if (status == PipeClient.PIPE_STATUS.PIPE_GET_MESSAGE)
                        foreach (var one in System.Text.RegularExpressions.Regex.Split(message, @"(?<=\})(?=\{)"))
                            toList.Add((string)JSON.JsonStringToDynamicObject(one).cmd);
                });
                // The test body starts only after the panel lists exactly one client.
                Pump(() => form.Clients.Length == 1, "registration");
                test();
            }
            finally
            {
                // list is still null if Show threw.
                if (list != null) list.Stop();
                form.Dispose();
                Environment.SetEnvironmentVariable("MRFS_DISK", disk);
                Directory.Delete(folder, true);
            }
        }

        // CMD_START {type, file, startTime, endTime}: the header, SM_AllText then CMD_READ_TEXT, frames,
        // text and audio per channel, the timeline on the header's span
        void Play(string type, string file, uint startTime, uint clipStart, uint headerEnd, params int[] channels)
        {
            string got;
            // Drops replies left from earlier steps, so the TryTake below sees only this start's
            // CMD_READ_TEXT.
            while (toList.TryTake(out got)) { }
            var header = Global.smm.RealTimeHeader;
            // Zeroing startTime makes the first Pump wait for this start instead of passing on a
            // leftover value.
            header.startTime = 0;
            // A clip (startTime 0) is sent with endTime 0; a disk hour is sent with headerEnd.
            Send("CMD_START", "type", type, "file", file, "startTime", startTime, "endTime", startTime == 0 ? 0 : headerEnd);
            // For a disk hour the header starts at the hour; for a clip it starts at clipStart.
            // With hdd that is Start / 3600 * 3600; with avi it is Start.
            uint headerStart = startTime != 0 ? startTime : clipStart, timeline = 0;
            Pump(() => header.startTime == headerStart && header.timestamp > clipStart, "play from " + clipStart);
            // openType must be the ordinal of the type's name.
            Assert.Equal(Media.NameToOrdinal(type), header.openType);
            Assert.Equal(headerEnd, header.endTime);
            ((FlyController)form.Controls.Find("flyController", true).Single()).Event_CurrentSecond += (sec, timestamp, status) => timeline = timestamp - (uint)sec == headerStart ? timestamp : 0;
            Assert.True(toList.TryTake(out got, 10000) && got == "CMD_READ_TEXT", "CMD_READ_TEXT");
            // The first SM_AllText row must be stamped within one second of clipStart.
            Assert.InRange((uint)JSON.JsonStringToDynamicObject(Global.smm.AllText.text(0)).utc_sec, clipStart, clipStart + 1);
            foreach (int ch in channels)
            {
                var data = Global.smm.RealTimeData[ch];
                // Video must hold at least one 320x240 frame of 3 bytes a pixel and be a multiple
                // of 320*240. Audio must be non-empty, and the text must carry utc_sec.
                Pump(() => data.videoSize >= 320 * 240 * 3 && data.videoSize % (320 * 240) == 0 && data.audioSize > 0 && data.text.Contains("utc_sec"), "frames of channel " + ch);
                string text = data.text;
                // A changed text shows the channel is still advancing, not only its first frame.
                Pump(() => data.text != text, "the next text of channel " + ch);
            }
            Pump(() => timeline > clipStart, "the timeline");
            // Playback must hold at least one file of the folder open, which Stop then expects to
            // fall to zero.
            Assert.True(OpenFiles() > 0);
        }

        // Stop closes the recordings
        void Stop()
        {
            Click("Stop", "CMD_STOP");
            // Passes only once /proc shows no file under the folder open.
            Pump(() => OpenFiles() == 0, "the stop");
        }

        string Avi(uint start, int channel)
        {
            // Writes a recording named for start and channel into the folder and returns its path.
            string file = Path.Combine(folder, RecordingMaker.Name(start, channel));
            RecordingMaker.WriteAvi(file, start);
            return file;
        }

        // the folder is also the DVR disk; the play list sends a disk row's hour (03:00 UTC), one hour long
        [Theory]
        [InlineData("avi")]
        [InlineData("hdd")]
        [InlineData("sdf")]
        public void PlaysAndStops(string type)
        {
            WithPlayer(() =>
            {
                // Channel 1 and 3 files at Start, joined with "&&", plus an SDF file with its own
                // name; the arguments to WriteSdf are passed as RecordingMaker defines them.
                string file = Avi(Start, 1) + "&&" + Avi(Start, 3), sdf = Path.Combine(folder, "[DATE(2024-01-02)TIME(03-59-58)].sdf");
                RecordingMaker.WriteSdf(sdf, Start, 3, 0);
                // hour truncates Start to the first second of its hour; it stays 0 for avi and
                // sdf.
                uint hour = type == "hdd" ? Start / 3600 * 3600 : 0;
                // hdd sends an empty file name and is played from the MRFS_DISK folder, with
                // headerEnd at hour + 3600; the others end at Start + 3. RealTimeData 0 and 2 are
                // checked for the files tagged channel 1 and 3.
                Play(type, type == "avi" ? file : type == "sdf" ? sdf : "", hour, Start, hour != 0 ? hour + 3600 : Start + 3, 0, 2);
                Stop();
            });
        }

        // an empty video chunk (a dropped frame) is passed over: the frames after it play
        [Theory]
        [InlineData("avi")]
        [InlineData("hdd")]
        public void PlaysOnPastADroppedFrame(string type)
        {
            WithPlayer(() =>
            {
                string file = Path.Combine(folder, RecordingMaker.Name(Start, 1));
                // The recording is written with an empty chunk in place of frame 15.
                RecordingMaker.WriteAvi(file, Start, dropped: 15);
                uint hour = type == "hdd" ? Start / 3600 * 3600 : 0;
                // the empty chunk counts in the file's length: 31 frames, 4 s
                Play(type, type == "avi" ? file : "", hour, Start, hour != 0 ? hour + 3600 : Start + 4, 0);
                var header = Global.smm.RealTimeHeader;
                // Start + 2 comes after the dropped frame, so reaching it shows playback went on.
                Pump(() => header.timestamp == Start + 2, "the frames after the dropped one");
            });
        }

        // the disk played at rate 2 keeps its clock: no channel counts as jumped ahead
        [Fact]
        public void DiskAtRateTwoKeepsItsClock()
        {
            WithPlayer(() =>
            {
                // Recordings at Start - 12, -9, -6 and -3: four files of one channel, 3 s apart.
                uint first = Start - 12, hour = Start / 3600 * 3600;
                for (uint t = first; t < Start; t += 3)
                    RecordingMaker.WriteAvi(Path.Combine(folder, RecordingMaker.Name(t, 1)), t);
                Play("hdd", "", hour, first, hour + 3600, 0);
                var flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;
                // hddManager, syncChannel and playRate are private members reached by reflection;
                // playRate is set to 2.0 before the seek.
                object manager = typeof(PluginForm).GetField("hddManager", flags).GetValue(form);
                var sync = manager.GetType().GetField("syncChannel");
                manager.GetType().GetField("playRate").SetValue(manager, 2.0);
                object before = sync.GetValue(manager), clock = null;
                Send("CMD_SEARCH", "timestamp", first);
                // The seek must install a new, non-null syncChannel object.
                Pump(() => (clock = sync.GetValue(manager)) != null && clock != before, "the clock after the seek");
                var header = Global.smm.RealTimeHeader;
                // Until the last recording (from Start - 3) is reached, syncChannel must stay that
                // same object; Assert.Same fails the test on any replacement.
                Pump(() => { Assert.Same(clock, sync.GetValue(manager)); return header.timestamp >= Start - 2; }, "the last recording");
            });
        }

        // Next and Play (F1) go to the play list; its CMD_START (+ CMD_START_F2) restarts the player there
        [Fact]
        public void NextAndPlayAgainRestartWhereThePlayListSays()
        {
            WithPlayer(() =>
            {
                // b is written before the first clip plays, so the play list's answer to Next has
                // a file to name.
                string b = Avi(Start + 10, 1);
                Play("avi", Avi(Start, 1), 0, Start, Start + 3, 0);
                Click("Next", "CMD_NEXT");
                Play("avi", b, 0, Start + 10, Start + 13, 0);
                var header = Global.smm.RealTimeHeader;
                // b covers Start + 10 to Start + 13, so Start + 12 is its last second.
                Pump(() => header.timestamp == Start + 12, "the clip's last second");

                // the same clip again at its second 2: second 1 is never shown
                Click("Play", "CMD_START_F1");
                // The play list's answer: CMD_START with zero times, then CMD_START_F2 with the
                // second to go to.
                Send("CMD_START", "type", "avi", "file", b, "startTime", 0, "endTime", 0);
                Send("CMD_START_F2", "timestamp", Start + 12);
                var seen = new List<uint>();
                // Records every header timestamp. It finishes once some timestamp below Start + 12
                // has been seen and the latest one is Start + 12.
                Pump(() => { seen.Add(header.timestamp); return seen.Any(t => t < Start + 12) && seen.Last() == Start + 12; }, "the restart");
                // Start + 11 must never appear, so playback jumps straight to second 2.
                Assert.DoesNotContain(Start + 11, seen);
            });
        }

        // The timeline of a disk hour marks video and the disk's events; after a second start a drag
        // (the control's mouse events) seeks back to the second it is released at
        [Fact]
        public void TimelineMarksTheDisksEventsAndADragSeeks()
        {
            WithPlayer(() =>
            {
                var timeline = (FlyController)form.Controls.Find("flyController", true).Single();
                uint hour = Start / 3600 * 3600;
                // the second under x: the bar starts 5 px in and is Width - 10 px for the hour
                Func<int, uint> second = x => hour + (uint)((x - 5) / ((timeline.Width - 10) / 3600.0));
                uint early = second(100), late = second(300);
                RecordingMaker.WriteAvi(Path.Combine(folder, RecordingMaker.Name(early, 1)), early);
                RecordingMaker.WriteAvi(Path.Combine(folder, RecordingMaker.Name(late, 1)), late);
                // The event list has one row: 1, "PANIC", early to early + 1. WriteEventList
                // returns a path, which is deleted after the disk is opened.
                string db = RecordingMaker.WriteEventList(new object[] { 1, "PANIC", early, early + 1 });
                // The button sends nothing the test waits for.
                try { Click("Open DVR disk", null); } finally { File.Delete(db); }

                Play("hdd", "", hour, early, hour + 3600, 0);
                // The hour is started twice; the drag below is tested after the second start.
                Play("hdd", "", hour, early, hour + 3600, 0);
                var header = Global.smm.RealTimeHeader;
                Pump(() => header.timestamp >= late, "the later recording");

                var status = new List<FlyController.VideoStatus>();
                timeline.Event_FlyControllerDown += (sec, timestamp, s) => status.Add(s);
                timeline.Event_FlyControllerMove += (sec, timestamp, s) => status.Add(s);
                timeline.Event_FlyControllerUp += (sec, timestamp, s) => status.Add(s);
                Action<string, int> raise = (name, x) => typeof(Control).GetMethod(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                    .Invoke(timeline, new object[] { new MouseEventArgs(MouseButtons.Left, 1, x, 28, 0) });
                // Trace: down at x 300 is on the late recording (Video). The move to 200 is on
                // neither (None). The move and release at 100 are on the early recording with its
                // PANIC row (Event). Together they give "Video None Event Event".
                raise("OnMouseDown", 300);
                raise("OnMouseMove", 200);
                raise("OnMouseMove", 100);
                raise("OnMouseUp", 100);
                Assert.Equal("Video None Event Event", string.Join(" ", status));
                // Releasing at x 100 seeks back to within two seconds after early.
                Pump(() => header.timestamp >= early && header.timestamp <= early + 2, "the seek to " + early);
            });
        }

        // The focus channel's frame as <ExportPath>\Snapshot\<CARID>\CH2_<local time>.jpg, in its colours
        [Fact]
        public void SnapshotWritesTheFocusChannelAsJpg()
        {
            WithPlayer(() =>
            {
                // Focus channel 1 is the second file of the pair below, tagged channel 2.
                Global.smm.RealTimeHeader.focusChannel = 1;
                Play("avi", Avi(Start, 1) + "&&" + Avi(Start, 2), 0, Start, Start + 3, 1);
                Click("Snapshot", null);
                // The expected folder is Snapshot/TEST 1 under the export path.
                string dir = Path.Combine(folder, "Snapshot", "TEST 1");
                // Passes once exactly one CH2_*.jpg exists.
                Pump(() => Directory.Exists(dir) && Directory.GetFiles(dir, "CH2_*.jpg").Length == 1, "the snapshot");
                Thread.Sleep(500);
                using (var jpg = new Bitmap(Directory.GetFiles(dir).Single()))
                {
                    Assert.Equal(new Size(320, 240), jpg.Size);
                    // testsrc's bars: blue at x 140, red at x 250
                    Color blue = jpg.GetPixel(140, 60), red = jpg.GetPixel(250, 40);
                    // Requires both thresholds: blue over 200 with red under 60 at one point, and
                    // the reverse at the other.
                    Assert.True(blue.B > 200 && blue.R < 60 && red.R > 200 && red.B < 60, blue + " " + red);
                }
                Stop();
            });
        }

        // the timeline keeps an event run that starts right after a video run, and a second status replaces the first
        [Fact]
        public void TimelineRunsFollowEachOtherAndAreReplaced()
        {
            using (var window = new Form())
            {
                // Uses a bare timeline in its own window, outside the panel. Open gives it the
                // seconds 1000 to 1004.
                var timeline = new FlyController { Width = 610 };
                window.Controls.Add(timeline);
                timeline.Open(1000, 1004);
                // One status byte per second, 1 1 2 2: a video run followed directly by an event
                // run. FinalTime is the last marked second, 1003.
                timeline.setEventStatus(new byte[] { 1, 1, 2, 2 });
                Assert.Equal(1003u, timeline.FinalTime());
                // A second status array replaces the first; with nothing marked FinalTime is 0.
                timeline.setEventStatus(new byte[] { 0, 0, 0, 0 });
                Assert.Equal(0u, timeline.FinalTime());
                timeline.Close();
            }
        }

        // A snapshot before the player has read any frame writes nothing
        [Theory]
        [InlineData("AVIManager")]
        [InlineData("HDDManager")]
        public void SnapshotBeforeAnyFrameWritesNothing(string name)
        {
            // AVIManager and HDDManager are looked up by name. The true argument lets Activator
            // use a non-public constructor.
            var type = typeof(FrameData).Assembly.GetType("MRPlayer." + name);
            var manager = Activator.CreateInstance(type, true);
            try
            {
                // Snapshot(0) on a fresh manager must return false.
                Assert.False((bool)type.GetMethod("Snapshot").Invoke(manager, new object[] { 0 }));
            }
            finally
            {
                // the snapshot's SDL, as the panel closes it
                ((IDisposable)type.GetField("snapshotSDL").GetValue(null)).Dispose();
                // After Dispose the static field is set to null, so the type holds no disposed
                // instance.
                type.GetField("snapshotSDL").SetValue(null, null);
            }
        }
    }
}
