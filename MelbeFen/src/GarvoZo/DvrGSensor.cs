/*
 * Plots three-axis samples (X, Y, Z with a timestamp) in a native window created on a form, fed
 * from a queue by a background thread. The constructor hooks the form's Resize, Paint and
 * MouseWheel events, creates the window, sets mode 7 and sizes it to the form. SendGData enqueues
 * samples; after Start, the worker draws one sample every 100 ms and repaints, holding the queue
 * lock. Stop empties the queue and the native values, the wheel steps a zoom-like degree between 1
 * and 8, and Dispose unhooks events and deletes the window. Unlike the dashboard wrappers, these
 * have no try/catch, so native exceptions reach the caller.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Threading;

namespace MelbeFen.GarvoZo
{
    public class DvrGSensor : IDisposable
    {
        /// <summary>
        /// Native object handle written by DI_CreateGSensorWindow through its ref argument and
        /// passed to every later DI_ call.
        /// </summary>
        private IntPtr my_gsensor_obj;
        private ContainerControl thisForm;
        
        //測試用參數
        private int r = 0;
        /// <summary>
        /// s counts testRun calls and r counts sendGTestData calls; both only pick which test
        /// sample comes next.
        /// </summary>
        private int s = 0;
        /// <summary>
        /// 100 is only the initial capacity; the queue grows as needed.
        /// </summary>
        private Queue<GSensorData> qData = new Queue<GSensorData>(100);

#region " DLL" "
        /// <summary>
        /// Same DrivingInfo.dll as the dashboard imports, with Cdecl and the handle passed by ref.
        /// </summary>
        [DllImport("DrivingInfo.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr DI_CreateGSensorWindow(ref IntPtr handle, IntPtr hAPP);

        [DllImport("DrivingInfo.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern int DI_SetGSensorMode(ref IntPtr handle, int imode);

        [DllImport("DrivingInfo.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern int DI_GSensorResize(ref IntPtr handle);

        [DllImport("DrivingInfo.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern int DI_GSensorPaint(ref IntPtr handle);

        [DllImport("DrivingInfo.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern int DI_DrawGSensorValue(ref IntPtr handle, double X, double Y, double Z, ulong TimeStamp);

        [DllImport("DrivingInfo.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern int DI_SetGSensorRoomDegree(ref IntPtr handle, int iRoomDegree);

        [DllImport("DrivingInfo.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern int DI_ClearAllGSensorValue(ref IntPtr handle);

        [DllImport("DrivingInfo.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern int DI_DeleteGSensorWindow(ref IntPtr handle);
#endregion

#region " 顯示 "
        private void CreateGSensorWindow()
        {
            // An interned literal that differs from "DashboardAPI", so G-sensor and dashboard
            // calls into the same DLL are not serialized against each other.
            lock ("GSensorAPI")
            {
                DI_CreateGSensorWindow(ref my_gsensor_obj, thisForm.Handle);
            }
        }

        private void DeleteGSensorWindow()
        {
            lock ("GSensorAPI")
            {
                DI_DeleteGSensorWindow(ref my_gsensor_obj);
            }
        }

        private void GSensorResize()
        {
            lock ("GSensorAPI")
            {
                DI_GSensorResize(ref my_gsensor_obj);
            }
        }

        private void GSensorPaint()
        {
            lock ("GSensorAPI")
            {
                DI_GSensorPaint(ref my_gsensor_obj);
                
            }
        }

        public void SetGSensorRoomDegree(int iRoomDegree)
        {
            lock ("GSensorAPI")
            {
                DI_SetGSensorRoomDegree(ref my_gsensor_obj, iRoomDegree);
            }
        }

        public void SetGSensorMode(int imode)
        {
            lock ("GSensorAPI")
            {
                DI_SetGSensorMode(ref my_gsensor_obj, imode);
            }
        }

        private void DrawGSensorValue(GSensorData gData)
        {
            lock ("GSensorAPI")
            {
                // The timestamp is passed through unchanged as ulong.
                DI_DrawGSensorValue(ref my_gsensor_obj,gData.X, gData.Y, gData.Z, gData.TimeStamp);
            }
        }

        /// <summary>
        /// Takes the components directly instead of a GSensorData; both overloads end in the same
        /// native call.
        /// </summary>
        private void DrawGSensorValue(double x, double y, double z, ulong tt)
        {
            lock ("GSensorAPI")
            {
                DI_DrawGSensorValue(ref my_gsensor_obj,x, y, z, tt);
            }
        }
       
        private void ClearAllGSensorValue()
        {
            lock ("GSensorAPI")
            {
                DI_ClearAllGSensorValue(ref my_gsensor_obj);
            }
        } 
#endregion

#region " 初始化 "
        public DvrGSensor(ContainerControl pForm)
        {
            thisForm = pForm;
            thisForm.Resize += new EventHandler(thisForm_Resize);
            thisForm.Paint += new PaintEventHandler(thisForm_Paint);
            thisForm.MouseWheel += new MouseEventHandler(thisForm_MouseWheel);

            // Order is create, then mode, then resize, so the chart is sized to the form once the
            // native window exists; mode 7 is passed as is.
            CreateGSensorWindow();
            SetGSensorMode(7);
            GSensorResize();
        }

        ~DvrGSensor()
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
            // Setting thisForm to null below turns a repeated Dispose call into a no-op.
            if (thisForm != null)
            {
                // The form outlives the chart: its events no longer reach the deleted window.
                thisForm.Resize -= thisForm_Resize;
                thisForm.Paint -= thisForm_Paint;
                thisForm.MouseWheel -= thisForm_MouseWheel;
                // Queued samples are not drawn on the deleted window
                lock (qData) qData.Clear();
                DeleteGSensorWindow();
                thisForm = null;
            }
        }
#endregion
        private void doStartWork()
        {
            // One-second delay before the first sample is drawn.
            System.Threading.Thread.Sleep(1000);
            while (true)
            {
                // With no catch here, an exception from a native call runs the sleep below and
                // then leaves the loop, ending this thread.
                try
                {
                    lock (qData)
                    {
                        if (qData.Count > 0)
                        {
                            GSensorData gData = qData.Dequeue();
                            if (gData != null)
                            {
                                // Draw then paint under the queue lock; SendGData and Stop wait
                                // until both are done.
                                DrawGSensorValue(gData);
                                GSensorPaint();
                            }
                        }
                    }
                }
                finally
                {
                    System.Threading.Thread.Sleep(100);
                }
            }
        }

        public void Start()
        {
            Thread my_t = new Thread(() =>{ doStartWork(); });
            // A background thread does not keep the process alive; no reference to it is kept.
            my_t.IsBackground = true;
            my_t.Start();
        }

        public void Stop()
        {
            lock (qData)
            {
                qData.Clear();
                // Runs under the queue lock, so the worker cannot draw a pending sample between
                // clearing the native values and this repaint.
                ClearAllGSensorValue();
                GSensorPaint();
            }
        }

        public void SendGData(GSensorData nData)
        {
            lock (qData)
            {
                // Null is accepted; the worker skips null entries after dequeuing them.
                qData.Enqueue(nData);
            }
        }
        #region " 測試 "

        //For TEST2
        public void sendGTestData()
        {
            lock (qData)
            {
                // Alternates on r: even calls queue the first sample, odd calls the second.
                if (r % 2 == 0)
                {
                    qData.Enqueue(new GSensorData(-0.90, -0.4, 0.3, 0));
                }
                else
                {
                    qData.Enqueue(new GSensorData(-0.5, -0.1, 0.7, 0));
                }
                r++;
            }
        }
        /// <summary>
        /// Draws straight from the caller's thread, bypassing the queue and the worker; s=0 and 3
        /// take the first branch, s=2 and 4 the second, s=1 and 5 the third.
        /// </summary>
        public void testRun()
        {
            if (s % 3 == 0)
            {
                DrawGSensorValue(new GSensorData(-1, -0.4, 0.3, 0));
            }
            else if (s % 2 == 0)
            {
                DrawGSensorValue(new GSensorData(0, 0.1, 0.1, 0));
            }
            else 
            {
                DrawGSensorValue(new GSensorData(1, -0.1, 0.7, 0));
            }
            s++;
            GSensorPaint();
        }
#endregion

#region " event "

        private void thisForm_Paint(object sender, PaintEventArgs e)
        {
            GSensorPaint();
        }

        private void thisForm_Resize(object sender, EventArgs e)
        {
            GSensorResize();
            // Invalidate raises Paint, so thisForm_Paint repaints the chart after GSensorResize.
            thisForm.Invalidate();
        }

        /// <summary>
        /// Kept between 1 and 8 and starting at 3; it changes in steps of one and is sent to the
        /// native side only when a wheel step changes it.
        /// </summary>
        private int RoomDegree = 3;
        private void thisForm_MouseWheel(object sender, MouseEventArgs e)
        {
            // A negative Delta (wheel turned toward the user) steps down, while zero or positive
            // steps up; at 8 further up-scrolls are ignored, and at 1 down-scrolls are.
            if (e.Delta < 0)
            {
                if (RoomDegree > 1)
                {
                    RoomDegree--;
                    this.SetGSensorRoomDegree(RoomDegree);
                }
            }
            else
            {
                if (RoomDegree < 8)
                {
                    RoomDegree++;
                    this.SetGSensorRoomDegree(RoomDegree);
                }
            }
        }

#endregion
    }
}
