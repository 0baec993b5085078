/*
 * Connects a G-sensor plugin to a command hub over a named pipe, maps shared-memory regions, and
 * forwards sensor data to script functions in an embedded browser page. The constructor registers
 * the accepted and sent command names, starts the pipe client, opens three shared-memory regions
 * and keeps the browser. Incoming pipe commands are dispatched through a name-to-handler table to
 * the public callback delegates, and CMD_READ_TEXT reads its texts from the AllText region. Public
 * methods build JavaScript call strings for the browser or JSON commands for the hub, and the
 * G-value methods offset UTC seconds by the RealTime region's start time.
 */
using CefSharp;
using CefSharp.WinForms;
using MRPlayerLib2.ShareMemoryManager;
using Plugin.SDK.HS_Components.Browser;
using Plugin.SDK.HS_IPC.Pipe;
using Plugin.SDK.HS_JSON;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using VMGRBase.Common;

namespace VMGRBase.GSensor
{
    public class GSensorController
    {
        /// <summary>
        /// Receives a List&lt;string&gt; of every text read from the AllText region when
        /// CMD_READ_TEXT arrives; its return value is discarded.
        /// </summary>
        public delegate object HandlerGetText(object objListData);
        public HandlerGetText onReceiveAllText = null;

        /// <summary>
        /// Shared signature for the play, stop and config-reload callbacks, each invoked with no
        /// arguments from its pipe command handler.
        /// </summary>
        public delegate object HandlerCommandCB();
        public HandlerCommandCB onPlay = null;
        public HandlerCommandCB onStop = null;
        public HandlerCommandCB onCfgRelaod = null;

        /// <summary>
        /// AllText, RealTime and Config shared-memory regions; AllText feeds CMD_READ_TEXT and
        /// RealTime supplies the start time used to offset G-value timestamps.
        /// </summary>
        public ShareMemoryManager smmAT = null;
        public ShareMemoryManager smmRT = null;
        public ShareMemoryManager smmCF = null;
        PipeClient pipeClient = null;
        /// <summary>
        /// Maps an incoming "cmd" name to its handler; the keys are also announced to the hub as
        /// "recvcmd" when the pipe connects.
        /// </summary>
        Dictionary<string, Delegate> recvcmdTableDict = null;
        List<string> sendcmdList = null;

        MRBrowser cefBrowser = null;

        /// <summary>
        /// Builds the command tables and starts the pipe first, then opens the shared memory, then
        /// stores the browser used by every JavaScript-sending method.
        /// </summary>
        public GSensorController(MRBrowser _cef)
        {
            InitPipeClient();
            InitSharememoryManager();
            cefBrowser = _cef;
        }

        /// <summary>
        /// Each block runs only while its field is null, so a second call leaves existing tables
        /// and the client untouched.
        /// </summary>
        void InitPipeClient()
        {
            if (recvcmdTableDict == null)
            {
                recvcmdTableDict = new Dictionary<string, Delegate>();
                recvcmdTableDict.Add("CMD_START", new Func<dynamic, int>(FUNC_CMD_START));
                recvcmdTableDict.Add("CMD_STOP", new Func<dynamic, int>(FUNC_CMD_STOP));
                recvcmdTableDict.Add("CMD_READ_TEXT", new Func<dynamic, int>(FUNC_CMD_READ_TEXT));
                recvcmdTableDict.Add("CMD_CFGRELOAD", new Func<dynamic, int>(FUNC_CMD_CFGRELOAD));
            }

            if (sendcmdList == null)
            {
                sendcmdList = new List<string>();
                sendcmdList.Add("CMD_SEARCH");
            }

            if (pipeClient == null)
            {
                pipeClient = new PipeClient();
                pipeClient.PIPE_NAME = "@GSensor";
                // PipeClientCallBack receives every connect, disconnect and message event for this
                // client.
                pipeClient.Start(".", "_PIPE_CMD_CENTER_", 10, PipeClientCallBack);
            }
        }

        void InitSharememoryManager()
        {
            if (smmAT == null)
            {
                smmAT = new ShareMemoryManager();
                // Region sizes: 100 << 20 is 104857600, (10 << 20) + 1024 is 10486784, and 10 <<
                // 10 is 10240.
                smmAT.Open(ShareMemoryManager.ShareMemoryName.AllText, 100 << 20, 12);
            }
            if (smmRT == null)
            {
                smmRT = new ShareMemoryManager();
                smmRT.Open(ShareMemoryManager.ShareMemoryName.RealTime, (10 << 20) + 1024, 12);
            }
            if (smmCF == null)
            {
                smmCF = new ShareMemoryManager();
                smmCF.Open(ShareMemoryManager.ShareMemoryName.Config, 10 << 10, 12);
            }
        }

        /// <summary>
        /// Runs on the pipe client's callback. PIPE_CONNECT answers the hub with CMD_REGISTERED,
        /// listing the commands this plugin sends and the ones it accepts. PIPE_GET_MESSAGE
        /// dispatches a known "cmd" to its handler. PIPE_DISCONNECT drops the client, so any later
        /// send through pipeClient sends nothing until a new one is created.
        /// </summary>
        void PipeClientCallBack(PipeClient.PIPE_STATUS status, string message)
        {
            switch (status)
            {
                case PipeClient.PIPE_STATUS.PIPE_DISCONNECT:
                    pipeClient = null;
                    break;

                case PipeClient.PIPE_STATUS.PIPE_CONNECT:
                    if (JSON.isValidJson(message))
                    {
                        dynamic djson = JSON.JsonStringToDynamicObject(message);
                        // Stores the id the hub assigned before the registration reply echoes it
                        // back with the hub-supplied name.
                        pipeClient.PIPE_ID = djson.pipeID;

                        var keys = recvcmdTableDict.Keys.ToArray();
                        var cmdarray = sendcmdList.ToArray();

                        var obj = new Dictionary<string, dynamic>
                        {
                          { "cmd", "CMD_REGISTERED" },
                          { "pipeID", djson.pipeID },
                          { "name", djson.name.ToString() },
                          { "sendcmd", cmdarray },
                          { "recvcmd", keys },
                        };
                        string sendtext = JSON.ObjectToJsonString(obj);
                        pipeClient.SendMessage(sendtext);
                    }
                    break;

                case PipeClient.PIPE_STATUS.PIPE_GET_MESSAGE:
                    if (JSON.isValidJson(message))
                    {
                        dynamic djson = JSON.JsonStringToDynamicObject(message);
                        if (recvcmdTableDict != null)
                        {
                            string cmd = djson.cmd.ToString();
                            if (recvcmdTableDict.ContainsKey(cmd))
                            {
                                // DynamicInvoke passes the whole parsed message as the handler's
                                // single dynamic argument; a cmd missing from the table is
                                // ignored.
                                recvcmdTableDict[cmd].DynamicInvoke(djson);
                            }
                        }
                    }
                    break;
            }
        }

        int FUNC_CMD_START(dynamic json)
        {
            if (onPlay != null)
                onPlay();
            return 0;
        }

        int FUNC_CMD_STOP(dynamic json)
        {
            if (onStop != null)
                onStop();
            return 0;
        }

        int FUNC_CMD_READ_TEXT(dynamic json)
        {
            List<string> texts = new List<string>();

            // Reads count once, then copies entries 0 to count-1 from the AllText region in order.
            for (int i = 0, count = smmAT.AllText.count; i < count; i++)
            {
                texts.Add(smmAT.AllText.text(i));
            }
            if (onReceiveAllText != null)
                onReceiveAllText(texts);
            return 0;
        }

        int FUNC_CMD_CFGRELOAD(dynamic json)
        {
            if (onCfgRelaod != null)
                onCfgRelaod();
            return 0;
        }

        /// <summary>
        /// Sends a JSON object holding only "cmd"; the name is sent as given whether or not it
        /// appears in sendcmdList.
        /// </summary>
        public void SendCommandToCenter(string COMMANDNAME)
        {
            string cmdname = sendcmdList.Where(x => x == COMMANDNAME).FirstOrDefault();

            var objCmd = new Dictionary<string, dynamic>
            {
              { "cmd", COMMANDNAME },
            };

            string sendtext = JSON.ObjectToJsonString(objCmd);
            pipeClient?.SendMessage(sendtext);
        }

        /// <summary>
        /// Same payload as SearchTime except the timestamp is a uint rather than a string.
        /// </summary>
        public void SendCommandSearch(uint timestamp)
        {
            var dicArgs = new Dictionary<string, dynamic>
            {
                {"cmd","CMD_SEARCH" },
                {"timestamp", timestamp }
            };
            string cmdText = JSON.ObjectToJsonString(dicArgs);
            pipeClient?.SendMessage(cmdText);
        }

        /// <summary>
        /// Stops the pipe and closes each region by name; fields keep their references after
        /// closing.
        /// </summary>
        public void Dispose()
        {
            if (pipeClient != null)
                pipeClient.Stop();

            if (smmAT != null)
                smmAT.Close(ShareMemoryManager.ShareMemoryName.AllText);
            if (smmRT != null)
                smmRT.Close(ShareMemoryManager.ShareMemoryName.RealTime);
            if (smmCF != null)
                smmCF.Close(ShareMemoryManager.ShareMemoryName.Config);
        }

        public void InitialGSensor(int totalSec)
        {
            if (cefBrowser != null)
                cefBrowser.SendToJS(string.Format("InitialGSensor({0})", totalSec));
        }

        /// <summary>
        /// A message with no "g_sensor_t" key is treated as the old format, anything else as the
        /// 1.0 format.
        /// </summary>
        public void SetGValueData(int idx, string oneText)
        {
            dynamic dText = JSON.JsonStringToDynamicObject(oneText);
            if (dText["g_sensor_t"] == null)
                SetGValueData(idx, dText);  // old format
            else
                SetGValueData10(idx, dText);  // 1.0 format
        }


        public void SetGValueData(int idx, dynamic dText)
        {
            string utcsec = dText["utc_sec"];
            string gx = dText["g_sensor_x"];
            string gy = dText["g_sensor_y"];
            string gz = dText["g_sensor_z"];

            uint utc;
            if (!uint.TryParse(utcsec, out utc))
                return;

            // diff is the sample's offset from the RealTime start time, e.g. utc_sec 1000 with
            // startTime 940 gives 60.
            uint diff = utc - smmRT.RealTimeHeader.startTime;

            // InvariantCulture keeps the decimal point a dot, so the generated JavaScript
            // arguments stay valid in any locale.
            if (cefBrowser != null)
                cefBrowser.SendToJS(string.Format(CultureInfo.InvariantCulture, "SetGValueData({0},'{1}',{2},{3},{4})", diff, utcsec, double.Parse(gx, CultureInfo.InvariantCulture) / GConst.GSENSOR_DIVISION, double.Parse(gy, CultureInfo.InvariantCulture) / GConst.GSENSOR_DIVISION, double.Parse(gz, CultureInfo.InvariantCulture) / GConst.GSENSOR_DIVISION));
        }

        public void SetGValueData10(int idx, dynamic dText)
        {
            string utcsec = dText["utc_sec"];
            string gx = dText["g_sensor_x"];
            string gy = dText["g_sensor_y"];
            string gz = dText["g_sensor_z"];

            uint utc;
            if (!uint.TryParse(utcsec, out utc))
                return;

            // Same offset rule as the old format: the sample's seconds minus the RealTime start
            // time.
            uint diff = utc - smmRT.RealTimeHeader.startTime;

            if (cefBrowser != null)
                cefBrowser.SendToJS(string.Format(CultureInfo.InvariantCulture, "SetGValueData({0},'{1}',{2},{3},{4})", diff, utcsec, double.Parse(gx.Split(',')[0], CultureInfo.InvariantCulture) / GConst.GSENSOR_DIVISION, double.Parse(gy.Split(',')[0], CultureInfo.InvariantCulture) / GConst.GSENSOR_DIVISION, double.Parse(gz.Split(',')[0], CultureInfo.InvariantCulture) / GConst.GSENSOR_DIVISION));
        }

        public void SetAllGValueData(string allText)
        {
            if (cefBrowser != null)
                cefBrowser.SendToJS(string.Format("SetAllGValueData('{0}')", EscapeJsString(allText)));
        }

        /// <summary>
        /// Escapes a string for a single-quoted JavaScript literal; null becomes an empty string,
        /// e.g. "a'b" followed by a newline becomes a\'b\n.
        /// </summary>
        private static string EscapeJsString(string value)
        {
            if (value == null)
                return string.Empty;
            var sb = new StringBuilder(value.Length);
            foreach (char c in value)
            {
                switch (c)
                {
                    case '\\': sb.Append("\\\\"); break;
                    case '\'': sb.Append("\\'"); break;
                    case '"': sb.Append("\\\""); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    default:
                        if (c < 0x20 || c == '\u2028' || c == '\u2029' || c == '<' || c == '>')
                            sb.AppendFormat("\\u{0:x4}", (int)c);
                        else
                            sb.Append(c);
                        break;
                }
            }
            return sb.ToString();
        }

        public void DrawGSensor()
        {
            if (cefBrowser != null)
                cefBrowser.SendToJS("DrawGSensor()");
        }

        public void GetDuation()
        {
            if (cefBrowser != null)
                cefBrowser.SendToJS("DrawgSensor()");
        }

        public void SetDuation(int second)
        {
            if (cefBrowser != null)
                cefBrowser.SendToJS(string.Format("SetDuation({0})", second));
        }

        public void DisposeGSensor()
        {
            if (cefBrowser != null)
                cefBrowser.SendToJS("DisposeGSensor()");
        }

        public void SetGValueColor(string gxColor, string gyColor, string gzColor)
        {
            if (cefBrowser != null)
                cefBrowser.SendToJS(string.Format("SetGValueColor('{0}','{1}','{2}')", EscapeJsString(gxColor), EscapeJsString(gyColor), EscapeJsString(gzColor)));
        }

        public void UpdateText(double gx, double gy, double gz)
        {
            if (cefBrowser != null)
                cefBrowser.SendToJS(string.Format("UpdateText('{0}','{1}','{2}')", gx, gy, gz));
        }

        /// <summary>
        /// Sends CMD_SEARCH with the timestamp kept as a string; nothing is sent once the pipe has
        /// disconnected.
        /// </summary>
        public void SearchTime(string timestamp)
        {
            var dicArgs = new Dictionary<string, dynamic>
            {
                {"cmd","CMD_SEARCH" },
                {"timestamp", timestamp }
            };
            string cmdText = JSON.ObjectToJsonString(dicArgs);
            pipeClient?.SendMessage(cmdText);
        }
    }
}
