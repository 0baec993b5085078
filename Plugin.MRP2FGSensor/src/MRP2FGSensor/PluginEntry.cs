/*
 * Hosts a G-sensor display as a plugin: PluginEntry builds a borderless form, shows each received
 * command in its caption, and closes the form on unload. When the form gets its custom show
 * message, it creates a browser controller and a G-sensor controller, whose callbacks then drive
 * it. When data arrives, a flag is set; a background task waits on that flag, draws the chart,
 * then sets isReady. Play waits for isReady and starts one worker thread that reads x, y and z
 * values from the controller's real-time header and data; a pause event and a shutdown event
 * control that worker.
 */
using Plugin.SDK.HS_Utility;
using MelbeFen;
using MelbeFen.BaseClass;
using PluginBase;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using VMGRBase.Common;
using VMGRBase.GSensor;

namespace Plugin.MRP2FGSensor
{
	/// <summary>
	/// G-Sensor顯示用的plugin
	/// </summary>
	public class PluginEntry : PluginBase.Plugin
	{
		private PluginForm mForm;
		public PluginEntry():base() {
			// 初始化，產生form
			mForm = new PluginForm();

			mForm.FormClosed += mForm_FormClosed;
			mForm.Tag = this;
			// Reading Handle creates the native window now, so a handle exists before the form is
			// ever shown.
			WindowHandle = mForm.Handle;
			
			OnReceiveMessageEvnet += new MessageHandler(ReceiveMessageHandle);
			OnUnload += new PluginBase.Plugin.UnloadHandler(UnloadFunc);

		
		}

		private void UnloadFunc(object sender, EventArgs e) {
			// Null once FormClosed has run, so a later unload does not close the form twice.
			if (mForm != null) {
				mForm.Close();
			}
		}

		private void mForm_FormClosed(object sender, FormClosedEventArgs e) {
			base.Terminate();
			// Clearing the field after Terminate makes UnloadFunc skip Close for an already closed
			// form.
			mForm = null;
		}
		
		/// <summary>
		/// 收到command
		/// </summary>
		/// <param name="command"></param>
		/// <param name="parameter"></param>
		/// <returns></returns>
		private String ReceiveMessageHandle(string command, String parameter)
		{
			// The caption becomes "command:parameter", marshalled to the UI thread by SetText.
			mForm.SetText(command + ":" + parameter);
			return "";
		}


		/// <summary>
		/// 被plugin manager啟動的，開啟form
		/// </summary>
		public override void Execute()
		{
			base.Execute();
			mForm.Show();
			// The icon comes from an embedded resource named PluginName plus ".Plugin.png"; if
			// that resource is absent, the Bitmap cannot be built.
			Bitmap b = new Bitmap(System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(PluginName+ ".Plugin.png"));
			mForm.Icon =Icon.FromHandle(b.GetHicon());
		}
	}


	/// <summary>
	/// 擺放plugin的form
	/// </summary>
	public partial class PluginForm : Form
	{
		private CefController cef = null;
		private GSensorController gctrl = null;
		/// <summary>
		/// Set only after GSensorStart has drawn the chart; MediaPlay starts no worker until then.
		/// </summary>
		private bool isReady = false;
		/// <summary>
		/// Set by the first MediaSetData; the task in GSensorStart polls it.
		/// </summary>
		private bool isDataReady = false;
		private bool isFirstLoad = true;
		private List<String> textList = null;
		private Thread gSensorThread = null;
		private ManualResetEvent _shutdownEvent = new ManualResetEvent(false);
		/// <summary>
		/// Starts signalled, so the worker runs until MediaStop resets it.
		/// </summary>
		private ManualResetEvent _pauseEvent = new ManualResetEvent(true);




		protected override void WndProc(ref Message m)
		{
			switch (m.Msg) {
				// Custom window messages 1025 and 1026 run the load and shown handlers.
				case 1025:
					PluginForm_Load(this, null);
					break;
				case 1026:
					PluginForm_Shown(this, null);
					break;
				default:
					break;
			}
			base.WndProc(ref m);

		}
		/// <summary>
		/// delegate委派名稱
		/// </summary>
		/// <param name="text"></param>
		public delegate void UpdateUIHandler(String text);
		/// <summary>
		/// 供外部回傳使用
		/// </summary>
		/// <param name="text"></param>
		public void SetText(String text)
		{
			if (this.InvokeRequired) {
				UpdateUIHandler d = new UpdateUIHandler(SetText);
				Invoke(d, new object[] { text });
			} else {
				this.Text = text;
			}
		}




		private void PluginForm_Load(object sender, EventArgs e)
		{
			Visible = false;
		}
		private void PluginForm_Shown(object sender, EventArgs e)
		{
			this.Visible = true;
			if (cef == null) {
				// Created only once; the handlers are attached before InitialCef runs, so a ready
				// or data event raised during initialisation already has a receiver.
				cef = new CefController(this, VMGRType.GSensor);
				cef.onCefSharpReady += GSensorStart;

				// Without a browser no G-sensor controller exists, and its callbacks never fire.
				if (cef.Browser != null) {
					gctrl = new GSensorController(cef.Browser);
					gctrl.onReceiveAllText += MediaSetData;
					gctrl.onPlay += MediaPlay;
					gctrl.onStop += MediaStop;
					gctrl.onCfgRelaod += MediaCfgReload;
				}

				cef.InitialCef();
			}
		}


		/// <summary>
		/// 建構函式
		/// </summary>
		public PluginForm()
		{
			MessageLog.EnableWriteConsole(true);
			MessageLog.EnableWriteLog(false);
			InitializeComponent();
			this.FormBorderStyle = FormBorderStyle.None;
			this.FormClosing += GSensorCef_FormClosing;
			this.InvokeIfRequired(() => FormSetting.ADD_TT_Recursive(this));
			this.Text = TT.T("G-Sensor");
			
		}
		static PluginForm() {
			String plugName = Assembly.GetExecutingAssembly().GetName().Name;
			TT.SetFolderAndName(AppDomain.CurrentDomain.BaseDirectory + @"plugins\" + plugName + @"\Language", plugName);
			TT.SetLanguage(MelbeFen.GlobalSetting.Language);

		}

		private void UpdateLanguage() {
			if (gctrl.smmCF.Config.json == null) {
				return;
			}
			dynamic cfg = Plugin.SDK.HS_JSON.JSON.JsonStringToDynamicObject(gctrl.smmCF.Config.json);
			string lang = new MRP2Configure(cfg).LanguageCode;
			if (string.IsNullOrWhiteSpace(lang)) {
				return;
			}
		
			TT.SetLanguage(lang);
			// BeginInvoke posts the caption change to the UI thread without waiting for it.
			this.BeginInvoke((Action)(() => { this.Text = TT.T("G-Sensor"); }));
		}


		/// <summary>
		/// 關閉視窗清除G-sensor
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void GSensorCef_FormClosing(object sender, FormClosingEventArgs e)
		{
			// Swallows every exception, including when gctrl was never created, so closing is
			// never blocked. The worker is ended first, so it no longer reads the closed memory.
			try {
				MediaClose();
				gctrl.Dispose();
			} catch (Exception) {
			}
		}

		/// <summary>
		/// 重繪
		/// </summary>
		private void GSensorStart()
		{


			Task.Run(() => {
				// The first run waits for the browser to settle; later runs first discard the
				// previous chart.
				if (isFirstLoad) {
					Thread.Sleep(GConst.WAIT_CEF_TIME);
				} else {
					gctrl.DisposeGSensor();

				}
				// On reloads isDataReady is already true, so this loop draws at once.
				while (true)
				{

					if (isDataReady) {
						if (null != gctrl) {
							// The chart length is the span of the header times, e.g. start 100 and
							// end 160 give 60.
							int dur = (int)(gctrl.smmRT.RealTimeHeader.endTime - gctrl.smmRT.RealTimeHeader.startTime);
							gctrl.InitialGSensor(dur);
							for (int i = 0; i < textList.Count(); i++) {
								gctrl.SetGValueData(i, textList[i]);
							}
							gctrl.DrawGSensor();
						}
						isReady = true;
						return;
					}
					// Sleeps only when Yield reports that another thread ran; otherwise the loop
					// polls again at once.
					if (Thread.Yield()) {
						Thread.Sleep(GConst.THREAD_SLEEP);
					}
				}

			});
		}


		/// <summary>
		/// 設定G-Sensor元件資料
		/// </summary>
		/// <param name="objListData">G-Sensor資料列表</param>
		private string MediaSetData(object objListData)
		{
			// A value that is not a List<String> leaves textList null.
			textList = objListData as List<String>;
			if (isFirstLoad) {
				// The first data set releases the task that the browser's ready event started;
				// later sets start a fresh redraw.
				isDataReady = true;
				isFirstLoad = false;

			} else {
				GSensorStart();
			}
			return "";
		}


		/// <summary>
		/// 開始執行 G-Sensor
		/// </summary>
		/// <returns></returns>
		private object MediaPlay()
		{
			Task.Run(() =>
			{
				// Only one worker is ever created; later plays only resume it.
				if(gSensorThread == null) {
					while (true)
					{
						if (isReady)
						{
							break;
						}
						else
						{
							//還沒準備好
							MessageLog.WriteConsole("Not Ready");
						}
						if (Thread.Yield()) {
							Thread.Sleep(GConst.THREAD_SLEEP);
						}
					}
					gSensorThread = new Thread(() => {
						int count = 0;
						while (true) {

							// 暫停callback
							_pauseEvent.WaitOne(Timeout.Infinite);
							// 端掉callback
							if (_shutdownEvent.WaitOne(0)) {
								break;
							}

							// A negative channel means no text channel yet, so the worker waits
							// briefly and retries.
							if (gctrl.smmRT.RealTimeHeader.textChannel < 0) {
								
								Utility.MRSleep(1);
								continue;
							}
							var json = gctrl.smmRT.RealTimeData[gctrl.smmRT.RealTimeHeader.textChannel].text;
							var end = gctrl.smmRT.RealTimeHeader.endTime;
							var start = gctrl.smmRT.RealTimeHeader.startTime;
							// Position is relative to the start, e.g. timestamp 130 and start 100
							// give 30.
							var ts = gctrl.smmRT.RealTimeHeader.timestamp - gctrl.smmRT.RealTimeHeader.startTime;



							if (!string.IsNullOrWhiteSpace(json) && Plugin.SDK.HS_JSON.JSON.isValidJson(json)) {
								dynamic jsonObj = Plugin.SDK.HS_JSON.JSON.JsonStringToDynamicObject(json);
								gctrl.SetDuation((int)ts);
								// Each axis that fails to parse is sent as -1.
								gctrl.UpdateText(double.TryParse((string)jsonObj["g_sensor_x"], out double x) ? x : -1, double.TryParse((string)jsonObj["g_sensor_y"], out double y) ? y : -1, double.TryParse((string)jsonObj["g_sensor_z"], out double z) ? z : -1);
							}
							MessageLog.WriteConsole(String.Format("gsnsor update: {0}", count++));
							Thread.Sleep(GConst.THREAD_SLEEP);
						}

					});
					gSensorThread.IsBackground = true;
					gSensorThread.Start();
					MessageLog.WriteConsole("Thread running");
				}
				
				// Releases the pause for both a new and a resumed worker.
				if(gSensorThread != null && gSensorThread.IsAlive) {
					_pauseEvent.Set();
					MessageLog.WriteConsole("Thread resuming ");
				}



			});
			return true;
			
		}
		/// <summary>
		/// 停止G-Sensor 暫停
		/// </summary>
		/// <returns></returns>
		private object MediaStop()
		{
			if (gSensorThread != null && gSensorThread.IsAlive) {
				// The worker blocks at its next WaitOne until MediaPlay sets the event again.
				_pauseEvent.Reset();
				MessageLog.WriteConsole("Thread paused");
			}
			return true;
		}
		/// <summary>
		/// 關閉執行緒
		/// </summary>
		/// <returns></returns>
		private object MediaClose()
		{
			// Shutdown is set also when no worker runs yet, so one that MediaPlay starts after the
			// close exits at once; it is set before pause is released, so the woken worker exits
			// instead of updating, and Join waits for that.
			_shutdownEvent.Set();
			if (gSensorThread != null && gSensorThread.IsAlive) {
				_pauseEvent.Set();
				gSensorThread.Join();
				MessageLog.WriteConsole("Thread stop");
			}
			return true;
		}

		private object MediaCfgReload() {
			dynamic cfg = Plugin.SDK.HS_JSON.JSON.JsonStringToDynamicObject(gctrl.smmCF.Config.json);
			MRP2Configure c = new MRP2Configure(cfg);
			UpdateLanguage();
			return true;
		}

		public void MediaSearch(int sec)
		{
			// Turns a relative second into an absolute time, e.g. start 1000 and sec 5 search to
			// 1005.
			var time = gctrl.smmRT.RealTimeHeader.startTime + sec;
			gctrl.SendCommandSearch((uint)time);
		}




	}
}
