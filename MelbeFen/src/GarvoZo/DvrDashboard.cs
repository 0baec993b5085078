/*
 * Draws a GPS and speed panel in a native window created on the given form, and feeds it samples
 * from a queue. Callers push DashboardData with SendDshData. After Start, a background thread
 * takes at most one sample every 100 ms, passes it to the native side and repaints, all while
 * holding the queue lock. Each native call goes through a wrapper that locks on the "DashboardAPI"
 * literal and swallows any exception. The form's Paint event also repaints the panel, and Dispose
 * unhooks that event, empties the queue and deletes the native window.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Threading;

namespace MelbeFen.GarvoZo
{
    public class DvrDashboard : IDisposable
    {
        /// <summary>
        /// Native object handle: the create call writes it through its ref argument, and every
        /// later DI_ call is passed this same field.
        /// </summary>
        private IntPtr my_dashboard_obj;
        private ContainerControl thisForm;
        private int r = 0;
        /// <summary>
        /// 100 is only the initial capacity; the queue grows without limit when samples arrive
        /// faster than the worker takes them out.
        /// </summary>
        private Queue<DashboardData> qData = new Queue<DashboardData>(100);


#region " DLL" "
        /// <summary>
        /// All DI_ imports use Cdecl and take the handle by ref, so native code receives the
        /// address of my_dashboard_obj.
        /// </summary>
        [DllImport("DrivingInfo.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr DI_CreateGPSandSpeedWindow(ref IntPtr handle, IntPtr hAPP);

        [DllImport("DrivingInfo.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern int DI_SetGPSandSpeedValue(ref IntPtr handle, double Lat, double Lng, double Altitude, double Speed, int Heading, int Fix);

        [DllImport("DrivingInfo.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern int DI_SetIsMetric(ref IntPtr handle, bool isMetric);

        [DllImport("DrivingInfo.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern int DI_GPSandSpeedPaint(ref IntPtr handle);

        [DllImport("DrivingInfo.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern int DI_DeleteGPSandSpeedWindow(ref IntPtr handle);
#endregion

#region " 顯示 "
        private void CreateGPSandSpeedWindow()
        {
            // A string literal is interned, so this lock is shared by every DvrDashboard instance
            // and by any other code that locks on the same literal.
            lock ("DashboardAPI")
            {
                try
                {
                    // The returned pointer is discarded; only the handle written into
                    // my_dashboard_obj is kept.
                    DI_CreateGPSandSpeedWindow(ref my_dashboard_obj, thisForm.Handle);
                }
                catch
                {
                }
            }
        }

        private void DeleteGPSandSpeedWindow()
        {
            lock ("DashboardAPI")
            {
                try
                {
                    DI_DeleteGPSandSpeedWindow(ref my_dashboard_obj);
                }
                catch
                {
                }
            }
        }

        private void SetGPSandSpeedValue(DashboardData dashD)
        {
            lock ("DashboardAPI")
            {
                try
                {
                    DI_SetGPSandSpeedValue(ref my_dashboard_obj, dashD.Lat, dashD.Lng, dashD.Alt, dashD.Speed, dashD.Head, dashD.Fix);
                }
                catch
                {
                }
            }
        }

        public void SetIsMetric(bool isMetric)
        {
            lock ("DashboardAPI")
            {
                try
                {
                    DI_SetIsMetric(ref my_dashboard_obj, isMetric);
                }
                catch
                {
                }
            }
        }

        private void GPSandSpeedPaint()
        {
            lock ("DashboardAPI")
            {
                try {
                    DI_GPSandSpeedPaint(ref my_dashboard_obj);
                } catch {
                }
            }
        }
#endregion

#region " 初始化 "
        public DvrDashboard(ContainerControl pForm)
        {
            thisForm = pForm;
            thisForm.Paint += new PaintEventHandler(thisForm_Paint);
            // Reading thisForm.Handle inside makes WinForms create the form's window handle if it
            // does not exist yet, so the native window gets a parent.
            CreateGPSandSpeedWindow();
        }

        ~DvrDashboard()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(Boolean disposing)
        {
            // Setting thisForm to null at the end turns a repeated Dispose call into a no-op.
            if (thisForm != null)
            {
                thisForm.Paint -= thisForm_Paint;
                // Queued samples are not drawn on the deleted window
                lock (qData) qData.Clear();
                DeleteGPSandSpeedWindow();
                thisForm = null;
            }
        }
#endregion
        private void doStartWork()
        {
            // Waits one second before the first sample is taken.
            System.Threading.Thread.Sleep(1000);
            while (true)
            {
                try
                {
                    lock (qData)
                    {
                        // Takes at most one sample per pass; with the 100 ms sleep this drains
                        // about ten samples a second, so a backlog of 50 takes about five seconds.
                        if (qData.Count > 0)
                        {
                            DashboardData dData = qData.Dequeue();
                            if (dData != null)
                            {
                                // The value and the paint both run under the queue lock, so
                                // SendDshData and Stop block until this native drawing finishes.
                                SetGPSandSpeedValue(dData);
                                GPSandSpeedPaint();
                            }
                        }
                    }
                }
                finally
                {
                    // In finally, so the delay applies on passes with an empty queue too and the
                    // loop does not spin.
                    System.Threading.Thread.Sleep(100);
                }
            }
        }

        public void Start()
        {
            Thread my_t = new Thread(() => { doStartWork(); });
            // A background thread does not keep the process alive; no reference to it is kept.
            my_t.IsBackground = true;
            my_t.Start();
        }

        public void Stop()
        {
            lock (qData)
            {
                qData.Clear();
                // Only pending samples are dropped; the panel is repainted but no value is reset
                // here.
                GPSandSpeedPaint();
            }
        }

        public void SendDshData(DashboardData setData)
        {
            lock (qData)
            {
                // Null is accepted; the worker skips null entries after dequeuing them.
                qData.Enqueue(setData);
            }
        }        
        #region " 測試 "
       

        public void SendDshTestData()
        {
            lock (qData)
            {
                // Cycles on r: r=0 and 3 take this branch, r=2 and 4 the next one, r=1 and 5 the
                // last, so the order is first, third, second, first, second, third.
                if (r % 3 == 0)
                {
                    qData.Enqueue(new DashboardData(121.267527, 24.93915, 10, 50, 180, 3));
                }
                else if (r % 2 == 0)
                {
                    qData.Enqueue(new DashboardData(50.93915, 121.267527, 20, 60, 0, 3));
                }
                else
                {
                    qData.Enqueue(new DashboardData(24.93915, 110.267527, 20, 55, 0, 3));
                }
                r++;
            }
        }
#endregion

#region " event "
        /// <summary>
        /// Redraws the native panel whenever the form paints, for example after it has been
        /// uncovered.
        /// </summary>
        private void thisForm_Paint(object sender, PaintEventArgs e)
        {
            GPSandSpeedPaint();
        }
#endregion

        
    }
}
