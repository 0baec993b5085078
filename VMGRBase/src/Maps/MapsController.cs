/*
 * Links a map view to a central process in two directions. A named-pipe client registers with the
 * command center and routes incoming commands to handlers, while the map methods turn calls into
 * JavaScript strings sent to an embedded browser. Construction first builds the command table,
 * send list and pipe client, then opens three shared-memory regions. Incoming pipe messages are
 * parsed as JSON and dispatched by their cmd field to handlers that raise the public callbacks.
 * Map scripts share the RID and CARID properties, so InitialCarMarker is meant to run before the
 * calls that pass them.
 */
using MRPlayerLib2.ShareMemoryManager;
using Plugin.SDK.HS_Components.Browser;
using Plugin.SDK.HS_IPC.Pipe;
using Plugin.SDK.HS_JSON;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;


namespace VMGRBase.Maps
{
#pragma warning disable 1591

	public class MapsController
    {
        /// <summary>
        /// Receives the List&lt;string&gt; of every text read from the all-text region; its return
        /// value is ignored.
        /// </summary>
        public delegate object HandlerGetText(object objListData);
        public HandlerGetText onReceiveAllText;
        /// <summary>
        /// Shared signature for the play, stop and config-reload callbacks; each is skipped when
        /// unset and its return value is discarded.
        /// </summary>
        public delegate object HandlerCommandCB();
        public HandlerCommandCB onPlay;
        public HandlerCommandCB onStop;
        public HandlerCommandCB onCfgRelaod;

        /// <summary>
        /// All three regions are opened in InitSharememoryManager and closed in Dispose; smmAT is
        /// read by FUNC_CMD_READ_TEXT.
        /// </summary>
        public ShareMemoryManager smmAT;
        public ShareMemoryManager smmRT;
        public ShareMemoryManager smmCF;

        PipeClient pipeClient;
        /// <summary>
        /// Maps a command name to a Func&lt;dynamic,int&gt; handler; the keys are also reported to
        /// the center as the commands this client accepts.
        /// </summary>
        Dictionary<string, Delegate> recvcmdTableDict;
        /// <summary>
        /// Commands this client announces it may send, reported in the registration message.
        /// </summary>
        List<string> sendcmdList;

        MRBrowser cefBrowser;

        /// <summary>
        /// Map methods check cefBrowser for null, so a null browser turns them into no-ops while
        /// the pipe and shared memory still work.
        /// </summary>
        public MapsController(MRBrowser _cef)
        {
            InitPipeClient();
            InitSharememoryManager();
            cefBrowser = _cef;
        }

        private void InitPipeClient()
        {
            // Each block runs only while its field is null, so a repeated call neither re-adds
            // keys, which Dictionary.Add would reject, nor starts a second client.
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
                sendcmdList = new List<string>() { "CMD_SEARCH" };
            }

            if (pipeClient == null)
            {
                pipeClient = new PipeClient();
                pipeClient.PIPE_NAME = "@Maps";
                pipeClient.Start(".", "_PIPE_CMD_CENTER_", 10, PipeClientCallBack);
            }

        }

        private void InitSharememoryManager()
        {
            if (smmAT == null)
            {
                smmAT = new ShareMemoryManager();
                // Sizes: 100 MiB for all text, 10 MiB plus 1024 bytes (10,486,784 bytes) for
                // real-time data, 10 KiB for config; all three pass the same last argument.
                smmAT.Open(ShareMemoryManager.ShareMemoryName.AllText, 100 * 1024 * 1024, 12);
            }

            if (smmRT == null)
            {
                smmRT = new ShareMemoryManager();
                smmRT.Open(ShareMemoryManager.ShareMemoryName.RealTime, 10 * 1024 * 1024 + 512 * 2, 12);
            }

            if (smmCF == null)
            {
                smmCF = new ShareMemoryManager();
                smmCF.Open(ShareMemoryManager.ShareMemoryName.Config, 10 * 1024, 12);
            }

        }

        private void PipeClientCallBack(PipeClient.PIPE_STATUS status, string message = "")
        {
            switch (status)
            {
                case PipeClient.PIPE_STATUS.PIPE_DISCONNECT:
                    {
                        // After the pipe closes the field stays null, so the senders send
                        // nothing until a new client is created; Dispose skips Stop in that case.
                        pipeClient = null;
                    }
                    break;
                case PipeClient.PIPE_STATUS.PIPE_CONNECT:
                    {
                        // The connect message is expected to carry pipeID and name; invalid JSON
                        // skips registration and leaves PIPE_ID unset.
                        if (JSON.isValidJson(message))
                        {
                            var jsonObject = JSON.JsonStringToDynamicObject(message);

                            pipeClient.PIPE_ID = jsonObject.pipeID;
                            var registerRequest = new Dictionary<string, object>();

                            // The handler table keys go out as recvcmd and sendcmdList as sendcmd,
                            // so a handler added to the table is advertised without further
                            // changes.
                            string[] recv = recvcmdTableDict.Keys.ToArray();
                            string[] send = sendcmdList.ToArray();

                            registerRequest.Add("cmd", "CMD_REGISTERED");
                            registerRequest.Add("pipeID", jsonObject.pipeID);
                            registerRequest.Add("name", jsonObject.name.ToString());
                            registerRequest.Add("sendcmd", send);
                            registerRequest.Add("recvcmd", recv);

                            var jsonString = JSON.ObjectToJsonString(registerRequest);
                            pipeClient.SendMessage(jsonString);
                        }
                    }
                    break;
                case PipeClient.PIPE_STATUS.PIPE_GET_MESSAGE:
                    {
                        if (JSON.isValidJson(message))
                        {
                            var jsonObject = JSON.JsonStringToDynamicObject(message);

                            // Unknown cmd values are ignored; a matched handler gets the whole
                            // parsed object and its int result is discarded.
                            if (recvcmdTableDict != null)
                            {
                                string key = jsonObject.cmd.ToString();
                                if (recvcmdTableDict.ContainsKey(key))
                                {
                                    recvcmdTableDict[key].DynamicInvoke(jsonObject);

                                }
                            }
                        }
                    }
                    break;
            }
        }

        private int FUNC_CMD_START(dynamic json)
        {
            if (onPlay != null)
                onPlay();
            return 0;
        }

        private int FUNC_CMD_STOP(dynamic json)
        {
            if (onStop != null)
                onStop();
            return 0;
        }

        private int FUNC_CMD_READ_TEXT(dynamic json)
        {
            var retList = new List<string>();
            // Reads the count once, then copies texts 0 to count-1 in order; a count of 0 hands
            // the callback an empty list.
            var count = smmAT.AllText.count;
            for (int i = 0; i < count; i++)
            {
                retList.Add(smmAT.AllText.text(i));
            }

            if (onReceiveAllText != null)
                onReceiveAllText(retList);
            return 0;
        }

        private int FUNC_CMD_CFGRELOAD(dynamic json)
        {
            if (onCfgRelaod != null)
                onCfgRelaod();
            return 0;
        }

        /// <summary>
        /// Builds a JSON object whose only key is cmd; nothing is sent while pipeClient is null.
        /// </summary>
        public void SendCommandToCenter(string COMMANDNAME)
        {
            Dictionary<string, object> cmd = new Dictionary<string, object>();
            cmd["cmd"] = COMMANDNAME;
            string jsonCMD = JSON.ObjectToJsonString(cmd);
            pipeClient?.SendMessage(jsonCMD);
        }

        /// <summary>
        /// Like SendCommandToCenter but adds a timestamp field; CMD_SEARCH is the one command
        /// listed in sendcmdList.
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
        /// Each region is closed under the same name it was opened with; the fields keep their
        /// references afterwards.
        /// </summary>
        public void Dispose()
        {
            if (pipeClient != null)
            {
                pipeClient.Stop();
            }

            if (smmAT != null)
            {
                smmAT.Close(ShareMemoryManager.ShareMemoryName.AllText);
            }

            if (smmRT != null)
            {
                smmRT.Close(ShareMemoryManager.ShareMemoryName.RealTime);
            }

            if (smmCF != null)
            {
                smmCF.Close(ShareMemoryManager.ShareMemoryName.Config);
            }
        }

        /// <summary>
        /// Set by InitialCarMarker and passed to most map scripts; ClearPath resets RID to an empty
        /// string but keeps CARID.
        /// </summary>
        private string RID { get; set; }
        private string CARID { get; set; }

        public void ReBuildMaps(string MapType)
        {
            if (cefBrowser != null)
            {
                // Example: MapType "road" yields reInit('road'), which the page is expected to
                // define.
                var script = string.Format("reInit('{0}')", MapType);
                cefBrowser.SendToJS(script);
            }
        }

        public void InitialCarMarker(string sn,string license)
        {
            // The ids are stored before the browser check, so they are kept for later scripts even
            // when no browser is attached.
            RID = sn;
            CARID= license;
            if (cefBrowser != null)
            {
                var script = string.Format("initialCarMarker('{0}','{1}')", RID,CARID);
                cefBrowser.SendToJS(script);
            }
        }

        public void SetToCarView()
        {
            if (cefBrowser != null)
            {
                // Reuses the ids from InitialCarMarker; before that call both quoted arguments
                // come from unset properties.
                var script = string.Format("setToCarView('{0}','{1}')", RID,CARID);
                cefBrowser.SendToJS(script);
            }
        }

        public void SetAutoZoom(bool isAuto)
        {
            if (cefBrowser != null)
            {
                // Writes lowercase true or false, the JavaScript literals; bool.ToString would
                // give True or False.
                var script = string.Format("setAutoZoom({0})", isAuto ? "true" : "false");
                cefBrowser.SendToJS(script);
            }
        }

        public void SetAutoCenter(bool isAuto)
        {
            if (cefBrowser != null)
            {
                var script = string.Format("setAutoCenter({0})", isAuto ? "true" : "false");
                cefBrowser.SendToJS(script);
            }
        }

        public void SetCarAlive()
        {
            if (cefBrowser != null)
            {
                // Same id pair as setToCarView, so the page can tell which marker is alive.
                var script = string.Format("setCarAlive('{0}','{1}')", RID,CARID);
                cefBrowser.SendToJS(script);
            }
        }

        public void SetCarPosition(double lat, double lon, double alt, double speed, double heading)
        {
            if (cefBrowser != null)
            {
                // InvariantCulture keeps '.' as decimal separator; a comma locale would otherwise
                // split 39.98 into two arguments.
                var script = string.Format(CultureInfo.InvariantCulture, "setCarPosition('{0}','{1}',{2},{3},{4},{5},{6})", RID,CARID,lat, lon, alt, speed, heading);
                cefBrowser.SendToJS(script);
            }
        }

        public string pathDataTest = @"123456|123456|116.304061|39.982327@123456|123456|116.314161|39.982327@123456|123456|116.314161|39.989327@123456|123456|116.319161|39.989327@123456|123456|116.319161|39.995327@123456|123456|116.325161|39.995327@123456|123456|116.325161|39.990327@123456|123456|116.330161|39.990327@123456|123456|116.330161|39.983327@123456|123456|116.337161|39.983327";
        public void DrawAllPath(string pathData)
        {
            if (cefBrowser != null)
            {
                // The RID and the raw path string go out as two single-quoted arguments; the page
                // parses the path text.
                var script = string.Format("DrawAllPath('{0}','{1}')", RID,pathData);
                cefBrowser.SendToJS(script);
            }
        }

        public void ShowPath(double lat, double lon)
        {
            if (cefBrowser != null)
            {
                // Example: RID "A", lat 39.5, lon 116.25 gives showPath('A',39.5,116.25); the
                // coordinates stay unquoted numbers.
                var script = string.Format(CultureInfo.InvariantCulture, "showPath('{0}',{1},{2})",RID, lat, lon);
                cefBrowser.SendToJS(script);
            }
        }

        public void ClearPath()
        {
            // Skips when RID is null, empty or whitespace, so a second ClearPath does nothing
            // until InitialCarMarker sets a new RID.
            if (cefBrowser!=null && !string.IsNullOrWhiteSpace(RID))
            {
                var script = string.Format("clearPath('{0}')",RID);
                cefBrowser.SendToJS(script);
                RID = "";
            }
        }

        public void CloseMap()
        {
            if (cefBrowser != null)
            {
                // closeMap takes no arguments, so the format string has nothing to fill in.
                var script = string.Format("closeMap()");
                cefBrowser.SendToJS(script);
            }
        }
    }

#pragma warning restore 1591
}
