using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using MRPlayerLib2.ShareMemoryManager;
using MRPlayerLib2.VideoWall;
using Plugin.SDK.HS_IPC.Pipe;
using Xunit;

namespace MRPlayer2.Tests
{
    // The main window starts the hub and the plugins, every pipe client registers, closing unloads them
    [Collection("_PIPE_CMD_CENTER_")]
    public class StartTests
    {
        private static void Pump(Func<bool> done, string what)
        {
            var clock = Stopwatch.StartNew();
            while (!done())
            {
                Assert.True(clock.ElapsedMilliseconds < 20000, "no " + what + " within 20 s");
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        [Fact]
        public void StartsRegistersEveryClientAndUnloadsOnClose()
        {
            var main = new MRPlayerForm();
            try
            {
                main.Show();
                Pump(() => main.Plugins.ControlCenter != null && main.Plugins.Plugins.Count == 4, "plugins");
                Form panel = Application.OpenForms.Cast<Form>().First(f => f.Tag == (object)main.Plugins.ControlCenter);

                // the play list and the G-Sensor and map controllers register with the hub
                Func<string[]> clients = () => (string[])panel.GetType().GetProperty("Clients").GetValue(panel);
                Pump(() => clients().Length == 3, "registrations");
                Assert.Contains("@PlayList", clients());

                main.Close();
                Pump(() => panel.IsDisposed && main.Plugins.Plugins.Count == 0, "unload");
            }
            finally
            {
                main.Close();
            }
        }

        // A click selects the focus channel, a double-click zooms to one screen and back, the wheel pages (the first 8-view too)
        [Fact]
        public void VideoWallSelectsZoomsAndPages()
        {
            var main = new MRPlayerForm();
            try
            {
                var wall = main.Controls.OfType<VideoWall>().Single();
                Action<Control, string, EventArgs> raise = (c, name, e) =>
                    c.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { e.GetType() }, null).Invoke(c, new object[] { e });
                var header = new ShareMemoryManager();
                header.Open(ShareMemoryManager.ShareMemoryName.RealTime, 0, MRPlayerForm.MaxChannel);

                raise(wall.videoClientDict[5].videoPanel, "OnClick", EventArgs.Empty);
                Assert.Equal(5, header.RealTimeHeader.focusChannel);

                raise(wall.videoClientDict[5].videoPanel, "OnDoubleClick", EventArgs.Empty);
                Assert.Equal(VideoWall.VideoWallStyle.Style_1_Screen, wall.getCurrectStyle());
                Assert.Equal(5, wall.getCurrectPage());
                raise(wall, "OnMouseWheel", new MouseEventArgs(MouseButtons.None, 0, 0, 0, -120));
                Assert.Equal(6, wall.getCurrectPage());
                raise(wall.videoClientDict[6].videoPanel, "OnDoubleClick", EventArgs.Empty);
                Assert.Equal(VideoWall.VideoWallStyle.Style_12_Screen, wall.getCurrectStyle());
                Assert.Equal(6, header.RealTimeHeader.focusChannel);

                wall.UpdateUI(VideoWall.VideoWallStyle.Style_4_Screen);
                Assert.Equal("CH7", wall.videoClientDict[6].videoLabel.Text);
                Assert.Equal(3, wall.getTotalPage());
                Assert.Equal(1, wall.getCurrectPage());

                // the first 8-view puts slots 8..11 on a second page: the wheel shows it, a click there keeps it, a
                // tile zoomed and back shows its own page
                wall.UpdateUI(VideoWall.VideoWallStyle.Style_8_Screen_1);
                Assert.Equal(2, wall.getTotalPage());
                raise(wall, "OnMouseWheel", new MouseEventArgs(MouseButtons.None, 0, 0, 0, -120));
                Assert.Equal(1, wall.getCurrectPage());
                raise(wall.videoClientDict[9].videoPanel, "OnClick", EventArgs.Empty);
                Assert.Equal(1, wall.getCurrectPage());
                raise(wall.videoClientDict[3].videoPanel, "OnDoubleClick", EventArgs.Empty);
                raise(wall.videoClientDict[3].videoPanel, "OnDoubleClick", EventArgs.Empty);
                Assert.Equal(0, wall.getCurrectPage());

                // a wall of four tiles in 4-view has one page: the wheel turned down stays on it
                wall.Open(VideoWall.VideoNum.Video_4, VideoWall.VideoWallStyle.Style_4_Screen);
                raise(wall, "OnMouseWheel", new MouseEventArgs(MouseButtons.None, 0, 0, 0, -120));
                Assert.Equal(0, wall.getCurrectPage());
                header.Close(ShareMemoryManager.ShareMemoryName.RealTime);
            }
            finally
            {
                main.Close();
            }
        }

        // A clip started through the hub from its start shows in its channel's tile, in the source's colours; the next recording's
        // channels replace it
        [Fact]
        public void WallDrawsThePlayingFrames()
        {
            string folder = RecordingMaker.TempDir("mrp2_wall_"), file = Path.Combine(folder, RecordingMaker.Name(1704167998, 2));
            RecordingMaker.WriteAvi(file, 1704167998);
            var main = new MRPlayerForm();
            var player = new PipeClient { PIPE_NAME = "@Player" };
            Func<string, string> start = avi => "{\"cmd\":\"CMD_START\",\"type\":\"avi\",\"file\":\"" + avi + "\",\"startTime\":0,\"endTime\":0}";
            try
            {
                main.Show();
                Pump(() => main.Plugins.ControlCenter != null, "the hub");
                player.Start(".", "_PIPE_CMD_CENTER_", 1000, (status, message) =>
                {
                    if (status == PipeClient.PIPE_STATUS.PIPE_CONNECT)
                        player.SendMessage(start(file));
                });
                var wall = main.Controls.OfType<VideoWall>().Single();
                Panel tile = wall.videoClientDict[1].videoPanel;
                Pump(() => tile.BackgroundImage != null, "the picture");
                using (var shown = new Bitmap(tile.Width, tile.Height))
                {
                    tile.DrawToBitmap(shown, tile.ClientRectangle);
                    // testsrc's bars: blue at x 140, red at x 250 of 320 (as the snapshot test reads them)
                    Color blue = shown.GetPixel(140 * tile.Width / 320, 60 * tile.Height / 240), red = shown.GetPixel(250 * tile.Width / 320, 40 * tile.Height / 240);
                    Assert.True(blue.B > 200 && blue.R < 60 && red.R > 200 && red.B < 60, blue + " " + red);
                }

                // one screen, the focus left on the control panel (as its folder dialog leaves it), a click on the tile, then the
                // wheel turned down where Mono's X11 driver delivers it: to the focused control
                wall.UpdateUI(VideoWall.VideoWallStyle.Style_1_Screen);
                Form panel = Application.OpenForms.Cast<Form>().First(f => f.Tag == (object)main.Plugins.ControlCenter);
                panel.Controls.Find("pnlButtons", true)[0].Controls[0].Focus();
                typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(tile, new object[] { EventArgs.Empty });
                Func<Control, Control> focused = null;
                focused = c => c.Focused ? c : c.Controls.Cast<Control>().Select(focused).FirstOrDefault(f => f != null);
                Control target = Application.OpenForms.Cast<Form>().Select(focused).First(f => f != null);
                typeof(Control).GetMethod("WndProc", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(target, new object[] { Message.Create(target.Handle, 0x20A, (IntPtr)(-120 << 16), IntPtr.Zero) });
                Assert.Equal(2, wall.getCurrectPage());

                // a recording without CH02: its tile goes back to the blank panel while CH03's shows the new picture
                wall.UpdateUI(VideoWall.VideoWallStyle.Style_12_Screen);
                string other = Path.Combine(folder, RecordingMaker.Name(1704171598, 3));
                RecordingMaker.WriteAvi(other, 1704171598);
                player.SendMessage(start(other));
                Pump(() => wall.videoClientDict[2].videoPanel.BackgroundImage != null && tile.BackgroundImage == null, "the other recording's picture alone");
            }
            finally
            {
                player.Stop();
                main.Close();
                Directory.Delete(folder, true);
            }
        }

        // The plugins start in the settings' LanguageCode, in English for a code without a language file
        [Fact]
        public void PluginsStartInTheSettingsLanguage()
        {
            string settings = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MRPlayer2.json"), shipped = File.ReadAllText(settings);
            try
            {
                Assert.Equal("播放清單|僅顯示保護檔案|重力感測器", StartAndReadTexts(settings, shipped.Replace("\"en\"", "\"zh-TW\"")));
                Assert.Equal("Play list|Protected file only|G-Sensor", StartAndReadTexts(settings, shipped.Replace("\"en\"", "\"xx-XX\"")));
            }
            finally
            {
                File.WriteAllText(settings, shipped);
            }
        }

        // a start with these settings (the plugins' static constructors, run at a process's first start, run
        // again): the play list's title and "Protected file only" box, the G-Sensor window's title
        static string StartAndReadTexts(string settings, string json)
        {
            File.WriteAllText(settings, json);
            var main = new MRPlayerForm();
            try
            {
                foreach (string name in new[] { "Plugin.PlayList", "Plugin.MRP2FGSensor" })
                    Assembly.LoadFrom(Path.Combine(Path.GetDirectoryName(settings), "plugins", name, name + ".dll")).GetType(name + ".PluginForm").TypeInitializer.Invoke(null, null);
                main.Show();
                Pump(() => main.Plugins.Plugins.Count == 4, "plugins");
                Func<string, Form> form = name => Application.OpenForms.Cast<Form>().Single(f => f.GetType().FullName == name);
                Form list = form("Plugin.PlayList.PluginForm");
                string texts = list.Text + "|" + list.Controls.Find("cbxProtectedOnly", true).Single().Text + "|" + form("Plugin.MRP2FGSensor.PluginForm").Text;
                main.Close();
                Pump(() => main.Plugins.Plugins.Count == 0, "unload");
                return texts;
            }
            finally
            {
                main.Close();
            }
        }
    }
}
