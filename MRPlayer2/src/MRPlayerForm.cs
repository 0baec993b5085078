using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using MRPlayerLib2.ShareMemoryManager;
using MRPlayerLib2.VideoWall;

namespace MRPlayer2
{
    /// <summary>
    /// The main window: the 12-screen video wall, the settings written into SM_Config, and the
    /// plugins (ControlCenter plays into the wall's tiles).
    /// </summary>
    public class MRPlayerForm : Form
    {
        public const int MaxChannel = 12;

        private ShareMemoryManager smm = new ShareMemoryManager();
        private VideoWall videoWall = new VideoWall();
        private PluginManager pluginManager = new PluginManager();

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

            Shown += (s, e) => pluginManager.Start(ScreensHandle());
            FormClosing += (s, e) => pluginManager.Unload();
        }

        public PluginManager Plugins { get { return pluginManager; } }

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
