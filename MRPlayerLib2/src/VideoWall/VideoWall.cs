/*
 * Lays out a fixed set of VideoClient tiles in one of several grid styles inside a scrolling
 * panel, and tracks which tile is selected, which page is shown and which grid to go back to. Open
 * creates the tiles and hooks parent resize and mouse wheel events, and the resize handlers rerun
 * UpdateUI with the current style. Each tile has a tag and a slot: channelSequenceDict maps tag to
 * slot, UpdateUI places tiles by slot, and extra pages sit side by side to the right, so
 * SelectPage pages by scrolling. Tile clicks flow through EventSelectVideoClient, which recolors
 * titles, moves to the tile's page and raises the wall's own event; a double-click toggles between
 * single view and the previous grid.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace MRPlayerLib2.VideoWall
{
    public class VideoWall : Panel
    {
        /// <summary>
        /// Pair of page and style; nowVideoWallStatus is the live state, while of
        /// oldVideoWallStatus only the style is read, as the grid a double-click in single view
        /// returns to.
        /// </summary>
        private struct VideoWallStatus
        {
            public int page;
            public VideoWallStyle videoWallStyle;
        }

        /// <summary>
        /// 視窗數量
        /// </summary>
        public enum VideoNum
        {
            /// <summary>
            /// The values are the tile counts; SelectPage and the wheel handler compare
            /// Controls.Count with Video_8 and Video_12 to decide whether 4-view has more than one
            /// page.
            /// </summary>
            Video_4 = 4,
            Video_8 = 8,
            Video_12 = 12,
        }

        /// <summary>
        /// 樣式
        /// </summary>
        public enum VideoWallStyle
        {
            /// <summary>
            /// Layouts handled by UpdateUI; single view shows one tile per page, while
            /// Style_4_Screen and Style_8_Screen_1 spread slots beyond their first page over
            /// further pages to the right.
            /// </summary>
            Style_1_Screen, //1設備
            Style_4_Screen, //4設備
            Style_8_Screen_1, //8設備
            Style_8_Screen_2, //8設備
            Style_9_Screen, //9設備
            Style_12_Screen, //12設備
        }

        #region 事件

        /// <summary>
        /// Raised with the selected tile's tag after each selection, including the re-selection
        /// that ends every UpdateUI, so subscribers also hear it on each resize and style change.
        /// </summary>
        public delegate void CallBack_SelectVideoClient(Object tag);  //選擇畫面事件
        public event CallBack_SelectVideoClient Event_SelectVideoClient;  //選擇畫面事件

        /// <summary>
        /// Raised with page and style at the end of every UpdateUI, after each double-click and
        /// after each wheel turn.
        /// </summary>
        public delegate void CallBack_CurrectPage(Object page, VideoWallStyle videoWallStyle); //目前頁面事件
        public event CallBack_CurrectPage Event_CurrectPage;  //目前頁面事件

        /// <summary>
        /// Raised after the layout is redone on the parent's Resize.
        /// </summary>
        public delegate void CallBack_SizeChange(Object page, VideoWallStyle videoWallStyle); //大小改變
        public event CallBack_SizeChange Event_SizeChange;  //大小改變

        /// <summary>
        /// Raised after the layout is redone on the parent's SizeChanged.
        /// </summary>
        public delegate void CallBack_SizeChangeEnd(Object page, VideoWallStyle videoWallStyle); //大小改變結束
        public event CallBack_SizeChangeEnd Event_SizeChangeEnd;  //大小改變結束

        #endregion
        //視窗出現順序

        public Dictionary<object, object> channelSequenceDict = new Dictionary<object, object>()
        {
            { 0, 0 },{ 1, 1 },{ 2, 2 },{ 3, 3 },
            { 4, 4 },{ 5, 5 },{ 6, 6 },{ 7, 7 },
            { 8, 8 },{ 9, 9 },{ 10, 10 },{ 11, 11 },
        };

        /// <summary>
        /// Tiles keyed by their boxed int tag 0..count-1; null before Open and after Close.
        /// channelSequenceDict above maps each tag to the slot its tile occupies, starting as the
        /// identity; both dictionaries rely on boxed ints comparing by value, so any boxed int of
        /// the same number finds the entry.
        /// </summary>
        public Dictionary<object, VideoClient> videoClientDict;

        private Color selectVideoColor;
        private Color selectTextColor;
        /// <summary>
        /// Tag of the highlighted tile; Open sets it to 0 and afterwards it is only replaced by
        /// other tags, so the highlight restore in EventSelectVideoClient always has a tag to look
        /// up.
        /// </summary>
        private object selectTag = null;

        private VideoWallStatus oldVideoWallStatus;//前一個狀態
        private VideoWallStatus nowVideoWallStatus;//目前狀態

        private Plugin.SDK.HS_Utility.SpeedWatch speedWatch = new Plugin.SDK.HS_Utility.SpeedWatch();//速度計時器

        public VideoWall()
        {
            // Scroll bars are hidden before AutoScroll is switched on; AutoScroll is what lets
            // tiles laid out past the right edge be reached through AutoScrollPosition and
            // ScrollControlIntoView, which is how pages change.
            this.HorizontalScroll.Maximum = 0;
            this.HorizontalScroll.Visible = false;
            this.VerticalScroll.Visible = false;
            this.AutoScroll = true;
        }

        public void Open(VideoNum num, VideoWallStyle style)
        {
            Color videoClientColor = Color.FromArgb(24, 29, 72);

            Open(num, style, videoClientColor);
        }

        public void Open(VideoNum num, VideoWallStyle style, Color videoClientColor)
        {
            // Close first drops earlier tiles and unhooks the parent and wheel handlers, so
            // reopening does not stack subscriptions; it and the hooks below read Parent, so the
            // wall must already sit inside a parent or a NullReferenceException follows.
            Close();

            //建立
            videoClientDict = new Dictionary<object, VideoClient>();

            //設定顏色
            selectVideoColor = Color.Yellow;
            selectTextColor = Color.Black;

            // Tile i gets tag i, so tags run 0..count-1 and, with the identity sequence, tile i
            // starts in slot i.
            for (int i = 0; i < (int)num; i++)
            {
                VideoClient videoClient = new VideoClient();
                // The wall listens to the tiles' events rather than to their panels, so
                // EnableClick on a tile stops its selection and double-click routing; the focus
                // handler below is a separate subscription.
                videoClient.Event_SelectVideoClient += new VideoClient.CallBack_SelectVideoClient(EventSelectVideoClient);
                videoClient.Event_DoubleClick += new VideoClient.CallBack_DoubleClick(EventDoubleClick);
                // Mono's X11 driver hands the wheel to the focused control, so a click on a tile gives the
                // wall the focus and the wheel reaches VideoWall_MouseWheel.
                videoClient.videoPanel.Click += (s, e) => this.Focus();
                videoClient.tag = i;
                videoClient.videoPanel.BackColor = videoClientColor;

                videoClientDict.Add(videoClient.tag, videoClient);
                this.Controls.Add(videoClient);
            }

            //初始化
            selectTag = 0;

            // selectTag must be set before UpdateUI, which ends by re-selecting it to apply the
            // highlight, derive a page and raise the events; the page it derives is then reset to
            // 0 below.
            UpdateUI(style);

            // Both parent events rerun the layout and each raises its own wall event, so one
            // parent resize lays the tiles out twice.
            this.Parent.SizeChanged += new EventHandler(VideoWall_SizeChangeEnd);
            this.Parent.Resize += new EventHandler(VideoWall_Resize);
            this.MouseWheel += new MouseEventHandler(VideoWall_MouseWheel);

            nowVideoWallStatus.page = 0;
            nowVideoWallStatus.videoWallStyle = style;
            // The old style starts equal to the opening style, so a double-click in single view
            // before any zoom-in stays in single view.
            oldVideoWallStatus.videoWallStyle = style;
        }

        public void Close()
        {
            if (videoClientDict != null)
            {
                videoClientDict.Clear();
                videoClientDict = null;
            }

            this.Controls.Clear();//刪除控制項目
            // Removing a freshly built delegate works because it equals the one added in Open;
            // when nothing was added the removal does nothing.
            this.Parent.SizeChanged -= new EventHandler(VideoWall_SizeChangeEnd);
            this.Parent.Resize -= new EventHandler(VideoWall_Resize);
            this.MouseWheel -= new MouseEventHandler(VideoWall_MouseWheel);
        }

        /// <summary>
        /// Places every child by its slot. Pages sit side by side, each one wall width wide, and
        /// AutoScrollPosition.X, zero or negative once scrolled right, is added so positions stay
        /// relative to the scrolled content.
        /// </summary>
        public void UpdateUI(VideoWallStyle style)
        {
            // Stored first because the re-selection at the end reads the style to pick the page.
            nowVideoWallStatus.videoWallStyle = style;//更新狀態

            int i = 0;
            foreach (Control videoObj in this.Controls)
            {
                switch (style)
                {
                    case VideoWallStyle.Style_1_Screen:
                        if (videoObj is VideoClient)
                        {
                            // Single view: each tile is wall-sized and slot n sits n wall widths
                            // to the right, e.g. with Width 800 slot 3 starts at x 2400 before
                            // scrolling; y 1 and a height one less keep it inside the wall.
                            Int32 tempSequence = (Int32)channelSequenceDict[((VideoClient)videoObj).tag];
                            //設置大小
                            videoObj.Location = new System.Drawing.Point(tempSequence * this.Width + this.AutoScrollPosition.X, 1);
                            videoObj.Size = new System.Drawing.Size(this.Width, this.Height - 1);
                        }
                        break;
                    case VideoWallStyle.Style_4_Screen:
                        if (videoObj is VideoClient)
                        {
                            Int32 tempSequence = (Int32)channelSequenceDict[((VideoClient)videoObj).tag];
                            // Half-size cells for a 2x2 grid; shifting right by 1 halves and
                            // rounds down, e.g. Width 801 gives 400.
                            int childWidth = this.Width >> 1;
                            int childHeight = this.Height >> 1;
                            int childLocationX = 0;
                            int childLocationY = 0;

                            // Slots 0..3 form the first page, 4..7 the second one wall width to
                            // the right and 8..11 the third two widths right; within a page the
                            // order is top-left, top-right, bottom-left, bottom-right.
                            if (tempSequence < 4)
                            {
                                switch (tempSequence)
                                {
                                    case 0:
                                        childLocationX = 0; childLocationY = 0;
                                        childWidth = childWidth;
                                        break;

                                    case 1:
                                        childLocationX = childWidth; childLocationY = 0;
                                        // Right-column cells get one extra pixel before the common
                                        // minus one, so with Width 801 a left tile spans x 0..398
                                        // and a right tile 400..799, leaving a one-pixel line
                                        // between them.
                                        childWidth++;
                                        break;

                                    case 2:
                                        childLocationX = 0; childLocationY = childHeight;
                                        childWidth = childWidth;
                                        break;

                                    case 3:
                                        childLocationX = childWidth; childLocationY = childHeight;
                                        childWidth++;
                                        break;
                                }//swith

                                //設置大小
                                videoObj.Location = new System.Drawing.Point(childLocationX + this.AutoScrollPosition.X, childLocationY + 1);
                                // Each tile is one pixel narrower and shorter than its cell and
                                // shifted down by 1, which leaves one-pixel lines between tiles.
                                videoObj.Size = new System.Drawing.Size(childWidth - 1, childHeight - 1);
                            }//if
                            else if (tempSequence >= 4 && tempSequence < 8)
                            {
                                switch (tempSequence)
                                {
                                    case 4:
                                        childLocationX = 0; childLocationY = 0;
                                        childWidth = childWidth;
                                        break;

                                    case 5:
                                        childLocationX = childWidth; childLocationY = 0;
                                        childWidth++;
                                        break;

                                    case 6:
                                        childLocationX = 0; childLocationY = childHeight;
                                        childWidth = childWidth;
                                        break;

                                    case 7:
                                        childLocationX = childWidth; childLocationY = childHeight;
                                        childWidth++;
                                        break;
                                }//swith

                                //設置大小
                                videoObj.Location = new System.Drawing.Point(this.Width + childLocationX + this.AutoScrollPosition.X, childLocationY + 1);
                                videoObj.Size = new System.Drawing.Size(childWidth - 1, childHeight - 1);
                            }
                            else
                            {
                                switch (tempSequence)
                                {
                                    case 8:
                                        childLocationX = 0; childLocationY = 0;
                                        childWidth = childWidth;
                                        break;

                                    case 9:
                                        childLocationX = childWidth; childLocationY = 0;
                                        childWidth++;
                                        break;

                                    case 10:
                                        childLocationX = 0; childLocationY = childHeight;
                                        childWidth = childWidth;
                                        break;

                                    case 11:
                                        childLocationX = childWidth; childLocationY = childHeight;
                                        childWidth++;
                                        break;
                                }//swith

                                //設置大小
                                videoObj.Location = new System.Drawing.Point(this.Width + this.Width + childLocationX + this.AutoScrollPosition.X, childLocationY + 1);
                                videoObj.Size = new System.Drawing.Size(childWidth - 1, childHeight - 1);
                            }
                        }
                        break;
                    case VideoWallStyle.Style_8_Screen_1:
                        if (videoObj is VideoClient)
                        {
                            Int32 tempSequence = (Int32)channelSequenceDict[((VideoClient)videoObj).tag];
                            // Quarter cells: slot 0 spans 3x3 quarters at the top left, slots 1..3
                            // run down the right column and 4..7 along the bottom row; e.g. Width
                            // 800, Height 600 gives 200x150 cells, slot 0 sized 599x449 and slot 1
                            // at x 600.
                            int childWidth = this.Width >> 2;
                            int childHeight = this.Height >> 2;
                            int childLocationX = 0;
                            int childLocationY = 0;

                            if (tempSequence < 8)
                            {
                                switch (tempSequence)
                                {
                                    case 0: childWidth = childWidth * 3; childHeight = childHeight * 3; break;
                                    // Right-column tiles are placed from the right edge and
                                    // widened by one, so they reach the wall's last pixel column
                                    // even when Width is not a multiple of 4.
                                    case 1: childLocationX = this.Width - childWidth; childLocationY = 0; childWidth++; break;
                                    case 2: childLocationX = this.Width - childWidth; childLocationY = childHeight; childWidth++; break;
                                    case 3: childLocationX = this.Width - childWidth; childLocationY = childHeight * 2; childWidth++; break;

                                    case 4: childLocationX = 0; childLocationY = childHeight * 3; break;
                                    case 5: childLocationX = childWidth; childLocationY = childHeight * 3; break;
                                    case 6: childLocationX = childWidth * 2; childLocationY = childHeight * 3; break;
                                    case 7: childLocationX = this.Width - childWidth; childLocationY = childHeight * 3; childWidth++; break;
                                }

                                //設置大小
                                videoObj.Location = new System.Drawing.Point(childLocationX + this.AutoScrollPosition.X, childLocationY + 1);
                                videoObj.Size = new System.Drawing.Size(childWidth - 1, childHeight - 1);
                            }
                            else //第二版
                            {
                                // Second page: slots 8..11 form a 2x2 grid one wall width to the
                                // right, laid out like a 4-view page.
                                childWidth = this.Width >> 1;
                                childHeight = this.Height >> 1;

                                childLocationX = 0;
                                childLocationY = 0;

                                switch (tempSequence)
                                {
                                    case 8: childLocationX = 0; childLocationY = 0; childWidth = childWidth; break;
                                    case 9: childLocationX = childWidth; childLocationY = 0; childWidth++; break;
                                    case 10: childLocationX = 0; childLocationY = childHeight; childWidth = childWidth; break;
                                    case 11: childLocationX = childWidth; childLocationY = childHeight; childWidth++; break;
                                }

                                //設置大小
                                videoObj.Location = new System.Drawing.Point(this.Width + childLocationX + this.AutoScrollPosition.X, childLocationY + 1);
                                videoObj.Size = new System.Drawing.Size(childWidth - 1, childHeight - 1);
                            }
                        }
                        break;
                    case VideoWallStyle.Style_8_Screen_2:
                        if (videoObj is VideoClient)
                        {
                            Int32 tempSequence = (Int32)channelSequenceDict[((VideoClient)videoObj).tag];
                            // A 4x2 grid of quarter-width, half-height cells, slots 0..3 on top
                            // and 4..7 below, left to right.
                            int childWidth = this.Width >> 2;
                            int childHeight = this.Height >> 1;
                            int childLocationX = 0;
                            int childLocationY = 0;

                            if (tempSequence < 4)
                            {
                                childLocationX = childWidth * tempSequence;
                            }
                            else if (tempSequence >= 4 && tempSequence < 8)
                            {
                                childLocationX = childWidth * (tempSequence - 4);
                                childLocationY = childHeight;
                            }
                            //設置大小
                            videoObj.Location = new System.Drawing.Point(childLocationX + this.AutoScrollPosition.X, childLocationY + 1);
                            videoObj.Size = new System.Drawing.Size(childWidth - 1, childHeight - 1);
                        }
                        break;
                    case VideoWallStyle.Style_9_Screen:
                        if (videoObj is VideoClient)
                        {
                            Int32 tempSequence = (Int32)channelSequenceDict[((VideoClient)videoObj).tag];
                            // A 3x3 grid of third-size cells, slots 0..8 row by row; e.g. Width
                            // 900 gives 300-wide cells, 299-wide tiles, and slot 4 lands at x 300.
                            int childWidth = this.Width / 3;
                            int childHeight = this.Height / 3;
                            int childLocationX = 0;
                            int childLocationY = 0;

                            if (tempSequence < 3)
                            {
                                childLocationX = childWidth * tempSequence + 1;
                            }
                            else if (tempSequence >= 3 && tempSequence < 6)
                            {
                                childLocationX = childWidth * (tempSequence - 3) + 1;
                                childLocationY = childHeight;
                            }
                            else if (tempSequence >= 6 && tempSequence < 9)
                            {
                                childLocationX = childWidth * (tempSequence - 6) + 1;
                                childLocationY = childHeight * 2;
                            }

                            //設置大小
                            videoObj.Location = new System.Drawing.Point(childLocationX + this.AutoScrollPosition.X - 1, childLocationY - 1);

                            videoObj.Size = new System.Drawing.Size(childWidth - 1, childHeight - 1); //佔9份空間
                        }
                        break;
                    case VideoWallStyle.Style_12_Screen:
                        if (videoObj is VideoClient)
                        {
                            Int32 tempSequence = (Int32)channelSequenceDict[((VideoClient)videoObj).tag];
                            // Three rows of four quarter-width, third-height cells, slots 0..3,
                            // 4..7 and 8..11 row by row; e.g. Width 800 puts slot 9 at x 200 in
                            // the bottom row.
                            int childWidth = this.Width / 4;
                            int childHeight = this.Height / 3;
                            int childLocationX = 0;
                            int childLocationY = 0;

                            if (tempSequence < 4)
                            {
                                childLocationX = childWidth * tempSequence + 1;
                            }
                            else if (tempSequence >= 4 && tempSequence < 8)
                            {
                                childLocationX = childWidth * (tempSequence - 4) + 1;
                                childLocationY = childHeight;
                            }
                            else
                            {
                                childLocationX = childWidth * (tempSequence - 8) + 1;
                                childLocationY = childHeight * 2;
                            }

                            //設置大小
                            videoObj.Location = new System.Drawing.Point(childLocationX + this.AutoScrollPosition.X - 1, childLocationY - 1);
                            videoObj.Size = new System.Drawing.Size(childWidth - 1, childHeight - 1);
                        }
                        break;
                    default:
                        break;
                }//swith

                ++i;
            }

            //初始化
            EventSelectVideoClient(selectTag);

            // The re-selection above re-highlights the tile and moves to its page under the new
            // style, which may differ from the previous page; the page raised here is that new
            // one.
            if (Event_CurrectPage != null)
            {
                Event_CurrectPage(nowVideoWallStatus.page, nowVideoWallStatus.videoWallStyle);
            }
        }

        /// <summary>
        /// 取得總頁數
        /// </summary>
        /// <returns></returns>
        public int getTotalPage()
        {
            // Counts tiles, because Open adds only VideoClients to Controls. With 12 tiles: single
            // view gives 12 pages, 4-view gives 3, the first 8-view 2, and every other style gives
            // 12/8 = 1. A result of 0, as with 4 tiles, is raised to 1.
            switch (nowVideoWallStatus.videoWallStyle)
            {
                case VideoWallStyle.Style_1_Screen:
                    return this.Controls.Count;
                case VideoWallStyle.Style_4_Screen:
                    return (this.Controls.Count / 4);
                case VideoWallStyle.Style_8_Screen_1:
                    // Slots 8..11 sit on a second page.
                    return (this.Controls.Count + 7) / 8;
                case VideoWallStyle.Style_8_Screen_2:
                case VideoWallStyle.Style_9_Screen:
                case VideoWallStyle.Style_12_Screen:
                default:
                    int totalPage = (this.Controls.Count / 8);
                    if (totalPage == 0)
                    {
                        totalPage = 1;
                    }
                    return totalPage;
            }
        }

        /// <summary>
        /// 取得目前樣式
        /// </summary>
        /// <returns></returns>
        public VideoWallStyle getCurrectStyle()
        {
            return nowVideoWallStatus.videoWallStyle;
        }

        /// <summary>
        /// 取得目前頁面
        /// </summary>
        /// <returns></returns>
        public int getCurrectPage()
        {
            return nowVideoWallStatus.page;
        }

        /// <summary>
        /// 選擇頁面
        /// </summary>
        /// <param name="page"></param>
        /// <returns></returns>
        public int SelectPage(int page)
        {
            // Clamped to 0..total-1, so out-of-range requests land on the first or last page, and
            // the clamped value is stored and returned; with one page every request becomes 0.
            page = Math.Max(page, 0);
            page = Math.Min(page, this.getTotalPage() - 1);

            switch (nowVideoWallStatus.videoWallStyle)
            {
                case VideoWallStyle.Style_1_Screen:
                    {
                        // Single view scrolls to the tile whose slot equals the page; searching by
                        // value finds the tag even after setChannelSequence has reordered the
                        // slots.
                        Object obj = channelSequenceDict.FirstOrDefault(v => (Int32)v.Value == page).Key;
                        this.ScrollControlIntoView(videoClientDict[obj]);
                    }
                    break;
                case VideoWallStyle.Style_4_Screen:
                    // With only 4 tiles there is one page and no scrolling is done.
                    if (this.Controls.Count == (int)VideoNum.Video_8 || this.Controls.Count == (int)VideoNum.Video_12)
                    {
                        switch (page)
                        {
                            case 0:
                                {
                                    Object obj = channelSequenceDict.FirstOrDefault(v => (Int32)v.Value == 0).Key;
                                    this.ScrollControlIntoView(videoClientDict[obj]);
                                }
                                break;
                            case 1:
                                {
                                    // ScrollControlIntoView scrolls just far enough to show a
                                    // control, so scrolling to slot 0 first resets to the left;
                                    // the move to slot 7 then comes from the left and stops with
                                    // its right edge, the end of the second page, at the wall's
                                    // right edge.
                                    Object obj = channelSequenceDict.FirstOrDefault(v => (Int32)v.Value == 0).Key;
                                    this.ScrollControlIntoView(videoClientDict[obj]);
                                    obj = channelSequenceDict.FirstOrDefault(v => (Int32)v.Value == 7).Key;
                                    this.ScrollControlIntoView(videoClientDict[obj]);
                                }
                                break;
                            case 2:
                                {
                                    // Slot 11 ends at the far right of the content, so showing it
                                    // shows the whole third page.
                                    Object obj = channelSequenceDict.FirstOrDefault(v => (Int32)v.Value == 11).Key;
                                    this.ScrollControlIntoView(videoClientDict[obj]);
                                }
                                break;
                        }
                    }
                    break;
                case VideoWallStyle.Style_8_Screen_1:
                    {
                        // Scrolling to slot 11 shows the whole second page.
                        Object obj = channelSequenceDict.FirstOrDefault(v => (Int32)v.Value == (page == 0 ? 0 : 11)).Key;
                        this.ScrollControlIntoView(videoClientDict[obj]);
                    }
                    break;
            }

            // Styles not handled above do no scrolling; only the stored page changes.
            nowVideoWallStatus.page = page;
            return page;
        }

        /// <summary>
        /// 選擇視窗
        /// </summary>
        /// <param name="chTag"></param>
        /// <returns></returns>
        public int SelectChannel(int chTag)
        {
            // Recolors titles like a tile click but neither changes page nor raises
            // Event_SelectVideoClient; returns 0, or -1 for a tag with no tile, e.g. 8 on a 4-tile
            // wall. Open must have run, as videoClientDict is null otherwise.
            if (videoClientDict.ContainsKey(chTag))
            {
                //恢復顏色
                if (videoClientDict.ContainsKey(selectTag))
                {
                    // The previous tile goes back to white on gray, not the dim gray a tile starts
                    // with.
                    videoClientDict[selectTag].setTitleBackColor(Color.Gray);
                    videoClientDict[selectTag].setTitleColor(Color.White);
                }

                //更新顏色
                videoClientDict[chTag].setTitleBackColor(this.selectVideoColor);
                videoClientDict[chTag].setTitleColor(this.selectTextColor);

                selectTag = chTag;

                return 0;
            }
            else
            {
                return -1;
            }
        }

        /// <summary>
        /// 設定選擇顏色
        /// </summary>
        /// <param name="color"></param>
        public void setSelectColor(Color color)
        {
            this.selectVideoColor = color;
            // Applied at once to the selected tile; other tiles get it when they are selected.
            videoClientDict[selectTag].setTitleBackColor(this.selectVideoColor);
        }

        /// <summary>
        /// 設定選擇文字顏色
        /// </summary>
        /// <param name="color"></param>
        public void setSelectTextColor(Color color)
        {
            this.selectTextColor = color;
            // Applied at once to the selected tile's title text.
            videoClientDict[selectTag].setTitleColor(this.selectTextColor);
        }

        /// <summary>
        /// 設定視窗播放順序
        /// </summary>
        /// <param name="sequenceArray"></param>
        /// <returns></returns>
        public Int32 setChannelSequence(Int32[] sequenceArray)
        {
            // Accepts only a permutation of 0..11: length 12 with every number present, e.g.
            // {1,0,2,...,11}; anything else returns -1 with nothing changed.
            if (sequenceArray.Length != 12)
            {
                return -1;
            }
            for (Int32 i = 0; i < sequenceArray.Length; i++)
            {
                if (Array.IndexOf(sequenceArray, i) < 0)
                {
                    //error
                    return -1;
                }
            }
            // Each tile's slot becomes the index of its tag in the array, so value v at index s
            // puts tile v in slot s; only existing tiles are updated, so on a 4-tile wall the
            // entries for tags 4..11 keep their old slots.
            System.Threading.Tasks.Parallel.ForEach(
                videoClientDict.Keys,
                key => channelSequenceDict[videoClientDict[key].tag] = Array.IndexOf(sequenceArray, key)
            );

            // Redone at once so tiles move to their new slots and the selection's page follows.
            UpdateUI(nowVideoWallStatus.videoWallStyle);

            return 0;
        }

        /// <summary>
        /// 取得頻道顯示
        /// </summary>
        /// <returns></returns>
        public bool[] getChannelNeedShow()
        {
            // One flag per tag, true when that tile's slot lies on the current page: single view
            // marks only the slot equal to the page, 4-view the slots page*4..page*4+3 (page 1
            // gives 4..7), and every other style, Style_8_Screen_1 included, marks all.
            VideoWallStyle style = this.getCurrectStyle();
            int page = this.getCurrectPage();

            Func<Int32, bool> pdFunc;
            switch (style)
            {
                case VideoWall.VideoWallStyle.Style_1_Screen:
                    pdFunc = (i) => (i == page);
                    break;
                case VideoWall.VideoWallStyle.Style_4_Screen:
                    pdFunc = (i) => ((i / 4) == page);
                    break;
                default:
                    pdFunc = (_) => true;
                    break;
            }

            // Sized by channelSequenceDict, so it has 12 entries whatever the tile count, indexed
            // by tag.
            bool[] chNeedShow = new bool[this.channelSequenceDict.Count];
            foreach (var item in this.channelSequenceDict)
            {
                chNeedShow[(int)item.Key] = pdFunc((Int32)item.Value);
            }
            return chNeedShow;
        }

        //選擇畫面
        private void EventSelectVideoClient(Object chTag)
        {
            // Shared selection path for tile clicks, UpdateUI and double-clicks; a null tag does
            // nothing.
            if (chTag == null)
            {
                return;
            }

            //恢復顏色
            if (selectTag != null)
            {
                // After Open selectTag is never null, so the old highlight is cleared before the
                // new one is set; choosing the same tile clears and sets it again.
                videoClientDict[selectTag].setTitleBackColor(Color.Gray);
                videoClientDict[selectTag].setTitleColor(Color.White);
            }

            //更新顏色
            videoClientDict[chTag].setTitleBackColor(this.selectVideoColor);
            videoClientDict[chTag].setTitleColor(this.selectTextColor);

            selectTag = chTag;

            // The page follows the selected tile's slot: in single view the page is the slot, in
            // 4-view a tile in slot 9 gives page 9/4 = 2, and in the first 8-view 9/8 = 1.
            int tempSequence = (Int32)channelSequenceDict[chTag];

            switch (nowVideoWallStatus.videoWallStyle)
            {
                case VideoWallStyle.Style_1_Screen:
                    {
                        this.SelectPage(tempSequence);
                        nowVideoWallStatus.page = tempSequence;
                    }
                    break;
                case VideoWallStyle.Style_4_Screen:
                case VideoWallStyle.Style_8_Screen_1:
                    {
                        int currectPage = tempSequence / (nowVideoWallStatus.videoWallStyle == VideoWallStyle.Style_4_Screen ? 4 : 8);
                        this.SelectPage(currectPage);
                        nowVideoWallStatus.page = currectPage;
                    }
                    break;
                case VideoWallStyle.Style_8_Screen_2:
                case VideoWallStyle.Style_9_Screen:
                case VideoWallStyle.Style_12_Screen:
                    {
                        // These grids show all their slots on one page, so the view is reset to
                        // page 0.
                        this.SelectPage(0);
                        nowVideoWallStatus.page = 0;
                    }
                    break;
            }

            if (Event_SelectVideoClient != null)
            {
                Event_SelectVideoClient(chTag);
            }
        }

        //控制放大縮小
        private void EventDoubleClick(Object chTag)
        {
            // Double-click toggles zoom: from a grid it remembers that grid and shows the clicked
            // tile in single view; from single view it returns to the remembered grid on the page
            // holding the tile.
            int chSequence = (Int32)channelSequenceDict[chTag];

            switch (nowVideoWallStatus.videoWallStyle)
            {
                case VideoWallStyle.Style_1_Screen:
                    {
                        //restore
                        if (oldVideoWallStatus.videoWallStyle == VideoWallStyle.Style_4_Screen)
                        {
                            // Going back to 4-view, the page is the slot's group of four (of eight
                            // in the first 8-view); in other grids the slot number is passed and
                            // SelectPage clamps it to the single page.
                            chSequence = chSequence / 4;
                        }
                        else if (oldVideoWallStatus.videoWallStyle == VideoWallStyle.Style_8_Screen_1)
                        {
                            chSequence = chSequence / 8;
                        }

                        // Selection runs while the style is still single view; UpdateUI then
                        // re-selects under the restored style, and SelectPage scrolls, e.g. slot 6
                        // back in 4-view gives page 1.
                        EventSelectVideoClient(chTag);
                        UpdateUI(oldVideoWallStatus.videoWallStyle);
                        this.SelectPage(chSequence);
                    }
                    break;
                case VideoWallStyle.Style_4_Screen:
                case VideoWallStyle.Style_8_Screen_1:
                case VideoWallStyle.Style_8_Screen_2:
                case VideoWallStyle.Style_9_Screen:
                case VideoWallStyle.Style_12_Screen:
                    {
                        // Only the style is remembered; the page is worked out from the slot on
                        // the way back.
                        oldVideoWallStatus.videoWallStyle = nowVideoWallStatus.videoWallStyle;

                        EventSelectVideoClient(chTag);
                        UpdateUI(VideoWallStyle.Style_1_Screen);
                        // In single view the page equals the slot, so the tile's own slot is
                        // scrolled to.
                        this.SelectPage(chSequence);
                    }
                    break;
            }

            // Raised after the new layout, so subscribers see the final page and style.
            if (Event_CurrectPage != null)
            {
                Event_CurrectPage(nowVideoWallStatus.page, nowVideoWallStatus.videoWallStyle);
            }
        }

        //視窗大小改變
        private void VideoWall_Resize(Object sender, EventArgs e)
        {
            // Handles the parent's Resize: relays out with the current style, then reports it.
            UpdateUI(nowVideoWallStatus.videoWallStyle);
            if (Event_SizeChange != null)
            {
                Event_SizeChange(nowVideoWallStatus.page, nowVideoWallStatus.videoWallStyle);
            }
        }

        //視窗大小改變並改變
        private void VideoWall_SizeChangeEnd(Object sender, EventArgs e)
        {
            // Handles the parent's SizeChanged: relays out with the current style, then reports
            // it.
            UpdateUI(nowVideoWallStatus.videoWallStyle);
            if (Event_SizeChangeEnd != null)
            {
                Event_SizeChangeEnd(nowVideoWallStatus.page, nowVideoWallStatus.videoWallStyle);
            }
        }

        //滑鼠滾輪
        private void VideoWall_MouseWheel(Object sender, MouseEventArgs e)
        {
            // A positive Delta, wheel turned away from the user, moves back a page; zero or
            // negative moves forward.
            int val = e.Delta;
            switch (nowVideoWallStatus.videoWallStyle)
            {
                case VideoWallStyle.Style_1_Screen:
                    {
                        // Steps one page per notch and clamps to 0..count-1, e.g. at page 0
                        // turning back stays on 0; the tile whose slot equals the page is then
                        // scrolled into view.
                        if (val > 0)
                        {
                            nowVideoWallStatus.page--;
                        }
                        else
                        {
                            nowVideoWallStatus.page++;
                        }

                        if (nowVideoWallStatus.page < 0)
                        {
                            nowVideoWallStatus.page = 0;
                        }
                        if (nowVideoWallStatus.page >= this.Controls.Count)
                        {
                            nowVideoWallStatus.page = this.Controls.Count - 1;
                        }

                        Object obj = channelSequenceDict.FirstOrDefault(v => (Int32)v.Value == nowVideoWallStatus.page).Key;
                        this.ScrollControlIntoView(videoClientDict[obj]);
                    }
                    break;
                case VideoWallStyle.Style_4_Screen:
                    // With only 4 tiles there is just one page, so the wheel does not page.
                    if (this.Controls.Count == (int)VideoNum.Video_8 || this.Controls.Count == (int)VideoNum.Video_12)
                    {
                        // Toggles between pages 0 and 1: turning up scrolls to slot 0, turning
                        // down to slot 7.
                        if (val > 0)
                        {
                            nowVideoWallStatus.page = 0;
                            Object obj = channelSequenceDict.FirstOrDefault(v => (Int32)v.Value == 0).Key;
                            this.ScrollControlIntoView(videoClientDict[obj]);
                        }
                        else
                        {
                            nowVideoWallStatus.page = 1;
                            Object obj = channelSequenceDict.FirstOrDefault(v => (Int32)v.Value == 7).Key;
                            this.ScrollControlIntoView(videoClientDict[obj]);
                        }
                    }
                    break;
                case VideoWallStyle.Style_8_Screen_2:
                    // This grid has one page, so the wheel only resets the page number.
                    nowVideoWallStatus.page = 0;
                    break;
                case VideoWallStyle.Style_8_Screen_1:
                    // Turned down, the wheel shows the second page where there is one.
                    this.SelectPage(val > 0 ? 0 : 1);
                    break;
                default:
                    break;
            }

            // Raised after every wheel turn, also in styles where nothing changed.
            if (Event_CurrectPage != null)
            {
                Event_CurrectPage(nowVideoWallStatus.page, nowVideoWallStatus.videoWallStyle);
            }
        }

        private void InitializeComponent()
        {
            this.SuspendLayout();
            this.ResumeLayout(false);
        }

    }
}
