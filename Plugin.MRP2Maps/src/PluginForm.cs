/*
 * Builds the browser and map controller once, on the first Shown, and routes the controller's
 * callbacks into this form. Drawing the path needs both a loaded page and path data, and each may
 * arrive first, so both MapsStart and MediaSetData set their part under drawLock and call
 * DrawPath; whichever runs second draws. A threading timer, created stopped, polls the shared
 * real-time text to move the car. Play starts the timer and stop pauses it. The language table is
 * registered in the static constructor, before any instance is built. Closing disposes the timer
 * and then the controller.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;

using MelbeFen;
using Plugin.SDK.HS_JSON;
using VMGRBase.Common;
using VMGRBase.Maps;

namespace Plugin.MRP2Maps
{
    /// <summary>
    /// The map window: the Library\M_RCDATA page in a CefController, driven by a MapsController.
    /// CMD_READ_TEXT draws the recording's path, CMD_START moves the car every 500 ms, CMD_STOP
    /// pauses it, CMD_CFGRELOAD applies the map type and the language.
    /// </summary>
    public class PluginForm : Form
    {
        /// <summary>
        /// Both controllers stay null until the first Shown.
        /// </summary>
        private CefController cef = null;
        private MapsController mctrl = null;
        /// <summary>
        /// A System.Threading.Timer calls back on a thread-pool thread, so UpdateCar runs off the
        /// UI thread.
        /// </summary>
        private System.Threading.Timer carTimer = null;
        private readonly object drawLock = new object();
        private bool isReady = false;
        /// <summary>
        /// null means no path has been read yet; an empty string means a read with no usable rows,
        /// and it is still passed to DrawAllPath.
        /// </summary>
        private string pathData = null;

        static PluginForm()
        {
            string plugName = Assembly.GetExecutingAssembly().GetName().Name;
            // The folder is base directory + plugins\<assembly name>\Language, joined by
            // concatenation, so it relies on BaseDirectory ending with a separator.
            TT.SetFolderAndName(AppDomain.CurrentDomain.BaseDirectory + @"plugins\" + plugName + @"\Language", plugName);
            // The language is applied here and can be switched later by MediaCfgReload.
            TT.SetLanguage(GlobalSetting.Language);
        }

        public PluginForm()
        {
            this.Text = TT.T("Maps");
            this.Shown += new EventHandler(this.PluginForm_Shown);
            this.FormClosing += new FormClosingEventHandler(this.PluginForm_FormClosing);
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

        private void PluginForm_Shown(object sender, EventArgs e)
        {
            // The guard stops a second Shown from building a second browser and controller.
            if (this.cef == null)
            {
                this.cef = new CefController(this, VMGRType.Maps);
                this.cef.onCefSharpReady += this.MapsStart;

                this.mctrl = new MapsController(this.cef.Browser);
                this.mctrl.onReceiveAllText += this.MediaSetData;
                this.mctrl.onPlay += this.MediaPlay;
                this.mctrl.onStop += this.MediaStop;
                this.mctrl.onCfgRelaod += this.MediaCfgReload;
                // An Infinite due time and period create the timer stopped; MediaPlay starts it.
                this.carTimer = new System.Threading.Timer(this.UpdateCar, null, Timeout.Infinite, Timeout.Infinite);

                this.cef.InitialCef();
            }
        }

        private void PluginForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (this.carTimer != null)
            {
                this.carTimer.Dispose();
            }
            if (this.mctrl != null)
            {
                this.mctrl.Dispose();
            }
        }

        /// <summary>
        /// The page has loaded: a path read before is drawn now.
        /// </summary>
        private void MapsStart()
        {
            lock (this.drawLock)
            {
                this.isReady = true;
                DrawPath();
            }
        }

        /// <summary>
        /// CMD_READ_TEXT: the rows of SM_AllText become "utc_sec|utc_ms|lon|lat" records joined by
        /// '@'; rows without lon and lat are left out.
        /// </summary>
        private object MediaSetData(object objListData)
        {
            StringBuilder path = new StringBuilder();
            foreach (string text in (List<string>)objListData)
            {
                if (!JSON.isValidJson(text))
                {
                    continue;
                }
                dynamic row = JSON.JsonStringToDynamicObject(text);
                // A row missing either lon or lat is skipped; for example,
                // {"utc_sec":"100","utc_ms":"0","lon":"121.5","lat":"25.0"} becomes
                // "100|0|121.5|25.0", and two such rows become "a@b".
                if (row["lon"] == null || row["lat"] == null)
                {
                    continue;
                }
                if (path.Length > 0)
                {
                    path.Append("@");
                }
                path.AppendFormat("{0}|{1}|{2}|{3}", (string)row["utc_sec"], (string)row["utc_ms"], (string)row["lon"], (string)row["lat"]);
            }

            lock (this.drawLock)
            {
                this.pathData = path.ToString();
                DrawPath();
            }
            return "";
        }

        private void DrawPath()
        {
            if (this.isReady && this.pathData != null)
            {
                this.mctrl.DrawAllPath(this.pathData);
            }
        }

        private object MediaPlay()
        {
            // A due time of 0 moves the car at once and then every 500 ms; calling Change again
            // restarts the schedule.
            this.carTimer.Change(0, 500);
            return true;
        }

        private object MediaStop()
        {
            // Pausing with Change rather than Dispose lets a later play restart the same timer.
            this.carTimer.Change(Timeout.Infinite, Timeout.Infinite);
            return true;
        }

        /// <summary>
        /// Every 500 ms while playing: the car goes to the lat/lon of the text channel's real-time
        /// text; a text without them leaves the car where it is.
        /// </summary>
        private void UpdateCar(object state)
        {
            int channel = this.mctrl.smmRT.RealTimeHeader.textChannel;
            // A negative textChannel means there is no text channel, so the car stays where it is.
            if (channel < 0)
            {
                return;
            }
            string json = this.mctrl.smmRT.RealTimeData[channel].text;
            if (string.IsNullOrWhiteSpace(json) || !JSON.isValidJson(json))
            {
                return;
            }
            dynamic car = JSON.JsonStringToDynamicObject(json);
            double lat, lon;
            // InvariantCulture makes '.' the decimal point whatever the system locale.
            if (!double.TryParse((string)car["lat"], NumberStyles.Float, CultureInfo.InvariantCulture, out lat)
                || !double.TryParse((string)car["lon"], NumberStyles.Float, CultureInfo.InvariantCulture, out lon))
            {
                return;
            }
            // A missing or unreadable alt, speed or head becomes 0 through ToNumber, while lat and
            // lon must both parse.
            this.mctrl.SetCarPosition(lat, lon, ToNumber((string)car["alt"]), ToNumber((string)car["speed"]), ToNumber((string)car["head"]));
        }

        private static double ToNumber(string text)
        {
            double value;
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : 0;
        }

        private object MediaCfgReload()
        {
            // With no config JSON nothing is applied, but true is still returned.
            if (this.mctrl.smmCF.Config.json == null)
            {
                return true;
            }
            dynamic cfg = JSON.JsonStringToDynamicObject(this.mctrl.smmCF.Config.json);
            MRP2Configure c = new MRP2Configure(cfg);
            this.mctrl.ReBuildMaps(c.System.MapsType.ToString());
            // The language changes only for a non-blank code; the title is then translated again,
            // and SetText marshals to the UI thread if needed.
            if (!string.IsNullOrWhiteSpace(c.LanguageCode))
            {
                TT.SetLanguage(c.LanguageCode);
                SetText(TT.T("Maps"));
            }
            return true;
        }

        /// <summary>
        /// The page's cbcsharp.mediaSearch(utc_sec): a click on the path seeks to that second.
        /// </summary>
        public void MediaSearch(int sec)
        {
            // The page passes the second as an int, and it is sent on as a uint.
            this.mctrl.SendCommandSearch((uint)sec);
        }
    }
}
