using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using MRPlayer;
using Plugin.ControlCenter;
using Xunit;

namespace MRPlayer2.Tests
{
    // The export dialogs take the open recording from the player's shared state, run
    // ControlCenter's exporters from their Export button, and write AVIs that open again as sources
    public class ExportTests
    {
        const uint Start = 1704164500; // 2024-01-02 03:01:40 UTC: the 3 s recordings stay in one hour

        static string TempDir()
        {
            return RecordingMaker.TempDir("mrp2_export_");
        }

        // what the player shares for an open recording: the settings and the RealTime header
        static void Open(Media media, string exportPath, uint start = Start)
        {
            Global.smm.Config.json = "{\"System\":{\"ExportPath\":\"" + exportPath + "\",\"DaylightSaving\":false}}";
            var header = Global.smm.RealTimeHeader;
            header.openType = media.Ordinal;
            header.startTime = start;
            header.endTime = start + 3;
        }

        // shows the dialog, presses Export and waits for the bar to reach 100
        static void ExportThroughDialog(Form form, string source = null)
        {
            form.Show();
            if (source != null)
                Assert.Equal(source, ((ComboBox)form.Controls["cbSource"]).SelectedItem);
            ((Button)form.Controls["btnExport"]).PerformClick();
            var bar = (ProgressBar)form.Controls["progressBar"];
            Assert.True(SpinWait.SpinUntil(() => { Application.DoEvents(); return bar.Value == 100; }, 30000));
            form.Close();
        }

        // each written channel file reopens as an AVI source with the recording's frames and text
        static void AssertExported(string exportPath, params int[] channels)
        {
            var files = Directory.GetFiles(exportPath, "*.avi", SearchOption.AllDirectories).OrderBy(f => f).ToArray();
            Assert.Equal(channels.Select(ch => Path.Combine(exportPath, "TEST_1", RecordingMaker.Name(Start, ch))), files);

            var src = new MediaSourceTests.Source("AVISource");
            src.SI.file = files.Last();
            Assert.Equal(0, src.Call("Init"));
            Assert.Equal(0, src.Call("Open"));
            Assert.Equal(0, src.Call("StartPlay"));
            var frames = src.ReadAll(channels.Last() - 1, "GotoNextBlock");
            src.Call("Close");
            src.Call("Destroy");

            MediaSourceTests.AssertFrames(frames, Start);
            for (int k = 0; k < frames.Count; k++)
            {
                if (frames[k].isKey)
                    Assert.Equal(RecordingMaker.Text(Start, k), frames[k].text);
            }
        }

        [Fact]
        public void ExportFormExportsTheOpenDiskAndSdCard()
        {
            string disk = TempDir(), card = TempDir(), outHdd = TempDir(), outSdf = TempDir(), old = Environment.GetEnvironmentVariable("MRFS_DISK");
            RecordingMaker.WriteAvi(Path.Combine(disk, RecordingMaker.Name(Start, 1)), Start);
            RecordingMaker.WriteAvi(Path.Combine(disk, RecordingMaker.Name(Start, 2)), Start);
            Environment.SetEnvironmentVariable("MRFS_DISK", disk);
            try
            {
                Open(Media.HDD, outHdd);
                ExportThroughDialog(new Plugin.ExportForm.PluginForm(), "HDD");
                AssertExported(outHdd, 1, 2);

                // a recording that runs 1 s into the next hour: the disk's data ends before that
                // hour's first I-frame, so only the first hour's file is written, and the export ends
                const uint late = 1704167998;
                RecordingMaker.WriteAvi(Path.Combine(disk, RecordingMaker.Name(late, 3)), late);
                Open(Media.HDD, outHdd, late);
                ExportThroughDialog(new Plugin.ExportForm.PluginForm(), "HDD");
                Assert.Equal(new[] { RecordingMaker.Name(late, 3) }, Directory.GetFiles(Path.Combine(outHdd, "TEST_1"), "*CH03.avi").Select(Path.GetFileName));
            }
            finally
            {
                Environment.SetEnvironmentVariable("MRFS_DISK", old);
            }

            RecordingMaker.WriteSdf(Path.Combine(card, "[DATE(2024-01-02)TIME(03-01-40)].sdf"), Start, 3, 0);
            var list = new ShareMemorySDF() { SearchPath = card };
            list.SearchFiles();
            list.WriteList();
            Open(Media.SDF, outSdf);
            ExportThroughDialog(new Plugin.ExportForm.PluginForm(), "SDF");
            AssertExported(outSdf, 1, 2, 3);

            foreach (var dir in new[] { disk, card, outHdd, outSdf })
                Directory.Delete(dir, true);
        }

        [Fact]
        public void ExportAviExportsTheOpenAviFolder()
        {
            string folder = TempDir(), output = TempDir();
            RecordingMaker.WriteAvi(Path.Combine(folder, RecordingMaker.Name(Start, 1)), Start);
            RecordingMaker.WriteAvi(Path.Combine(folder, RecordingMaker.Name(Start, 10)), Start);
            var list = new ShareMemoryAVI() { SearchPath = folder };
            list.SearchFiles();
            list.WriteList();
            Open(Media.AVI, output);
            ExportThroughDialog(new Plugin.ExportAVI.PluginForm());
            AssertExported(output, 1, 10);

            Directory.Delete(folder, true);
            Directory.Delete(output, true);
        }

        // a window that starts after the recordings' only key frame: the AVI and SD card exports end
        // with nothing to write
        [Fact]
        public void ExportsEndWhenNoKeyFrameFollows()
        {
            string folder = TempDir(), card = TempDir(), output = TempDir();
            RecordingMaker.WriteAvi(Path.Combine(folder, RecordingMaker.Name(Start, 1)), Start, firstKeyOnly: true);
            var list = new ShareMemoryAVI() { SearchPath = folder };
            list.SearchFiles();
            list.WriteList();
            Open(Media.AVI, output, Start + 1);
            ExportThroughDialog(new Plugin.ExportAVI.PluginForm());

            RecordingMaker.WriteSdf(Path.Combine(card, "[DATE(2024-01-02)TIME(03-01-40)].sdf"), Start, 3, 0, firstKeyOnly: true);
            var sd = new ShareMemorySDF() { SearchPath = card };
            sd.SearchFiles();
            sd.WriteList();
            Open(Media.SDF, output, Start + 1);
            ExportThroughDialog(new Plugin.ExportForm.PluginForm(), "SDF");
            Assert.Empty(Directory.GetFiles(output, "*.avi", SearchOption.AllDirectories));

            foreach (var dir in new[] { folder, card, output })
                Directory.Delete(dir, true);
        }

        // the disk exporter exports again with fewer channels
        [Fact]
        public void HddExporterExportsAgainWithFewerChannels()
        {
            string disk = TempDir(), output = TempDir(), old = Environment.GetEnvironmentVariable("MRFS_DISK");
            RecordingMaker.WriteAvi(Path.Combine(disk, RecordingMaker.Name(Start, 1)), Start);
            RecordingMaker.WriteAvi(Path.Combine(disk, RecordingMaker.Name(Start, 2)), Start);
            Environment.SetEnvironmentVariable("MRFS_DISK", disk);
            try
            {
                var done = new AutoResetEvent(false);
                var hdd = new HDDExporter() { OnProgress = p => { if (p < 0) done.Set(); } };
                uint local = Start + (uint)TimeZoneInfo.Local.BaseUtcOffset.TotalSeconds;
                hdd.SetPath(output);
                hdd.SetChannel(0, 1);
                Assert.True(hdd.Export(local, local + 3) && done.WaitOne(30000), "the first export");
                // its task has closed the disk; it ends in starting explorer.exe, which Mono does not have
                try { hdd.ExportStop(); } catch (AggregateException) { }
                hdd.SetChannel(0);
                Assert.True(hdd.Export(local, local + 3) && done.WaitOne(30000), "the second export");
            }
            finally
            {
                Environment.SetEnvironmentVariable("MRFS_DISK", old);
            }
            Directory.Delete(disk, true);
            Directory.Delete(output, true);
        }
    }
}
