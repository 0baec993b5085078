using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using MRPlayer;
using Plugin.ControlCenter;
using Plugin.SDK.HS_JSON;
using VMGRBase.Common;

namespace Plugin.ExportForm
{
    /// <summary>
    /// The export dialog the entry opens: ControlCenter's HDD, AVI or SDF exporter writes the chosen
    /// channels of the open recording, between the chosen times, as one AVI per channel into the
    /// export folder. Its title shows the messages it is given.
    /// </summary>
    public class PluginForm : Form
    {
        private const int MAXCH = 12;
        private static readonly DateTime origin = new DateTime(1970, 1, 1);

        protected ComboBox cbSource = new ComboBox() { Name = "cbSource", DropDownStyle = ComboBoxStyle.DropDownList };
        private CheckBox[] cbChannel = new CheckBox[MAXCH];
        private DateTimePicker dtpStart = new DateTimePicker() { Name = "dtpStart", Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd HH:mm:ss" };
        private DateTimePicker dtpEnd = new DateTimePicker() { Name = "dtpEnd", Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd HH:mm:ss" };
        private TextBox tbPath = new TextBox() { Name = "tbPath" };
        private Button btnExport = new Button() { Name = "btnExport", Text = "Export" };
        private Button btnStop = new Button() { Name = "btnStop", Text = "Stop" };
        private ProgressBar progressBar = new ProgressBar() { Name = "progressBar", Maximum = 100 };
        private Action exportStop;

        public PluginForm()
        {
            Text = "Export";
            ClientSize = new System.Drawing.Size(480, 230);
            FormBorderStyle = FormBorderStyle.FixedDialog;

            cbSource.SetBounds(10, 10, 120, 24);
            dtpStart.SetBounds(140, 10, 160, 24);
            dtpEnd.SetBounds(310, 10, 160, 24);
            Controls.AddRange(new Control[] { cbSource, dtpStart, dtpEnd });
            for (int ch = 0; ch < MAXCH; ch++)
            {
                cbChannel[ch] = new CheckBox() { Name = "cbCH" + (ch + 1), Text = "CH" + (ch + 1), Checked = true };
                cbChannel[ch].SetBounds(10 + ch % 6 * 76, 44 + ch / 6 * 26, 72, 24);
                Controls.Add(cbChannel[ch]);
            }
            tbPath.SetBounds(10, 104, 460, 24);
            progressBar.SetBounds(10, 138, 460, 24);
            btnExport.SetBounds(290, 190, 85, 28);
            btnStop.SetBounds(385, 190, 85, 28);
            btnExport.Click += (s, e) => Export();
            btnStop.Click += btnStop_Click;
            Controls.AddRange(new Control[] { tbPath, progressBar, btnExport, btnStop });

            // What the player shares: the settings (ExportPath, DaylightSaving) in SM_Config, and
            // the open recording's type and UTC start/end in the RealTime header.
            var json = Global.smm.Config.json;
            if (JSON.isValidJson(json))
                Global.mrp2cfg = JSON.JsonStringToObject<MRP2Configure>(json.Replace("\\", "/"));
            var header = Global.smm.RealTimeHeader;
            var names = Enum.GetNames(typeof(Module.SourceType));
            cbSource.Items.AddRange(names);
            cbSource.SelectedItem = names.FirstOrDefault(n => Media.NameToOrdinal(n) == header.openType);

            // The exporters take local seconds: the base offset, and for the disk the daylight
            // saving hour, as the play list shows the disk's hours.
            double local = TimeZoneInfo.Local.BaseUtcOffset.TotalSeconds;
            if (header.openType == Media.HDD.Ordinal && Global.mrp2cfg.System.DaylightSaving)
                local += 3600;
            dtpStart.Value = origin.AddSeconds(header.startTime + local);
            dtpEnd.Value = origin.AddSeconds(header.endTime + local);
            tbPath.Text = Global.mrp2cfg.System.ExportPath;
        }

        /// <summary>
        /// Starts the chosen exporter (the Export button); it writes on its own task and reports
        /// to the progress bar.
        /// </summary>
        public void Export()
        {
            int[] channels = Enumerable.Range(0, MAXCH).Where(ch => cbChannel[ch].Checked).ToArray();
            uint start = (uint)(dtpStart.Value - origin).TotalSeconds;
            uint end = (uint)(dtpEnd.Value - origin).TotalSeconds;
            progressBar.Value = 0;
            exportStop = null;
            switch ((Module.SourceType)Enum.Parse(typeof(Module.SourceType), (string)cbSource.SelectedItem))
            {
                case Module.SourceType.HDD:
                    var hdd = new HDDExporter() { OnProgress = Progress, DaylightSavingTime = Global.mrp2cfg.System.DaylightSaving };
                    hdd.SetPath(tbPath.Text);
                    hdd.SetChannel(channels);
                    if (hdd.Export(start, end))
                        exportStop = hdd.ExportStop;
                    break;
                case Module.SourceType.AVI:
                    // the open AVI folder's files, as the player shared them
                    var avi = new AVIExporter() { OnProgress = Progress, ListInfo = new ShareMemoryAVI().ReadList() };
                    avi.SetPath(tbPath.Text);
                    avi.SetChannel(channels);
                    if (avi.Export(start, end))
                        exportStop = avi.ExportStop;
                    break;
                case Module.SourceType.SDF:
                    // the shared list holds the card's files without their start times, so the
                    // card is searched again at the shared list's path
                    var json = Global.smm.PlayListSD.json;
                    var card = new ShareMemorySDF() { SearchPath = JSON.isValidJson(json) ? (string)JSON.JsonStringToDynamicObject(json).path : null };
                    var sdf = new SDFExporter() { OnProgress = Progress, ListInfo = card.SearchFiles() ? card.SearchResult : new List<ShareMemorySDF.ListInfo>() };
                    sdf.SetPath(tbPath.Text);
                    sdf.SetChannel(channels);
                    if (sdf.Export(start, end))
                        exportStop = sdf.ExportStop;
                    break;
            }
        }

        /// <summary>
        /// Called on the exporter's task: 0..100, or -1 when the export has finished.
        /// </summary>
        private void Progress(int progress)
        {
            // BeginInvoke, not Invoke: ExportStop waits for the task on the UI thread.
            BeginInvoke(new Action(() =>
            {
                progressBar.Value = progress < 0 ? progressBar.Maximum : progress;
                if (progress < 0)
                    exportStop = null;
            }));
        }

        private void btnStop_Click(object sender, EventArgs e)
        {
            if (exportStop == null)
                return;
            try
            {
                exportStop();
            }
            catch (AggregateException)
            {
                // After stopping, the exporter opens the folder with explorer.exe, which Mono on
                // Linux does not find.
            }
            exportStop = null;
        }

        public delegate void UpdateUIHandler(String text);

        /// <summary>
        /// Sets the title; callable from any thread.
        /// </summary>
        public void SetText(String text)
        {
            if (this.InvokeRequired)
            {
                UpdateUIHandler d = new UpdateUIHandler(SetText);
                Invoke(d, new object[] { text });
            }
            else
            {
                this.Text = text;
            }
        }
    }
}
