/*
 * Connects the dashboard view to a central command pipe, to shared memory and to its page script.
 * The constructor registers the pipe client and the commands it handles, opens the config and
 * real-time shared memory blocks, and keeps the browser used for script calls. Commands arriving
 * over the pipe are routed by name to handlers that raise onPlay, onStop or onCfgRelaod for the
 * host, and SendCommandToCenter sends commands back. The public Set and Draw methods turn their
 * arguments into JavaScript calls on the page, and Dispose stops the pipe and closes both memory
 * blocks.
 */
using MRPlayerLib2.ShareMemoryManager;
using Plugin.SDK.HS_Components.Browser;
using Plugin.SDK.HS_IPC.Pipe;
using Plugin.SDK.HS_JSON;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using static MRPlayerLib2.ShareMemoryManager.ShareMemoryManager;

namespace VMGRBase.Dashboard
{
    public class DashboardController
    {
        #region Declarations
        public ShareMemoryManager smmRT;
        public ShareMemoryManager smmEVT;
        public ShareMemoryManager smmCF;

        private PipeClient pipeClient = null;
        /// <summary>
        /// Maps each command name the center may send to its handler. The keys are also reported at
        /// registration as recvcmd, so a name added here is both announced and dispatched.
        /// </summary>
        private Dictionary<string, Delegate> recvcmdTableDict;
        /// <summary>
        /// Reported to the center as the sendcmd list at registration; this class creates it empty.
        /// </summary>
        private List<string> sendcmdList;
        private MRBrowser cefBrowser;
        #endregion
        #region 與VMGR_MAIN互動的事件區
        /*與VMGR_MAIN互動的事件*/
        public delegate object HandlerCommandCB();
        public HandlerCommandCB onPlay;
        public HandlerCommandCB onStop;
        public HandlerCommandCB onCfgRelaod;
        #endregion


        #region Constructors
        public DashboardController(MRBrowser _cef)
        {
            this.InitPipeClient();
            InitSharememoryManager();
            cefBrowser = _cef;
        }
        #endregion
        #region 初始化
        /// <summary>
        /// Each part is created only when it is missing, so a repeat call after PIPE_DISCONNECT
        /// builds and starts a new client but keeps the existing command table.
        /// </summary>
        private void InitPipeClient()
        {
            if (recvcmdTableDict == null)
            {
                recvcmdTableDict = new Dictionary<string, Delegate>();
                recvcmdTableDict.Add("CMD_START", new Func<dynamic, int>(FUNC_CMD_START));
                recvcmdTableDict.Add("CMD_STOP", new Func<dynamic, int>(FUNC_CMD_STOP));
                recvcmdTableDict.Add("CMD_CFGRELOAD", new Func<dynamic, int>(FUNC_CMD_CFGRELOAD));
            }
            if (sendcmdList == null)
            {
                sendcmdList = new List<string>();
            }
            //初始化pipe資訊
            if (pipeClient == null)
            {
                pipeClient = new PipeClient();
                pipeClient.PIPE_NAME = "@Dashboard";
                // 10 ms is the connect timeout; PipeClientCallBack receives the status changes and
                // messages for this pipe.
                pipeClient.Start(".", "_PIPE_CMD_CENTER_", 10, PipeClientCallBack);
            }
        }
        private void InitSharememoryManager()
        {
            if(smmCF == null)
            {
                smmCF = new ShareMemoryManager();
                // The config block is 1024 * 10 = 10,240 bytes.
                smmCF.Open(ShareMemoryName.Config, 1024 * 10, 12);
            }
            if (smmRT == null)
            {
                smmRT = new ShareMemoryManager();
                // The real-time block is 512 * 5 * 4096 + 1024 = 10,486,784 bytes.
                smmRT.Open(ShareMemoryName.RealTime, 512 * 5 * 4096 + 1024, 12);
            }
        }

        private void PipeClientCallBack(PipeClient.PIPE_STATUS status, string message)
        {
            switch (status)
            {
                case PipeClient.PIPE_STATUS.PIPE_DISCONNECT:
                    // After PIPE_DISCONNECT the client is dropped, so a later SendCommandToCenter
                    // sends nothing until InitPipeClient runs again.
                    this.pipeClient = null;
                    break;
                case PipeClient.PIPE_STATUS.PIPE_CONNECT:
                    // The connect message carries the pipe ID and name; the CMD_REGISTERED reply
                    // echoes both along with the two command lists. A message that is not valid
                    // JSON gets no reply, so the client stays unregistered.
                    if (message.isValidJson())
                    {
                        dynamic recvJson = message.JsonStringToDynamicObject();
                        this.pipeClient.PIPE_ID = recvJson.pipeID;
                        List<string> recvcmdlist = recvcmdTableDict.Keys.ToArray().ToList();
                        List<string> sendcmdlist = sendcmdList.ToList();
                        Dictionary<string, object> dict = new Dictionary<string, object>();
                        dict.Add("cmd", "CMD_REGISTERED");
                        dict.Add("pipeID", recvJson.pipeID);
                        dict.Add("name", recvJson.name.ToString());
                        dict.Add("sendcmd", sendcmdlist);
                        dict.Add("recvcmd", recvcmdlist);
                        string jsonStr = JSON.ObjectToJsonString(dict);
                        this.pipeClient.SendMessage(jsonStr);
                    }
                    break;
                case PipeClient.PIPE_STATUS.PIPE_GET_MESSAGE:
                    if (message.isValidJson())
                    {
                        dynamic recvJson = message.JsonStringToDynamicObject();
                        if (recvcmdTableDict != null)
                        {
                            string CMDNAME = recvJson.cmd.ToString();
                            // Unknown command names and non-JSON messages are dropped without
                            // notice; a known command's handler receives the whole parsed message
                            // through DynamicInvoke.
                            if (recvcmdTableDict.ContainsKey(CMDNAME))
                            {
                                recvcmdTableDict[CMDNAME].DynamicInvoke(recvJson);
                            }
                        }
                    }
                    break;
            }
        }
        /// <summary>
        /// Each command handler ignores the JSON payload, raises its host event if one is attached,
        /// and returns 0 whatever the event returns.
        /// </summary>
        private int FUNC_CMD_START(dynamic json)
        {
            if (onPlay != null)
            {
                onPlay();
            }
            return 0;
        }

        private int FUNC_CMD_STOP(dynamic json)
        {
            if (onStop != null)
            {
                onStop();
            }
            return 0;
        }
        private int FUNC_CMD_CFGRELOAD(dynamic json)
        {
            if (onCfgRelaod != null)
            {
                onCfgRelaod();
            }
            return 0;
        }
        /// <summary>
        /// Sends {"cmd": name} whether or not the name is in sendcmdList; the null-conditional call
        /// drops the message while no client exists.
        /// </summary>
        public void SendCommandToCenter(string COMMANDNAME)
        {
            var cmdname = (from x in sendcmdList
                      where x == COMMANDNAME
                      select x).FirstOrDefault();
            Dictionary<string, object> dict = new Dictionary<string, object>();
            dict.Add("cmd", COMMANDNAME);
            string jsonStr = JSON.ObjectToJsonString(dict);
            this.pipeClient?.SendMessage(jsonStr);
        }
        #endregion

        #region pulic Functions
        /// <summary>
        /// Stops the pipe before closing the memory blocks; the page is not told to clean up here,
        /// which DisposeDashboard does separately.
        /// </summary>
        public void Dispose()
        {
            if (pipeClient != null)
            {
                pipeClient.Stop();
            }
            if (smmRT != null)
            {
                smmRT.Close(ShareMemoryManager.ShareMemoryName.RealTime);
            }
            if (smmCF != null)
            {
                smmCF.Close(ShareMemoryName.Config);
            }
        }
        /// <summary>
        /// Dashboard's functions
        /// </summary>
        public void InitialDashboard()
        {
            // Each script call in this region is skipped when the constructor was given no
            // browser.
            if (cefBrowser != null)
            {
                cefBrowser.SendToJS($"InitialDashboard()");
            }
        }
        public void DrawDashboard()
        {
            if (cefBrowser != null)
            {
                cefBrowser.SendToJS($"DrawDashboard()");
            }
        }
        public void SetUnitKPH()
        {
            if (cefBrowser != null)
            {
                cefBrowser.SendToJS("SetUnitKPH()");
            }

        }
        public void SetUnitMPH()
        {
            if (cefBrowser != null)
            {
                cefBrowser.SendToJS($"SetUnitMPH()");
            }
        }
        public void SetLanguage(string lang)
        {
            if (cefBrowser != null)
            {
                // lang is wrapped in single quotes, producing for example SetLanguage('en').
                cefBrowser.SendToJS($"SetLanguage('{lang}')");
            }
        }
        public void SetCarData(string modal, string utc, int timezone)
        {
            if (cefBrowser != null)
            {
                // modal is quoted as a script string, but utc is inserted raw, so it must already
                // be a valid script literal such as a number.
                cefBrowser.SendToJS($"SetCarData('{modal}',{utc},{timezone})");
            }
        }
        public void SetGPSData(double head, double lat, double lon, double alt, double speed)
        {
            if (cefBrowser != null)
            {
                // InvariantCulture keeps '.' as the decimal separator, so 25.5 stays 25.5 rather
                // than 25,5 and the commas still separate the five arguments.
                cefBrowser.SendToJS(string.Format(CultureInfo.InvariantCulture, "SetGPSData({0},{1},{2},{3},{4})", head, lat, lon, alt, speed));
            }
        }
        public void SetTriggerData(int idx, bool isTrigger)
        {
            if (cefBrowser != null)
            {
                // The bool is written as the quoted text 'True' or 'False', not as a script
                // boolean.
                cefBrowser.SendToJS($"SetTriggerData({idx},'{isTrigger}')");
            }
        }
        public void DisposeDashboard()
        {
            if (cefBrowser != null)
            {
                cefBrowser.SendToJS($"DisposeDashboard()");
            }

        }
        #endregion
    }

}
