using System;
using System.Linq;
using System.Windows.Forms;
using MRPlayer;
using Plugin.ControlCenter;
using Plugin.SDK.HS_JSON;
using VMGRBase.Common;

namespace Plugin.ExportAVI
{
    /// <summary>
    /// The AVI export dialog the entry opens: ControlCenter's AVIExporter writes the chosen channels
    /// of the open AVI recordings, between the chosen times, as one AVI per channel into the export
    /// folder. Its title shows the messages it is given.
    /// </summary>
    public class PluginForm : Form
    {
        private const int MAXCH = 12;
        private static readonly DateTime origin = new DateTime(1970, 1, 1);

        private CheckBox[] cbChannel = new CheckBox[MAXCH];
        private DateTimePicker dtpStart = new DateTimePicker() { Name = "dtpStart", Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd HH:mm:ss" };
        private DateTimePicker dtpEnd = new DateTimePicker() { Name = "dtpEnd", Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd HH:mm:ss" };
        private TextBox tbPath = new TextBox() { Name = "tbPath" };
        private Button btnExport = new Button() { Name = "btnExport", Text = "Export" };
        private Button btnStop = new Button() { Name = "btnStop", Text = "Stop" };
        private ProgressBar progressBar = new ProgressBar() { Name = "progressBar", Maximum = 100 };
        private AVIExporter exporter;

        public PluginForm()
        {
            Text = "Export AVI";
            ClientSize = new System.Drawing.Size(480, 230);
            FormBorderStyle = FormBorderStyle.FixedDialog;

            dtpStart.SetBounds(10, 10, 160, 24);
            dtpEnd.SetBounds(180, 10, 160, 24);
            Controls.AddRange(new Control[] { dtpStart, dtpEnd });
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

            // What the player shares: ExportPath in SM_Config, and the open recording's UTC
            // start/end in the RealTime header; the exporter takes local seconds.
            var json = Global.smm.Config.json;
            if (JSON.isValidJson(json))
                Global.mrp2cfg = JSON.JsonStringToObject<MRP2Configure>(json.Replace("\\", "/"));
            var header = Global.smm.RealTimeHeader;
            double local = TimeZoneInfo.Local.BaseUtcOffset.TotalSeconds;
            dtpStart.Value = origin.AddSeconds(header.startTime + local);
            dtpEnd.Value = origin.AddSeconds(header.endTime + local);
            tbPath.Text = Global.mrp2cfg.System.ExportPath;
        }

        /// <summary>
        /// Starts the exporter over the open AVI folder's files, as the player shared them (the
        /// Export button); it writes on its own task and reports to the progress bar.
        /// </summary>
        public void Export()
        {
            progressBar.Value = 0;
            exporter = new AVIExporter() { OnProgress = Progress, ListInfo = new ShareMemoryAVI().ReadList() };
            exporter.SetPath(tbPath.Text);
            exporter.SetChannel(Enumerable.Range(0, MAXCH).Where(ch => cbChannel[ch].Checked).ToArray());
            if (!exporter.Export((uint)(dtpStart.Value - origin).TotalSeconds, (uint)(dtpEnd.Value - origin).TotalSeconds))
                exporter = null;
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
                    exporter = null;
            }));
        }

        private void btnStop_Click(object sender, EventArgs e)
        {
            if (exporter == null)
                return;
            try
            {
                exporter.ExportStop();
            }
            catch (AggregateException)
            {
                // After stopping, the exporter opens the folder with explorer.exe, which Mono on
                // Linux does not find.
            }
            exporter = null;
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
