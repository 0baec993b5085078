/*
 * Connects to a command-center named pipe, announces which commands it sends and receives, and
 * routes incoming commands to handlers. The constructor starts the pipe client and opens the
 * shared-memory config block. When the pipe connects, the callback takes the pipeID from the
 * message and replies with CMD_REGISTERED. Later messages are looked up by their cmd field, and
 * CMD_START runs the onStart delegate. SendCommandToCenter sends a bare {"cmd": name} object, and
 * Dispose stops the pipe if it is still set.
 */
using MRPlayerLib2.ShareMemoryManager;
using Plugin.SDK.HS_IPC.Pipe;
using Plugin.SDK.HS_JSON;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace VMGRBase.Controller
{
    public class MRP2ConfigController
    {
        public delegate object HandlerCommandCB();
        /// <summary>
        /// Optional; FUNC_CMD_START calls it when CMD_START arrives, and its return value is
        /// discarded.
        /// </summary>
        public HandlerCommandCB onStart = null;
        public ShareMemoryManager smm = null;
        private PipeClient pipeClient = null;
        /// <summary>
        /// Maps incoming cmd names to handlers, and its keys are sent as the recvcmd list at
        /// registration. Each handler must take exactly one argument, because the callback invokes
        /// it with the parsed message alone.
        /// </summary>
        private Dictionary<string, Delegate> recvcmdTableDict = null;
        /// <summary>
        /// Sent as the sendcmd list at registration.
        /// </summary>
        private List<string> sendcmdList = null;

        
        private Plugin.SDK.HS_Components.Browser.MRBrowser cefBrowser = null;
        public MRP2ConfigController(Plugin.SDK.HS_Components.Browser.MRBrowser _cef)
        {
            InitPipeClient();
            InitSharememoryManager();
            this.cefBrowser = _cef;
        }

        private void InitPipeClient()
        {
            // The null checks mean a second call reuses the existing table, list and client
            // instead of replacing them.
            if (this.recvcmdTableDict == null)
            {
                this.recvcmdTableDict = new Dictionary<string, Delegate>();
                this.recvcmdTableDict["CMD_START"] = new Func<dynamic, int>(FUNC_CMD_START);
            }

            if (this.sendcmdList == null)
            {
                this.sendcmdList = new List<string>() { "CMD_CFGRELOAD" };
            }


            if (pipeClient == null)
            {
                this.pipeClient = new PipeClient();
                this.pipeClient.PIPE_NAME = "@MRP2Config";
                this.pipeClient.Start(".", "_PIPE_CMD_CENTER_", 10, PipeClientCallBack);
            }
        }

        private void InitSharememoryManager()
        {
            if(this.smm == null)
            {
                this.smm = new ShareMemoryManager();
                this.smm.Open(ShareMemoryManager.ShareMemoryName.Config, 1024 * 10, 1);
            }
        }

        private void PipeClientCallBack(PipeClient.PIPE_STATUS status, string message)
        {
            switch (status)
            {
                case PipeClient.PIPE_STATUS.PIPE_DISCONNECT:
                    // After a disconnect, Dispose skips Stop. SendCommandToCenter then fails on
                    // the null client and swallows that exception.
                    this.pipeClient = null;
                    break;
                case PipeClient.PIPE_STATUS.PIPE_CONNECT:
                    if (JSON.isValidJson(message))
                    {
                        dynamic obj = JSON.JsonStringToDynamicObject(message);
                        // The id comes from the connect message and is echoed back with the name,
                        // so the registration matches the pipe it arrived on.
                        this.pipeClient.PIPE_ID = obj.pipeID;
                        string[] recvCommands = this.recvcmdTableDict.Keys.ToArray();
                        string[] sendCommands = this.sendcmdList.ToArray();
                        Dictionary<string, dynamic> sendobj = new Dictionary<string, dynamic>();
                        sendobj.Add("cmd", "CMD_REGISTERED");
                        sendobj.Add("pipeID", obj.pipeID);
                        sendobj.Add("name", obj.name.ToString());
                        sendobj.Add("sendcmd", sendCommands);
                        sendobj.Add("recvcmd", recvCommands);
                        string json = JSON.ObjectToJsonString(sendobj);
                        this.pipeClient.SendMessage(json);
                    }
                    break;
                case PipeClient.PIPE_STATUS.PIPE_GET_MESSAGE:
                    if (JSON.isValidJson(message))
                    {
                        dynamic recvJson = JSON.JsonStringToDynamicObject(message);

                        if (recvcmdTableDict != null)
                        {
                            string command = recvJson.cmd.ToString();
                            // Commands missing from the table are ignored.
                            if (recvcmdTableDict.ContainsKey(command))
                            {
                                recvcmdTableDict[command].DynamicInvoke(recvJson);
                            }
                        }
                    }
                    break;
                default:
                    break;
            }
        }
        private int FUNC_CMD_START(dynamic json)
        {
            if(onStart != null)
            {
                onStart();
            }
            return 0;
        }

        /// <summary>
        /// Builds only a cmd field, for example "CMD_CFGRELOAD" becomes {"cmd":"CMD_CFGRELOAD"}.
        /// </summary>
        public void SendCommandToCenter(string COMMANDNAME)
        {
            Dictionary<string, dynamic> sendobj = new Dictionary<string, dynamic>();
            sendobj["cmd"] = COMMANDNAME;

            string json = JSON.ObjectToJsonString(sendobj);
            // Every exception from sending is swallowed, so callers get no sign that the message
            // was not sent.
            try
            {
                this.pipeClient.SendMessage(json);
            }
            catch(Exception)
            {
            }
        }

        public void Dispose()
        {
            if(pipeClient != null)
            {
                pipeClient.Stop();
            }
        }
    }
}
