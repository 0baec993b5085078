using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using MRPlayerLib2.ShareMemoryManager;
using MRPlayerLib2.VideoWall;
using Plugin.SDK.HS_FFmpeg;
using Plugin.SDK.HS_JSON;
using VMGRBase.Common;

namespace MRPlayer2
{
    /// <summary>
    /// The main window: the 12-screen video wall, the settings written into SM_Config, and the
    /// plugins (ControlCenter plays into the wall's tiles). It is the display: while something
    /// plays, a timer draws each shown channel's software-decoded frame into its tile.
    /// </summary>
    public class MRPlayerForm : Form
    {
        public const int MaxChannel = 12;

        private ShareMemoryManager smm = new ShareMemoryManager();
        private VideoWall videoWall = new VideoWall();
        private PluginManager pluginManager = new PluginManager();
        private Timer timerDisplay = new Timer() { Interval = 33 };    // about 30 frames a second, the players' default FPS
        private long shownTime;     // the header's time (ms) when it last moved
        private int movedAt;        // Environment.TickCount then

        public MRPlayerForm()
        {
            Text = "MRPlayer2";
            Width = 1024;
            Height = 700;

            MenuStrip menu = new MenuStrip();
            ToolStripMenuItem export = new ToolStripMenuItem("Export");
            export.DropDownItems.Add("Export...", null, (s, e) => PluginManager.CreateEntry("Plugin.ExportForm"));
            export.DropDownItems.Add("Export AVI...", null, (s, e) => PluginManager.CreateEntry("Plugin.ExportAVI"));
            ToolStripMenuItem layout = new ToolStripMenuItem("Layout");
            foreach (VideoWall.VideoWallStyle style in Enum.GetValues(typeof(VideoWall.VideoWallStyle)))
            {
                VideoWall.VideoWallStyle s1 = style;
                layout.DropDownItems.Add(style.ToString().Replace("Style_", "").Replace('_', ' '), null, (s, e) => videoWall.UpdateUI(s1));
            }
            menu.Items.Add(export);
            menu.Items.Add(layout);

            videoWall.Dock = DockStyle.Fill;
            Controls.Add(videoWall);
            Controls.Add(menu);
            MainMenuStrip = menu;

            smm.Open(ShareMemoryManager.ShareMemoryName.RealTime, 0, MaxChannel);
            smm.Open(ShareMemoryManager.ShareMemoryName.Config, 0, 1);
            smm.RealTimeHeader.controlCenter = this;
            smm.Config.json = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MRPlayer2.json"));

            videoWall.Open(VideoWall.VideoNum.Video_12, VideoWall.VideoWallStyle.Style_12_Screen);
            videoWall.Event_SelectVideoClient += tag => smm.RealTimeHeader.focusChannel = (int)tag;
            MRP2Configure cfg = JSON.JsonStringToObject<MRP2Configure>(smm.Config.json);
            MelbeFen.GlobalSetting.Language = cfg.LanguageCode;    // the plugins, loaded once shown, start in it
            for (int ch = 0; ch < MaxChannel; ch++)
            {
                videoWall.videoClientDict[ch].setTitle(cfg.Channel.Name[ch]);
                videoWall.videoClientDict[ch].videoPanel.BackgroundImageLayout = ImageLayout.Stretch;
            }
            videoWall.setChannelSequence(cfg.Channel.Order);
            timerDisplay.Tick += (s, e) => DrawFrames();

            Shown += (s, e) => { pluginManager.Start(ScreensHandle()); timerDisplay.Start(); };
            FormClosing += (s, e) => { timerDisplay.Stop(); pluginManager.Unload(); };
        }

        public PluginManager Plugins { get { return pluginManager; } }

        /// <summary>
        /// While the header's time has moved in the last second, each shown channel's frame in
        /// SM_RealTime becomes its tile's picture: converted, as the snapshot does, to the B,G,R
        /// bytes of a 24-bit bitmap at the tile's size (a width of whole 4-byte rows; the stretch
        /// covers the rest). The decoders write RGB24 (AVI) or B,G,R,A (disk, SD card). A channel
        /// the hardware path draws itself (decodeStatus ch + 100) leaves its videoSize 0. A shown
        /// channel without a frame (absent from the playing recording) goes back to its blank panel.
        /// </summary>
        private void DrawFrames()
        {
            long time = smm.RealTimeHeader.timestamp * 1000L + smm.RealTimeHeader.timestamp_ms;
            if (time != shownTime)
            {
                shownTime = time;
                movedAt = Environment.TickCount;
            }
            if (Environment.TickCount - movedAt > 1000)
                return;

            bool[] show = videoWall.getChannelNeedShow();
            for (int ch = 0; ch < MaxChannel; ch++)
            {
                Panel panel = videoWall.videoClientDict[ch].videoPanel;
                ShareMemoryManager.RealTimeDataStruct data = smm.RealTimeData[ch];
                int w = panel.Width & ~3, h = panel.Height, width = data.width, height = data.height;
                uint videoSize = data.videoSize;
                if (show[ch] && videoSize == 0 && panel.BackgroundImage != null)
                    ShowPicture(panel, null);
                if (!show[ch] || videoSize == 0 || w == 0 || h == 0)
                    continue;

                IntPtr bgr = IntPtr.Zero;
                var vmap = data.videoIntPtr;
                MRFFmpeg.PIXEL_FMT_COLOR color = videoSize == width * height * 4 ? MRFFmpeg.PIXEL_FMT_COLOR.PIXEL_ARGB888 : MRFFmpeg.PIXEL_FMT_COLOR.PIXEL_RGB24;
                int size = MRFFmpeg.MRFFmpeg_ColorConvertAndScaleSize(vmap.pointer, width, height, color, ref bgr, w, h, MRFFmpeg.PIXEL_FMT_COLOR.PIXEL_R8G8B8);
                vmap.Release();
                if (size <= 0)
                    continue;

                Bitmap frame = new Bitmap(w, h, PixelFormat.Format24bppRgb);
                BitmapData bits = frame.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, frame.PixelFormat);
                byte[] pixels = new byte[size];
                Marshal.Copy(bgr, pixels, 0, size);
                Marshal.Copy(pixels, 0, bits.Scan0, size);
                frame.UnlockBits(bits);
                MRFFmpeg.MRFFmpeg_FreeBuffer(ref bgr);

                ShowPicture(panel, frame);
            }
        }

        /// <summary>The tile shows the picture (none: its blank panel); the one it replaces is freed.</summary>
        private static void ShowPicture(Panel panel, Image picture)
        {
            Image old = panel.BackgroundImage;
            panel.BackgroundImage = picture;
            if (old != null)
                old.Dispose();
        }

        /// <summary>The tiles' video panels, in channel order, for the player to draw into.</summary>
        private List<IntPtr> ScreensHandle()
        {
            List<IntPtr> screens = new List<IntPtr>();
            for (int ch = 0; ch < MaxChannel; ch++)
                screens.Add(videoWall.videoClientDict[ch].getVideoClientHandle());
            return screens;
        }
    }
}
