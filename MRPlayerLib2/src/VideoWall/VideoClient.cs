/*
 * Builds one video tile: a 14 px caption label docked above a panel that fills the rest, whose
 * native handle is handed out for drawing. Click and double-click on the panel raise the tile's
 * own events carrying its tag, and EnableClick switches that forwarding off or on. Every size
 * change re-applies the caption style and layout.
 */
using System;
using System.Reflection;
using System.Windows.Forms;
using System.Drawing;

namespace MRPlayerLib2.VideoWall
{
    public class VideoClient : Control
    {
        public delegate void CallBack_SelectVideoClient(Object tag);
        public event CallBack_SelectVideoClient Event_SelectVideoClient;
        public delegate void CallBack_DoubleClick(Object tag);
        public event CallBack_DoubleClick Event_DoubleClick;

        public Label videoLabel = new Label();
        public Panel videoPanel = new Panel();
        /// <summary>
        /// Opaque value handed back to subscribers of both events; VideoWall stores the tile's
        /// index here and uses it as the tile's key.
        /// </summary>
        public Object tag;

        public VideoClient()
        {
            // Only the panel is wired, so clicks on the caption label raise no event.
            videoPanel.Click += new EventHandler(Video_Click);
            videoPanel.DoubleClick += new EventHandler(Video_DoubleClick);
            this.SizeChanged += new EventHandler(VideoClient_SizeChanged);
            this.Controls.Add(videoPanel);
            this.Controls.Add(videoLabel);

            // Mono's Label draws whole lines only (its StringFormat has LineLimit), and a 9 pt line
            // is taller than the 14 px caption, which Windows draws clipped: unclipped here, the
            // title shows as there (.NET's Label has no such field).
            FieldInfo format = typeof(Label).GetField("string_format", BindingFlags.NonPublic | BindingFlags.Instance);
            if (format != null)
                ((StringFormat)format.GetValue(videoLabel)).FormatFlags = StringFormatFlags.NoClip;
        }

        #region 視窗大小改變
        /// <summary>
        /// Runs on every size change and re-applies the caption's whole style, so colors set
        /// through setTitleBackColor or setTitleColor become white on dim gray again at the next
        /// resize; docking then overrides the Location and Size set here.
        /// </summary>
        private void VideoClient_SizeChanged(Object sender, EventArgs e)
        {
            //設定標籤
            videoLabel.Padding = new Padding(4, 2, 4, 2);
            videoLabel.Location = new Point(0, 0);
            videoLabel.Size = new System.Drawing.Size(this.Width, 14);
            videoLabel.Font = new Font(videoLabel.Font.FontFamily, 9.0f);
            videoLabel.TextAlign = ContentAlignment.TopLeft;
            videoLabel.ForeColor = System.Drawing.Color.White;
            videoLabel.BackColor = System.Drawing.Color.DimGray;

            // videoPanel
            videoPanel.Location = new System.Drawing.Point(0, 14);
            videoPanel.Size = new System.Drawing.Size(this.Width, this.Height);

            //屬性
            videoLabel.Dock = DockStyle.Top;
            videoPanel.Dock = DockStyle.Fill;
        }
        #endregion

        //選擇顯示視窗
        private void Video_Click(Object sender, EventArgs e)
        {
            if (Event_SelectVideoClient != null)
            {
                Event_SelectVideoClient(tag);
            }
        }

        //選擇顯示視窗
        private void Video_DoubleClick(Object sender, EventArgs e)
        {
            if (Event_DoubleClick != null)
            {
                Event_DoubleClick(tag);
            }
        }

        //取得Handle
        public System.IntPtr getVideoClientHandle()
        {
            // Reading Handle creates the panel's native window if it does not exist yet.
            return videoPanel.Handle;
        }

        //設定標題顏色
        public void setTitleBackColor(Color color)
        {
            videoLabel.BackColor = color;
        }
        public void setTitleColor(Color color)
        {
            videoLabel.ForeColor = color;
        }
        public void setTitle(String title)
        {
            videoLabel.Text = title;
        }

        //啟用點選
        public void EnableClick(bool enable)
        {
            // Removing first keeps at most one subscription of each handler, because delegates to
            // the same method on the same instance compare equal, so repeated calls with true do
            // not stack.
            videoPanel.Click -= new EventHandler(Video_Click);
            videoPanel.DoubleClick -= new EventHandler(Video_DoubleClick);

            if (enable)
            {
                videoPanel.Click += new EventHandler(Video_Click);
                videoPanel.DoubleClick += new EventHandler(Video_DoubleClick);
            }
        }
    }
}
