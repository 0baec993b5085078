/*
 * Draws a horizontal playback slider onto the control through DrawSDL and turns mouse presses,
 * drags and releases on it into second offsets and Unix-second timestamps, which it reports
 * through four events. Open fixes the time range, builds the geometry in DefaultValue and starts a
 * background thread. That thread repeatedly marshals a full redraw onto the UI thread with Invoke,
 * so drawing runs on the same thread as the mouse handlers that move the knob. setEventStatus
 * turns a per-second status byte array into start/end pairs, which DrawTimeline paints as colored
 * bands under the bar. setSec moves the knob from outside during playback, and Close stops the
 * thread and detaches everything.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;

using Plugin.SDK.HS_Utility;
using Plugin.SDK.SDL2;

namespace MRPlayerLib2.FlyController
{
    public class FlyController : Control
    {
        /// <summary>
        /// All four callbacks carry the same triple: the offset in seconds from startTime, the
        /// absolute timestamp startTime + sec, and the status of that second, with Ending
        /// substituted once the timestamp reaches endTime.
        /// </summary>
        public delegate void CallBack_CurrentSecond(int sec, uint timestamp, VideoStatus status);
        public delegate void CallBack_FlyControllerDown(int sec, uint timestamp, VideoStatus status);
        public delegate void CallBack_FlyControllerMove(int sec, uint timestamp, VideoStatus status);
        public delegate void CallBack_FlyControllerUp(int sec, uint timestamp, VideoStatus status);
        /// <summary>
        /// Video, Event and None match the per-second bytes given to setEventStatus; Ending is
        /// never stored there and is produced only by the event-raising code. A byte of 3 is
        /// grouped with Event for ranges and colors, but casting it here yields an unnamed value of
        /// 3.
        /// </summary>
        public enum VideoStatus
        {
            Ending = -1,
            None    = 0,
            Video   = 1,
            Event   = 2,
        }
        /// <summary>
        /// Origin of the slider bar in client pixels; DefaultValue places the bar here and DrawTime
        /// uses y to put the time text above the bar.
        /// </summary>
        private class InitBackgroupPosition
        {
            public static int x = 5;
            public static int y = 25;
        }
        /// <summary>
        /// Drawable part of the slider: rect is what gets drawn, and position caches its edges for
        /// HitTest, so position has to be recomputed whenever rect changes size or place.
        /// </summary>
        private struct ObjectStruct
        {
            public SDL.SDL_Color speedColor;
            public SDL.SDL_Color color;
            public SDL.SDL_Rect rect;
            public Position position;
            public ObjectTag tag;
        }
        /// <summary>
        /// Results of HitTest; ERROR means the point lies outside both knob and bar, and None is
        /// returned while a drag is in progress.
        /// </summary>
        public enum ObjectTag
        {
            ERROR = -1,
            None = 0,
            Backgroup = 1000,
            Circle = 1001,
            Timeline = 1002,
        }
        private struct Offset
        {
            public int x;
            public int y;
        }
        private struct Position
        {
            public int top;
            public int bottom;
            public int left;
            public int right;
        }
        /// <summary>
        /// One end of a status run; setEventStatus stores these in pairs, start at an even index
        /// and end at the next odd index, which DrawTimeline relies on.
        /// </summary>
        private struct StatusStruct
        {
            public int    index;
            public byte   status;
        }

        private DrawSDL drawSDL;
        private IntPtr circlePointer;
        private Thread drawThread;
        private SDL.SDL_Color backgroupColor;
        /// <summary>
        /// Per-second status bytes, one per second of the range, used to look up the status
        /// reported with each event.
        /// </summary>
        private byte[] statusArray;
        /// <summary>
        /// Length of the range in seconds (endTime - startTime), and also the required length of
        /// the status array.
        /// </summary>
        private int totleSec;
        /// <summary>
        /// Pixels per second along the bar, not seconds; every conversion between knob x and
        /// seconds divides or multiplies by it.
        /// </summary>
        private double intervalSec;
        private uint startTime;
        private uint endTime;
        /// <summary>
        /// Timestamp that DrawTime shows; updated by setSec and the mouse handlers whenever they
        /// raise an event.
        /// </summary>
        private uint nowTime;
        /// <summary>
        /// Playback speed shown next to the time; DrawTime uses its sign and size to choose the
        /// text.
        /// </summary>
        private int speed;
        /// <summary>
        /// True from a press on the knob or bar until release; it switches the redraw interval to
        /// 20 ms and makes HitTest stop hit testing.
        /// </summary>
        private bool isDownOnIndicator;
        /// <summary>
        /// True while hovering has enlarged the bar and knob, so growing and shrinking each happen
        /// only once.
        /// </summary>
        private bool isBigIndicator;
        private bool isShowTimeline;
        private bool isShowTime;
        private bool daylightSaving;
        private Offset offset;
        private ObjectStruct backgroupObj;
        private ObjectStruct circleObj;
        private ObjectStruct timelineObj;

        public event CallBack_CurrentSecond             Event_CurrentSecond;
        public event CallBack_FlyControllerDown         Event_FlyControllerDown;
        public event CallBack_FlyControllerMove         Event_FlyControllerMove;
        public event CallBack_FlyControllerUp           Event_FlyControllerUp;

        /// <summary>
        /// Unix epoch in UTC; nowTime counts seconds from it.
        /// </summary>
        private DateTime dtUnixBase = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        private List<StatusStruct> statusRanges = new List<StatusStruct>();
        /// <summary>
        /// Sets the color DrawUpdateThread clears to before each frame; nothing else is set up
        /// until Open.
        /// </summary>
        public FlyController()
        {
            isShowTime = true;
            isShowTimeline = false;

            backgroupColor.r = 100;
            backgroupColor.g = 100;
            backgroupColor.b = 100;
            backgroupColor.a = 0;
        }

        /// <summary>
        /// Both times are Unix seconds with endTime after startTime; e.g. 1000 and 4600 give
        /// totleSec 3600. Open must come before setEventStatus, which checks the array length
        /// against totleSec.
        /// </summary>
        public void Open(uint startTime, uint endTime)
        {
            daylightSaving = false;
            nowTime = startTime;
            this.startTime = startTime;
            this.endTime = endTime;
            totleSec = (int)(endTime - startTime);
            Open();
        }

        /// <summary>
        /// Order matters: DefaultValue needs drawSDL for the knob texture, and the geometry must
        /// exist before the draw thread's first frame. A second call reuses the existing renderer
        /// and thread.
        /// </summary>
        private void Open()
        {
            if (drawSDL == null)
            {
                drawSDL = new DrawSDL();
                // Reading Handle creates the window handle if it does not exist yet, so the SDL
                // surface binds to this control.
                drawSDL.Open(Handle);
                drawSDL.SetFont(null, 16, DrawSDL.FontStyle.Bold);
            }

            DefaultValue();

            if (drawThread == null)
            {
                drawThread = new Thread(DrawUpdateThread);
                drawThread.IsBackground = true;
                drawThread.Start();
            }

            // Subscribing after DefaultValue means SizeChanged cannot run before drawSDL exists.
            MouseDown += new MouseEventHandler(FlyController_MouseDown);
            MouseMove += new MouseEventHandler(FlyController_MouseMove);
            MouseUp += new MouseEventHandler(FlyController_MouseUp);
            SizeChanged += new EventHandler(FlyController_SizeChanged);
        }

        /// <summary>
        /// Leaves drawSDL alive so a later Open reuses it; statusArray and isShowTimeline keep
        /// their values.
        /// </summary>
        public void Close()
        {
            if (drawThread != null && drawThread.IsAlive)
            {
                // Aborting raises ThreadAbortException in the draw loop, which its catch swallows;
                // Join waits until the loop has exited before the surface is cleared.
                drawThread.Abort();
                drawThread.Join();
                drawThread = null;
            }

            if (drawSDL != null)
            {
                // Clears with a fixed gray rather than backgroupColor, so the control shows an
                // empty panel once stopped.
                drawSDL.DrawClear(100, 100, 100, 0);
                drawSDL.DrawUpdate();
            }

            statusRanges.Clear();
            circlePointer = IntPtr.Zero;

            // Removing a freshly created delegate works because delegate equality compares target
            // and method, so these lines undo the subscriptions made in Open.
            MouseDown -= new MouseEventHandler(FlyController_MouseDown);
            MouseMove -= new MouseEventHandler(FlyController_MouseMove);
            MouseUp -= new MouseEventHandler(FlyController_MouseUp);
            SizeChanged -= new EventHandler(FlyController_SizeChanged);

            // Inside the class the field-like events can be set to null, which drops every outside
            // subscriber so a reopened control starts with none.
            Event_CurrentSecond = null;
            Event_FlyControllerDown = null;
            Event_FlyControllerMove = null;
            Event_FlyControllerUp = null;
        }

        /// <summary>
        /// Returns -1 and changes nothing when the array length is not totleSec; otherwise it
        /// returns 0, replaces the ranges and turns the timeline on. Each run of consecutive 1s, or
        /// of consecutive 2s and 3s mixed, becomes one start/end pair.
        /// </summary>
        public int setEventStatus(byte[] status)
        {
            if (status.Length != totleSec)
            {
                return -1;
            }

            statusArray = status;
            isShowTimeline = true;
            statusRanges.Clear();

            for (int i = 0; i < status.Length; i++)
            {
                switch (status[i])
                {
                    case (byte)VideoStatus.Video:
                        {
                            // For [0,1,1,1,2,3,0], the Video case at i=1 stores start 1 and end 3,
                            // then the Event case at i=4 stores start 4 and end 5. For a single 1
                            // followed by 0, end.index is set to the next second before the loop
                            // runs and is left there, so every pair is at least one apart.
                            StatusStruct start = new StatusStruct();
                            StatusStruct end = new StatusStruct();

                            start.index = i;
                            start.status = status[i];

                            i++;
                            end.index = i;
                            // end.status is the byte after the start, or the start's own byte when
                            // the run begins on the last second; DrawTimeline reads only the
                            // start's status.
                            end.status = i < status.Length ? status[i] : status[i - 1];

                            // end.index stays on the last second of the run. The loop leaves i on
                            // the first second outside it; the step back lets the outer loop's i++
                            // land there, so a run that begins there is kept.
                            for (; i < status.Length; i++)
                            {
                                if ((byte)VideoStatus.Video != status[i])
                                {
                                    break;
                                }
                                end.index = i;
                            }
                            i--;

                            statusRanges.Add(start);
                            statusRanges.Add(end);
                        }
                        break;

                    case (byte)VideoStatus.Event:
                    // Byte 3 starts and continues runs exactly like Event, so a run such as 2,3,2
                    // becomes one pair whose start status is 2.
                    case 3:
                        {
                            StatusStruct start = new StatusStruct();
                            StatusStruct end = new StatusStruct();

                            start.index = i;
                            start.status = status[i];

                            i++;
                            end.index = i;
                            end.status = i < status.Length ? status[i] : status[i - 1];

                            for (; i < status.Length; i++)
                            {
                                if (((byte)VideoStatus.Event != status[i]) && (3 != status[i]))
                                {
                                    break;
                                }
                                end.index = i;
                            }
                            i--;

                            statusRanges.Add(start);
                            statusRanges.Add(end);
                        }
                        break;

                    default:
                        break;
                }

                continue;
            }
            return 0;
        }

        /// <summary>
        /// Only hides the bands and ticks; the ranges and status array stay, and only
        /// setEventStatus turns them back on.
        /// </summary>
        public void HideEventStatus()
        {
            isShowTimeline = false;
        }

        /// <summary>
        /// Returns startTime plus the end index of the last pair, e.g. 1000 + 5 = 1005 for the
        /// trace in setEventStatus, or 0 when no ranges exist.
        /// </summary>
        public uint FinalTime()
        {
            if (statusRanges.Count > 0)
            {
                return (uint)(statusRanges[statusRanges.Count - 1].index + startTime);
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// Each part is cast to byte, so values outside 0-255 keep only their low 8 bits in the
        /// default unchecked context; the color takes effect on the next frame.
        /// </summary>
        public void setBackgroupColor(int r, int g, int b, int a)
        {
            backgroupColor.r = (byte)r;
            backgroupColor.g = (byte)g;
            backgroupColor.b = (byte)b;
            backgroupColor.a = (byte)a;
        }

        /// <summary>
        /// When set, DrawTime adds one hour to the shown time.
        /// </summary>
        public void setDaylightSaving(bool daylightSaving)
        {
            this.daylightSaving = daylightSaving;
        }

        public void setSpeedText(int speed)
        {
            this.speed = speed;
        }

        /// <summary>
        /// Moves the knob only; positions beyond the ends are clamped visually in Draw. Status is
        /// None when there is no array or sec is past its end, and the event gets Ending once
        /// startTime + sec reaches endTime, e.g. sec 3600 with range 1000–4600. nowTime, and with
        /// it the shown time, changes only when a handler is attached.
        /// </summary>
        public void setSec(int sec)
        {
            circleObj.rect.x = SecondToCoordinateX(sec);

            if(Event_CurrentSecond != null)
            {
                VideoStatus status = VideoStatus.None;

                if(statusArray != null && sec < statusArray.Length)
                {
                    status = (VideoStatus)statusArray[sec];
                }

                nowTime = startTime + (uint)sec;

                if (nowTime < endTime)
                {
                    Event_CurrentSecond(sec, nowTime, status);
                }
                else
                {
                    Event_CurrentSecond(sec, nowTime, VideoStatus.Ending);
                }
            }
        }

        /// <summary>
        /// Works like the int overload but takes an absolute timestamp; timestamps before startTime
        /// are ignored entirely, with no knob move and no event.
        /// </summary>
        public void setSec(uint timestamp)
        {
            if (timestamp < startTime)
            {
                return;
            }

            int sec = (int)(timestamp - startTime);
            circleObj.rect.x = SecondToCoordinateX(sec);

            if (Event_CurrentSecond != null)
            {
                VideoStatus status = VideoStatus.None;

                if (statusArray != null && sec < statusArray.Length)
                {
                    status = (VideoStatus)statusArray[sec];
                }

                nowTime = startTime + (uint)sec;

                if (nowTime < endTime)
                {
                    Event_CurrentSecond(sec, nowTime, status);
                }
                else
                {
                    Event_CurrentSecond(sec, nowTime, VideoStatus.Ending);
                }
            }
        }

        /// <summary>
        /// Passing true hides the date and speed text above the bar.
        /// </summary>
        public void HideTime(bool hide)
        {
            isShowTime = !hide;
        }

        /// <summary>
        /// Rebuilds all geometry from the current Width and resets drag and hover state; called
        /// from Open and after every resize. It needs drawSDL, since it creates a new knob texture.
        /// </summary>
        private void DefaultValue()
        {
            isDownOnIndicator = false;
            isBigIndicator = false;

            offset.x = 0;
            offset.y = 0;

            //Backgroup
            {
                backgroupObj.tag = ObjectTag.Backgroup;

                backgroupObj.color.r = 220;
                backgroupObj.color.g = 220;
                backgroupObj.color.b = 220;
                backgroupObj.color.a = 200;

                backgroupObj.rect.x = InitBackgroupPosition.x;
                backgroupObj.rect.y = InitBackgroupPosition.y;
                // The bar spans the width with a 5-pixel margin on each side, e.g. Width 610 gives
                // a 600-pixel bar.
                backgroupObj.rect.w = Width - backgroupObj.rect.x * 2;
                backgroupObj.rect.h = 8;

                backgroupObj.position.left = backgroupObj.rect.x;
                backgroupObj.position.top = backgroupObj.rect.y;
                backgroupObj.position.right = backgroupObj.rect.x + backgroupObj.rect.w;
                backgroupObj.position.bottom = backgroupObj.rect.y + backgroupObj.rect.h;
            }

            //Circle
            {
                circleObj.tag = ObjectTag.Circle;

                circleObj.color.r = 245;
                circleObj.color.g = 222;
                circleObj.color.b = 80;
                circleObj.color.a = 255;

                circlePointer = drawSDL.GetFillCircleTexture(20, circleObj.color);//直徑 = 20,顏色 = 245, 222, 80

                // The knob is twice the bar height, 16 by 16, and its top at 25 - 4 = 21 puts its
                // center at y 29, the bar's center.
                circleObj.rect.y = backgroupObj.rect.y - backgroupObj.rect.h / 2;
                circleObj.rect.w = backgroupObj.rect.h * 2;
                circleObj.rect.h = backgroupObj.rect.h * 2;
                // The knob's center starts on the bar's left edge: x = 5 - 8 = -3.
                circleObj.rect.x = backgroupObj.rect.x - (circleObj.rect.w >> 1);

                circleObj.position.left = circleObj.rect.x;
                circleObj.position.top = circleObj.rect.y;
                circleObj.position.right = circleObj.rect.x + circleObj.rect.w;
                circleObj.position.bottom = circleObj.rect.y + circleObj.rect.h;
            }

            //Timeline
            {
                timelineObj.tag = ObjectTag.Timeline;

                timelineObj.color.r = 250;
                timelineObj.color.g = 250;
                timelineObj.color.b = 250;
                timelineObj.color.a = 255;

                timelineObj.speedColor.r = 255;
                timelineObj.speedColor.g = 100;
                timelineObj.speedColor.b = 100;
                timelineObj.speedColor.a = 255;

                timelineObj.rect.x = backgroupObj.rect.x;
                // The timeline band sits 10 pixels below the bar's top, 2 pixels under its bottom.
                timelineObj.rect.y = backgroupObj.rect.y + 10;
                timelineObj.rect.w = backgroupObj.rect.w;
                timelineObj.rect.h = 5;

                // E.g. 600 pixels over 3600 seconds gives 1/6 pixel per second. Because this is a
                // double division, a totleSec of 0 yields infinity instead of throwing.
                intervalSec = (double)timelineObj.rect.w / (double)totleSec;
            }
        }

        /// <summary>
        /// Draws one frame back to front: bar, optional bands and ticks, knob, optional time, then
        /// the played part of the bar in the knob color with a width equal to the knob center's x,
        /// and finally presents it. Runs on the UI thread via DrawUpdateThread.
        /// </summary>
        private void Draw()
        {
            int radius = (circleObj.rect.w / 2);

            // Keeps the knob center between 0 and Width so the knob stays at least half visible;
            // only rect.x changes, not the cached position.
            if ((circleObj.rect.x + radius) < 2)
            {
                circleObj.rect.x = -(radius);
            }
            else if(Width <= (circleObj.rect.x + radius))
            {
                circleObj.rect.x = Width - radius;
            }

            //Draw Slide
            drawSDL.DrawFillRect(backgroupObj.rect, backgroupObj.color);

            //Draw Timeline
            if (isShowTimeline)
            {
                DrawTimeline();
            }
            //Draw Circle
            drawSDL.DrawImage(circlePointer, circleObj.rect.x, circleObj.rect.y, circleObj.rect.w, circleObj.rect.h);

            //Draw Time
            if (isShowTime)
            {
                DrawTime();
            }

            //Draw Left to Circle
            drawSDL.DrawFillRect(backgroupObj.rect.x, backgroupObj.rect.y, circleObj.rect.x + radius, backgroupObj.rect.h, circleObj.color);
            // Presents everything drawn since the DrawClear in the thread's frame.
            drawSDL.DrawUpdate();
            return;
        }

        /// <summary>
        /// Draws the timeline band, one colored rectangle per status pair, then a fixed 60-minute
        /// scale under it.
        /// </summary>
        private void DrawTimeline()
        {
            drawSDL.DrawFillRect(timelineObj.rect, timelineObj.color);

            //Draw Status
            int length;
            double alginment;
            SDL.SDL_Color status;
            SDL.SDL_Rect rect;
            for (int i = 0; i < statusRanges.Count; i += 2)
            {
                // Length is the end index minus the start index, so a one-second run counts as 1.
                length = statusRanges[i + 1].index - statusRanges[i].index;
                
                // Converts seconds to pixels with intervalSec; e.g. start 120 at 1/6 px/s gives x
                // = 20 + 5 = 25.
                rect.x = (int)(statusRanges[i].index * intervalSec) + backgroupObj.rect.x;
                rect.y = timelineObj.rect.y;
                // The +1 keeps every band at least one pixel wide, even when it spans less than a
                // pixel.
                rect.w = (int)(length * intervalSec) + 1;
                rect.h = timelineObj.rect.h;

                status.r = 0;
                status.g = 0;
                status.b = 0;
                status.a = 255;

                // Video runs are blue; Event and 3 runs are red.
                switch (statusRanges[i].status)
                {
                    case (byte)VideoStatus.Video:
                        status.r = 0;
                        status.g = 0;
                        status.b = 250;
                        status.a = 255;
                        break;

                    case (byte)VideoStatus.Event:
                    case 3:
                        status.r = 250;
                        status.g = 0;
                        status.b = 0;
                        status.a = 255;
                        break;
                }

                drawSDL.DrawFillRect(rect, status);
            }

            // The scale always divides the timeline width into 60 parts labelled in minutes,
            // independent of totleSec; a 600-pixel line puts a mark every 10 pixels.
            alginment = timelineObj.rect.w / 60.0;
            SDL.SDL_Color red;
            red.r = 255;
            red.g = 30;
            red.b = 30;
            red.a = 255;
            int yloc = timelineObj.rect.y + timelineObj.rect.h;
            for (int i = 0; i <= 60; i++)
            {
                int markX = (int)(i * alginment) + backgroupObj.rect.x;

                // Every tenth mark is a 10-pixel red tick with a label; other multiples of five
                // are 10-pixel ticks and the rest are 5 pixels, both in the timeline color.
                if ((i % 10) == 0)
                {
                    drawSDL.DrawLine(markX, yloc, markX, yloc + 10, red);

                    switch (i)
                    {
                        // The first label is left-aligned at its mark, the last is right-aligned
                        // so it ends there, and the others are centered, which keeps all text
                        // within the bar's span.
                        case 0:
                            drawSDL.DrawString(i.ToString() + "min", markX, yloc + 13, timelineObj.color);
                            break;
                        case 60:
                            SDL.SDL_Rect rect1;
                            drawSDL.GetDrawStringRect(i.ToString() + "min", out rect1);
                            drawSDL.DrawString(i.ToString() + "min", markX - rect1.w, yloc + 13, timelineObj.color);
                            break;
                        default:
                            SDL.SDL_Rect rect2;
                            drawSDL.GetDrawStringRect(i.ToString() + "min", out rect2);
                            drawSDL.DrawString(i.ToString() + "min", markX - (rect2.w / 2), yloc + 13, timelineObj.color);
                            break;
                    }
                }
                else if ((i % 5) == 0)  
                    drawSDL.DrawLine(markX, yloc, markX, yloc + 10, timelineObj.color);
                else
                    drawSDL.DrawLine(markX, yloc, markX, yloc + 5, timelineObj.color);
            }
        }

        /// <summary>
        /// Converts nowTime to local wall time and draws it above the bar, followed by the speed
        /// text; the text is tied horizontally to the knob and clamped to the bar.
        /// </summary>
        private void DrawTime()
        {
            int addTime = 0;    //For Daylight Saving

            if(daylightSaving)
            {
                addTime = 3600;
            }

            DateTime dtUnixTime = dtUnixBase.AddSeconds(nowTime);
            dtUnixTime = dtUnixTime.AddSeconds(addTime);

            // BaseUtcOffset ignores daylight saving, so the extra hour comes only from the
            // daylightSaving flag.
            DateTime dtLocal = dtUnixTime.Add(TimeZoneInfo.Local.BaseUtcOffset);

            // Month, day, hour, minute and second are formatted as two digits before composing;
            // the hour is right-aligned in four characters, so two spaces precede it.
            string time = string.Format("{0,4}/{1,2}/{2,2} {3,4}:{4:00}:{5,2}", dtLocal.Year, dtLocal.Month.ToString("00"), dtLocal.Day.ToString("00"), dtLocal.Hour.ToString("00"), dtLocal.Minute.ToString("00"), dtLocal.Second.ToString("00"));
            SDL.SDL_Rect rect1;
            drawSDL.GetDrawStringRect(time, out rect1);

            string speedText = "";
            int speedWidth = 0;
            // Speed above 1 shows ">>" and the value, and below 1 shows "<<" and its absolute
            // value; exactly 1 leaves the text empty. Speed 0 still reserves the width of its text
            // in the clamp below, but nothing is drawn for it.
            if (speed > 1)
            {
                speedText = "  >>" + speed;
                SDL.SDL_Rect rect2;
                drawSDL.GetDrawStringRect(speedText, out rect2);
                speedWidth = rect2.w;
            }
            else if (speed < 1)
            {
                speedText = "  <<" + Math.Abs(speed); ;
                SDL.SDL_Rect rect2;
                drawSDL.GetDrawStringRect(speedText, out rect2);
                speedWidth = rect2.w;
            }

            int halfTextWidth = (rect1.w / 2);
            // The text is centered over the knob rect's left x, then pushed inside the bar; when
            // it would pass the right end, the time and speed text together are placed to end at
            // the bar's right edge.
            int x = circleObj.rect.x - halfTextWidth;

            if (x < backgroupObj.rect.x)
            {
                x = backgroupObj.rect.x;
            }
            else if ((x + rect1.w + speedWidth) > (backgroupObj.rect.x + backgroupObj.rect.w))
            {
                x = backgroupObj.rect.x + backgroupObj.rect.w - rect1.w - speedWidth;
            }

            // y comes from the fixed origin, so the text does not move when hovering shifts the
            // bar up 2 pixels.
            drawSDL.DrawString(time, x, InitBackgroupPosition.y - rect1.h - 5, timelineObj.color);
            if (speed != 0)
            {
                drawSDL.DrawString(speedText, x + rect1.w, InitBackgroupPosition.y - rect1.h - 5, timelineObj.speedColor);
            }

        }
        /// <summary>
        /// Redraw loop for the control's lifetime. Each pass blocks in Invoke until the UI thread
        /// has drawn a frame, then sleeps 20 ms while dragging for smooth tracking, or 120 ms
        /// otherwise. Any exception, including the abort from Close or a failing Invoke, ends the
        /// loop silently.
        /// </summary>
        private void DrawUpdateThread()
        {
            try
            {
                while (true)
                {
                    Invoke(new Action(() =>
                    {
                        // A redraw still queued when Close aborted the thread is dropped.
                        if (drawThread == null)
                        {
                            return;
                        }
                        drawSDL.DrawClear(backgroupColor.r, backgroupColor.g, backgroupColor.b, backgroupColor.a);
                        Draw();
                    }));

                    if (isDownOnIndicator)
                    {
                        Utility.MRSleep(20);
                    }
                    else
                    {
                        Utility.MRSleep(120);
                    }
                }
            }
            catch (Exception ex)
            {

            }
        }

        /// <summary>
        /// The knob is tested before the bar, so it wins where they overlap. The bar's area is
        /// extended 10 pixels below its bottom to cover the timeline band too.
        /// </summary>
        ObjectTag HitTest(int x, int y)
        {

            // While dragging, this only records the pointer's offset from the knob's corner and
            // reports None, so a second press cannot restart a drag.
            if (isDownOnIndicator)
            {
                offset.x = x - circleObj.rect.x;
                offset.y = y - circleObj.rect.y;
                return ObjectTag.None;
            }

            if (((x >= circleObj.position.left) &&
                (y >= circleObj.position.top) &&
                (x <= circleObj.position.right) &&
                (y <= circleObj.position.bottom)))
            {
                return circleObj.tag;
            }

            if (((x >= backgroupObj.position.left) &&
                (y >= backgroupObj.position.top) &&
                (x <= backgroupObj.position.right) &&
                (y <= (backgroupObj.position.bottom + 10))))
            {
                return backgroupObj.tag;
            }

            return ObjectTag.ERROR;
        }

        /// <summary>
        /// Uses the knob's center: with bar x 5, knob x 47, width 16 and 0.5 px/s, (42 + 8) / 0.5
        /// gives 100. Pixels left of the bar give negative seconds, which the handlers filter out.
        /// </summary>
        private int CoordinateXToSecond()
        {
            return (int)(((double)(circleObj.rect.x - backgroupObj.rect.x) + (circleObj.rect.w / 2.0)) / this.intervalSec);
        }

        /// <summary>
        /// Inverse of CoordinateXToSecond: 100 s at 0.5 px/s gives (int)(5 + 50) - 8 = 47, the
        /// knob's left x with its center on that second.
        /// </summary>
        private int SecondToCoordinateX(int sec)
        {
            return (int)(backgroupObj.rect.x + sec * this.intervalSec) - (circleObj.rect.w / 2);
        }

        /// <summary>
        /// A press on the knob or bar starts a drag and jumps the knob to the pointer, so a click
        /// on the bar seeks there. The Down event has no upper bound on sec, so presses past the
        /// range report Ending.
        /// </summary>
        private void FlyController_MouseDown(object sender, MouseEventArgs e)
        {
            ObjectTag tag = HitTest(e.X, e.Y);
            if (tag == ObjectTag.Circle || tag == ObjectTag.Backgroup)
            {
                isDownOnIndicator = true;

                // Calculate center coordinates.
                circleObj.rect.x = e.X - (circleObj.rect.w / 2);

                // Get seconds
                int sec = CoordinateXToSecond();

                if (Event_FlyControllerDown != null && sec >= 0)
                {
                    VideoStatus status = VideoStatus.None;

                    if (statusArray != null && sec < statusArray.Length)
                    {
                        status = (VideoStatus)statusArray[sec];
                    }

                    nowTime = startTime + (uint)sec;

                    if (nowTime < endTime)
                    {
                        Event_FlyControllerDown(sec, nowTime, status);
                    }
                    else
                    {
                        Event_FlyControllerDown(sec, nowTime, VideoStatus.Ending);
                    }
                }
            }
        }

        /// <summary>
        /// While dragging, the knob follows the pointer, and Move is raised only when both Move and
        /// Down handlers are attached and sec is within 0..totleSec. Otherwise, hovering over the
        /// bar or knob grows the bar from 8 to 12 pixels high and the knob from 16 to 24, and
        /// leaving them restores both.
        /// </summary>
        private void FlyController_MouseMove(object sender, MouseEventArgs e)
        {
            ObjectTag tag = HitTest(e.X, e.Y);

            if (isDownOnIndicator)
            {
                // Calculate center coordinates.
                circleObj.rect.x = e.X - (circleObj.rect.w / 2);

                // Get seconds
                int sec = CoordinateXToSecond();

                if(Event_FlyControllerMove != null && sec >= 0 && sec <= totleSec && Event_FlyControllerDown != null)
                {
                    VideoStatus status = VideoStatus.None;

                    if (statusArray != null && sec < statusArray.Length)
                    {
                        status = (VideoStatus)statusArray[sec];
                    }

                    nowTime = startTime + (uint)sec;

                    if (nowTime < endTime)
                    {
                        Event_FlyControllerMove(sec, nowTime, status);
                    }
                    else
                    {
                        Event_FlyControllerMove(sec, nowTime, VideoStatus.Ending);
                    }
                }
            }
            else
            {
                if(tag == ObjectTag.Backgroup || tag == ObjectTag.Circle)
                {
                    if (isBigIndicator == false)
                    {
                        backgroupObj.rect.y -= 2;
                        backgroupObj.rect.h += 4;

                        backgroupObj.position.top = backgroupObj.rect.y;
                        backgroupObj.position.bottom = backgroupObj.rect.y + backgroupObj.rect.h;

                        int halfHeight = backgroupObj.rect.h / 2;

                        // Shifts the knob left by a quarter of the new bar height, 3 pixels, so
                        // its center stays near the same x as it grows; the shrink step adds the
                        // same 3 back.
                        circleObj.rect.x = circleObj.rect.x - (halfHeight / 2);
                        circleObj.rect.y = backgroupObj.rect.y - halfHeight;
                        circleObj.rect.w = backgroupObj.rect.h * 2;
                        circleObj.rect.h = backgroupObj.rect.h * 2;

                        circleObj.position.left = circleObj.rect.x;
                        circleObj.position.top = circleObj.rect.y;
                        circleObj.position.right = circleObj.rect.x + circleObj.rect.w;
                        circleObj.position.bottom = circleObj.rect.y + circleObj.rect.h;

                        isBigIndicator = true;
                    }
                }
                else if (isBigIndicator == true)
                {
                    // Uses the enlarged height before shrinking, 12 / 4 = 3, which undoes the
                    // shift made when growing.
                    circleObj.rect.x = circleObj.rect.x + (backgroupObj.rect.h / 4);

                    backgroupObj.rect.y += 2;
                    backgroupObj.rect.h -= 4;

                    backgroupObj.position.top = backgroupObj.rect.y;
                    backgroupObj.position.bottom = backgroupObj.rect.y + backgroupObj.rect.h;

                    circleObj.rect.y = backgroupObj.rect.y - backgroupObj.rect.h / 2;
                    circleObj.rect.w = backgroupObj.rect.h * 2;
                    circleObj.rect.h = backgroupObj.rect.h * 2;

                    circleObj.position.left = circleObj.rect.x;
                    circleObj.position.top = circleObj.rect.y;
                    circleObj.position.right = circleObj.rect.x + circleObj.rect.w;
                    circleObj.position.bottom = circleObj.rect.y + circleObj.rect.h;
                    isBigIndicator = false;
                }
            }
        }

        /// <summary>
        /// Runs on any release over the control, whether or not a drag began, so Up reports the
        /// knob's current second whenever Up and Down both have handlers and sec is not negative.
        /// The shrink repeats the hover-out step so the knob is back to normal size first.
        /// </summary>
        private void FlyController_MouseUp(object sender, MouseEventArgs e)
        {
            if (isBigIndicator)
            {
                circleObj.rect.x = circleObj.rect.x + (backgroupObj.rect.h / 4);

                backgroupObj.rect.y += 2;
                backgroupObj.rect.h -= 4;

                backgroupObj.position.top = backgroupObj.rect.y;
                backgroupObj.position.bottom = backgroupObj.rect.y + backgroupObj.rect.h;

                circleObj.rect.y = backgroupObj.rect.y - backgroupObj.rect.h / 2;
                circleObj.rect.w = backgroupObj.rect.h * 2;
                circleObj.rect.h = backgroupObj.rect.h * 2;

                circleObj.position.left = circleObj.rect.x;
                circleObj.position.top = circleObj.rect.y;
                circleObj.position.right = circleObj.rect.x + circleObj.rect.w;
                circleObj.position.bottom = circleObj.rect.y + circleObj.rect.h;
                isBigIndicator = false;
            }

            // Clearing this before the next frame returns the redraw interval to 120 ms.
            isDownOnIndicator = false;

            //Get seconds
            int sec = CoordinateXToSecond();
            if (Event_FlyControllerUp != null && Event_FlyControllerDown != null && sec >= 0)
            {
                VideoStatus status = VideoStatus.None;

                if (statusArray != null && sec < statusArray.Length)
                {
                    status = (VideoStatus)statusArray[sec];
                }

                nowTime = startTime + (uint)sec;
                if (nowTime < endTime)
                {
                    Event_FlyControllerUp(sec, nowTime, status);
                }
                else
                {
                    Event_FlyControllerUp(sec, nowTime, VideoStatus.Ending);
                }
            }
        }

        /// <summary>
        /// Rebuilds the geometry for the new width, then puts the knob back at the shown time and
        /// raises Event_CurrentSecond again; nowTime is a uint, so the timestamp overload of setSec
        /// is chosen. The cleared surface is refilled on the draw thread's next frame.
        /// </summary>
        private void FlyController_SizeChanged(object sender, EventArgs e)
        {
            DefaultValue();
            setSec(nowTime);
            
            drawSDL.DrawClear(100, 100, 100, 0);
            drawSDL.DrawUpdate();
        }
    }
}
