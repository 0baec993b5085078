/*
 * Builds a form whose panel fills its client area and, once the form is shown, runs a fixed script
 * over the GarvoZo helpers on the UI thread, writing each result to the console before closing the
 * form so that Application.Run returns. The sections run in order: live view, player grid,
 * g-sensor, dashboard, download queue, OLE drag and drop, and finally the truck bitmaps found by
 * reflection. One temp folder serves both the snapshot and the downloads. After each helper is
 * disposed, the script checks that the host form is still open and visible.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using MelbeFen.GarvoZo;

namespace MelbeFen.Example
{
    // Calls each GarvoZo helper once from a form's message loop and prints what comes back; the
    // stand-ins of the maker's DLLs (stubs/native) print, in [brackets], what reached them.
    static class Program
    {
        /// <summary>
        /// Console.WriteLine formats a null result as an empty string, so "X -&gt; " means the call
        /// returned null.
        /// </summary>
        static void Say(string call, object result)
        {
            Console.WriteLine("{0} -> {1}", call, result);
        }

        /// <summary>
        /// Windows Forms expects its main thread to run in a single-threaded apartment.
        /// </summary>
        [STAThread]
        static void Main()
        {
            var form = new Form { Text = "MelbeFen example", ClientSize = new Size(640, 480) };
            var panel = new Panel { Dock = DockStyle.Fill };
            form.Controls.Add(panel);
            // Running the script from Shown means the form and panel already have handles and
            // their real size; because it runs on the UI thread, every Thread.Sleep below also
            // stops the message loop.
            form.Shown += (s, e) => { Run(form, panel); form.Close(); };
            Application.Run(form);
        }

        static void Run(Form form, Panel panel)
        {
            // The trailing separator matters because the folder is later joined to "temp.bmp" by
            // plain concatenation.
            string folder = Path.Combine(Path.GetTempPath(), "MelbeFen.Example") + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(folder);
            // Both cameras share uid, port and time-out and differ only in cameraID (1 and 2) and
            // displayCh (0 and 1), so LiveStopByOneCh(uid, cameraID) can single out the rear one.
            var front = new LiveInfo("127.0.0.1", "127.0.0.1", 9001, 1, 0, 3000, "Front", "DVR-1");
            var rear = new LiveInfo("127.0.0.1", "127.0.0.1", 9001, 2, 1, 3000, "Rear", "DVR-1");

            Console.WriteLine("== DvrLivePlay");
            var live = new DvrLivePlay(panel, DvrLivePlay.Mode.CH04, "127.0.0.1", 9000, form.Handle);
            // Each Mode value is tried with page 0, then CH04 is set again so the plays below use
            // that layout.
            foreach (DvrLivePlay.Mode mode in Enum.GetValues(typeof(DvrLivePlay.Mode)))
                live.LiveChangeModeAndPage(mode, 0);
            live.LiveChangeModeAndPage(DvrLivePlay.Mode.CH04, 0);
            live.LiveResizeVideoWindow(panel.Size);
            foreach (var l in new[] { front, rear })
                live.LivePlay(l.ip, l.gateway, l.port, l.cameraID, l.displayCh, l.timeOut, l.chTitle, l.uid);
            Say("LiveGetText(0)", live.LiveGetText(0));
            Say("LiveGetText(1)", live.LiveGetText(1));
            live.LivePageUpDown(DvrLivePlay.Page.DOWN);
            live.LivePageUpDown(DvrLivePlay.Page.UP);
            live.LiveMute(false);
            Say("LiveMute(false): IsMute", live.IsMute);
            live.LiveSnapShot(folder);
            // FileInfo.Length throws FileNotFoundException if LiveSnapShot did not write folder +
            // "temp.bmp".
            Say("LiveSnapShot", new FileInfo(folder + "temp.bmp").Length + " bytes in " + folder + "temp.bmp");
            live.LiveStopByOneCh(rear.uid, rear.cameraID);
            // Channel 0 is read after the rear stop and again after LiveStop_All, so the output
            // shows what each stop leaves on the front's channel.
            Say("LiveGetText(0)", live.LiveGetText(0));
            live.LiveStop_All();
            Say("LiveGetText(0)", live.LiveGetText(0));
            live.Dispose();
            // This is true only while the form is neither disposed nor hidden, i.e. disposing the
            // helper left its host form alone.
            Say("Dispose: form open", !form.IsDisposed && form.Visible);

            Console.WriteLine("== PlayerManager");
            // The grid starts at 320x240 inside the panel, and Resize later grows it to 640x480,
            // the form's client size.
            var grid = new PlayerManager(panel.Handle, new Rectangle(0, 0, 320, 240));
            grid.CreatePlay2(front);
            grid.CreatePlayBack_Play2(new PlayBackInfo("127.0.0.1", "127.0.0.1", 9001, 2, 1, 1704067200, 3000, "Rear", "DVR-1"));
            Say("GetText(0)", grid.GetText(0));
            Say("GetText(1)", grid.GetText(1));
            // ChangMode takes an int, so the enum value is cast.
            grid.ChangMode((int)PlayerManager.enumCH.ch16);
            Say("ChangMode(ch16): GetDisplayCH", grid.GetDisplayCH());
            grid.Resize(new Rectangle(0, 0, 640, 480));
            grid.SetTitle(0, "Front door");
            Say("SetTitle(0): GetText(0)", grid.GetText(0));
            grid.SetTitleColor("#FFFFFF", "#000000");
            grid.SetBorderColor("#FFFF00", "#404040");
            grid.SetFrameColor("#FF0000", "#808080");
            Say("GetSelectedChannel2", grid.GetSelectedChannel2());
            // StopDVR is called first with channel 1 and then with no argument, and the GetText
            // after each shows the effect on channel 1 and then on channel 0.
            grid.StopDVR(1);
            Say("StopDVR(1): GetText(1)", grid.GetText(1));
            grid.StopDVR();
            Say("StopDVR(): GetText(0)", grid.GetText(0));
            grid.Close();

            Console.WriteLine("== DvrGSensor");
            var gsensor = new DvrGSensor(form);
            gsensor.Start();
            gsensor.SendGData(new GSensorData(0.12, -0.05, 0.98, 1704067200));
            gsensor.SendGData(new GSensorData(-0.90, 0.40, 1.10, 1704067201));
            // The two samples carry consecutive second stamps, and the sleep blocks this thread,
            // so only work the helper does off the UI thread advances meanwhile.
            Thread.Sleep(1600);
            gsensor.SetGSensorRoomDegree(5);
            gsensor.Stop();
            gsensor.Dispose();
            Say("Dispose: form open", !form.IsDisposed && form.Visible);

            Console.WriteLine("== DvrDashboard");
            var dashboard = new DvrDashboard(form);
            dashboard.Start();
            dashboard.SetIsMetric(true);
            dashboard.SendDshData(new DashboardData(24.93915, 121.267527, 10, 50, 180, 3));
            Thread.Sleep(1500);
            // The second sample is sent after switching units, so each sample is shown in a
            // different unit setting.
            dashboard.SetIsMetric(false);
            dashboard.SendDshData(new DashboardData(24.94012, 121.268011, 12, 31, 90, 3));
            Thread.Sleep(400);
            dashboard.Dispose();
            Say("Dispose: form open", !form.IsDisposed && form.Visible);

            Console.WriteLine("== DvrVideoDownload");
            // Downloads go to the same temp folder as the snapshot.
            var download = new DvrVideoDownload(form, null, 5000, folder);
            download.DvrPutToDownloadQueue("DVR-1 camera 1 2024-01-01 00:00:00-00:05:00");
            download.DvrPutToDownloadQueue("DVR-1 camera 2 2024-01-01 00:00:00-00:05:00");
            download.DvrStopDownload(1);
            download.Dispose();
            Say("Dispose: form open", !form.IsDisposed && form.Visible);

            Console.WriteLine("== OLEDragdrop");
            IntPtr source = OLEDragdrop.HSDK_DragDropSourceInit();
            IntPtr target = OLEDragdrop.HSDK_DragDropTargetInit();
            Say("HSDK_DragDropSourceInit, HSDK_DragDropTargetInit", source != IntPtr.Zero && target != IntPtr.Zero);
            // The delegate is kept in a local so that GC.KeepAlive at the end keeps it reachable
            // while native code holds a pointer to it; if it were collected, a later callback
            // would call into freed memory.
            OLEDragdrop.CB_ProcessText onText = (h, text, keys, pt) =>
                Say("CB_ProcessText", "\"" + text + "\" on the panel: " + (h == panel.Handle) + ", keys " + keys + " at " + pt);
            OLEDragdrop.HSDK_DragDropTargetSetTarget(target, panel.Handle);
            OLEDragdrop.HSDK_DragDropTargetSetTextFunc(target, onText);
            OLEDragdrop.HSDK_DragDropSourceSetText(source, "DVR-1 camera 1");
            OLEDragdrop.HSDK_DragDropSourceStartDrag(source);
            OLEDragdrop.HSDK_DragDropSourceDestroy(source);
            OLEDragdrop.HSDK_DragDropTargetDestroy(target);
            GC.KeepAlive(onText);

            Console.WriteLine("== Truck icons");
            // Assembly.GetType returns null for an unknown name, which would make the next line
            // throw NullReferenceException.
            var truck = typeof(LiveInfo).Assembly.GetType("MelbeFen.Resource.TypeCar.Truck");
            var icons = truck.GetProperties(BindingFlags.Static | BindingFlags.NonPublic).Where(p => p.PropertyType == typeof(Bitmap));
            foreach (var p in icons)
            {
                // The properties are static, so GetValue needs no instance.
                var icon = (Bitmap)p.GetValue(null);
                Say(p.Name, icon.Width + "x" + icon.Height);
            }
        }
    }
}
