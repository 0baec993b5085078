/*
 * Runs a JSON command hub over a named pipe and a 12-channel player behind a small panel. Pipe
 * messages reach PipeServerCallBack and then Dispatch, which keeps CMD_REGISTERED entries,
 * forwards every other command through Send, and queues player commands onto the UI thread for
 * Start, Stop and Seek. The panel's buttons and the timeline knob build their commands with
 * Command and feed them through the same Dispatch path as pipe clients. The registrations
 * dictionary is read and written from both pipe callbacks and the UI, so every access locks it.
 * Start writes the open recording's span, type and channels into Global.smm.RealTimeHeader, which
 * the timer, Snapshot and other readers use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using MRPlayer;
using MRPlayerLib2.FlyController;
using Plugin.SDK.HS_FileSystem;
using Plugin.SDK.HS_IPC.Pipe;
using Plugin.SDK.HS_JSON;
using VMGRBase.Common;

namespace Plugin.ControlCenter
{
    /// <summary>
    /// The command center. The hub on _PIPE_CMD_CENTER_ keeps each client's CMD_REGISTERED and
    /// forwards every other command to the clients whose recvcmd lists it; the player commands
    /// (CMD_START, CMD_STOP, CMD_START_F2, CMD_SEARCH) are also played here. The window is the
    /// control panel.
    /// </summary>
    public class PluginForm : Form
    {
        public const string PIPE_NAME = "_PIPE_CMD_CENTER_";

        /// <summary>
        /// Filled by JsonStringToObject from the whole CMD_REGISTERED message, so its field names
        /// must match that message's keys; pipeID is the connection that Send and disconnect
        /// removal use.
        /// </summary>
        private class Registration
        {
            public int pipeID;
            public string name;
            public string[] sendcmd;
            public string[] recvcmd;
        }

        private PipeServer pipeServer;
        /// <summary>
        /// Keyed by pipeID, so a second CMD_REGISTERED from the same pipe replaces the first
        /// instead of adding a duplicate.
        /// </summary>
        private Dictionary<int, Registration> registrations = new Dictionary<int, Registration>();
        private List<IntPtr> screensList = new List<IntPtr>();

        // Only one of each is set while playing; all player work runs on the UI thread.
        private int media = -1;
        /// <summary>
        /// The recording's UTC start second; Seek subtracts it for AVI files, so with playStart
        /// 1000 a seek to 1030 asks each channel for block 30.
        /// </summary>
        private uint playStart;
        private AVISource aviSource;
        private HDDSource hddSource;
        private SDFSource sdfSource;
        private AVIManager aviManager;
        private HDDManager hddManager;
        private object textLock = new object();
        /// <summary>
        /// True between the knob's down and up events, so the timer does not pull the knob back
        /// while it is held.
        /// </summary>
        private bool dragging;

        private FlowLayoutPanel pnlButtons;
        private ListBox lbxClients;
        private FlyController flyController;
        private Timer timerTime;

        public delegate void UpdateUIHandler(string text);

        public PluginForm()
        {
            this.InitializeComponent();

            // Listens at once: the clients connect as soon as the host starts them.
            this.pipeServer = new PipeServer();
            // Dispatch queues player work with BeginInvoke, so it does not depend on which thread
            // this callback runs on.
            this.pipeServer.Start(PIPE_NAME, 10, this.PipeServerCallBack);
        }

        /// <summary>
        /// Can be called from any thread. Off the UI thread it re-enters itself through Invoke.
        /// </summary>
        public void SetText(string text)
        {
            // Invoke blocks the calling thread until the title is set on the UI thread.
            if (this.InvokeRequired)
            {
                UpdateUIHandler d = new UpdateUIHandler(this.SetText);
                this.Invoke(d, text);
                return;
            }
            this.Text = text;
        }

        /// <summary>
        /// The window handles of the 12 screens, index = channel; the decoders draw into them.
        /// </summary>
        public void SetScreensHandle(List<IntPtr> screens)
        {
            // Only managers built by a later Start receive this list; managers already playing
            // keep the list they were given.
            this.screensList = screens;
        }

        /// <summary>
        /// The names of the registered clients.
        /// </summary>
        public string[] Clients
        {
            get
            {
                // Copied to an array under the lock, so callers get a snapshot that later
                // registrations do not change.
                lock (this.registrations) { return this.registrations.Values.Select(r => r.name).ToArray(); }
            }
        }

        /// <summary>
        /// Shares the play list of an AVI folder, the DVR disk (path unused) or an SD card folder,
        /// then tells the play list to show it with CMD_OPEN {type}.
        /// </summary>
        public void OpenFolder(string type, string path)
        {
            // Three separate checks: a type matching none of them writes no list, but CMD_OPEN is
            // still sent.
            int open = Media.NameToOrdinal(type);
            if (open == Media.AVI.Ordinal)
            {
                var list = new ShareMemoryAVI() { SearchPath = path };
                list.SearchFiles();
                list.WriteList();
            }
            if (open == Media.HDD.Ordinal)
            {
                var list = new ShareMemoryHDD();
                list.LoadPlaylist();
                list.WriteList();
            }
            if (open == Media.SDF.Ordinal)
            {
                var list = new ShareMemorySDF() { SearchPath = path };
                list.SearchFiles();
                list.WriteList();
            }
            // Goes through Dispatch so clients that receive CMD_OPEN get it; it is not a player
            // command, so nothing starts playing.
            this.Dispatch(Command("CMD_OPEN", "type", type));
        }

        static string Command(string cmd, string key = null, object value = null)
        {
            // For example, Command("CMD_SEARCH", "timestamp", 1030) gives a JSON object with cmd
            // CMD_SEARCH and timestamp 1030; with no key only cmd is written.
            var dic = new Dictionary<string, dynamic>() { ["cmd"] = cmd };
            if (key != null)
                dic[key] = value;
            return JSON.ObjectToJsonString(dic);
        }

        //======================================================//
        // The hub
        //======================================================//
        void PipeServerCallBack(PipeServer.PIPE_STATUS status, string message)
        {
            // Other pipe statuses are ignored.
            switch (status)
            {
                case PipeServer.PIPE_STATUS.PIPE_GET_MESSAGE:
                    this.Dispatch(message);
                    break;

                case PipeServer.PIPE_STATUS.PIPE_DISCONNECT:
                    // The disconnect message carries the pipeID; removing an unknown id leaves the
                    // dictionary as it is.
                    lock (this.registrations) { this.registrations.Remove((int)JSON.JsonStringToDynamicObject(message).pipeID); }
                    this.ShowClients();
                    break;
            }
        }

        /// <summary>
        /// Stores a registration, or forwards the command to the clients that receive it and plays
        /// the player's commands (on the UI thread, in arrival order).
        /// </summary>
        void Dispatch(string message)
        {
            // Messages that are not valid JSON are dropped without any reply.
            if (!JSON.isValidJson(message))
                return;
            dynamic json = JSON.JsonStringToDynamicObject(message);
            string cmd = (string)json.cmd;
            // A registration is stored, not forwarded, and no other client is told about it.
            if (cmd == "CMD_REGISTERED")
            {
                var r = JSON.JsonStringToObject<Registration>(message);
                lock (this.registrations) { this.registrations[r.pipeID] = r; }
                this.ShowClients();
                return;
            }

            // Forwarded before playback is queued, including to the sender if its recvcmd lists
            // the command.
            this.Send(cmd, message);

            switch (cmd)
            {
                case "CMD_START":
                    // The casts run when the UI thread executes the action; BeginInvoke keeps
                    // commands in arrival order.
                    this.BeginInvoke(new Action(() => this.Start((string)json.type, (string)json.file, (uint)json.startTime, (uint)json.endTime)));
                    break;
                case "CMD_STOP":
                    this.BeginInvoke(new Action(this.Stop));
                    break;
                case "CMD_START_F2":
                case "CMD_SEARCH":
                    // Both commands carry a UTC second in timestamp and are played as a seek.
                    this.BeginInvoke(new Action(() => this.Seek((uint)json.timestamp)));
                    break;
            }
        }

        void Send(string cmd, string message)
        {
            lock (this.registrations)
            {
                foreach (var r in this.registrations.Values.Where(r => r.recvcmd.Contains(cmd)))
                {
                    this.pipeServer.SendMessage(r.pipeID, message);
                }
            }
        }

        void ShowClients()
        {
            // BeginInvoke needs the window handle; before it exists the list shows nothing until a
            // later change.
            if (!this.IsHandleCreated)
                return;
            // Names are read here under the lock, then only the list box update runs on the UI
            // thread.
            var names = this.Clients;
            this.BeginInvoke(new Action(() =>
            {
                this.lbxClients.Items.Clear();
                this.lbxClients.Items.AddRange(names);
            }));
        }

        //======================================================//
        // The player
        //======================================================//
        void Start(string type, string file, uint startTime, uint endTime)
        {
            // Tearing down first keeps at most one source and one manager alive.
            this.Stop();

            var json = Global.smm.Config.json;
            if (JSON.isValidJson(json))
                Global.mrp2cfg = JSON.JsonStringToObject<MRP2Configure>(json.Replace("\\", "/"));

            // si plays; time gets the recording's UTC start and end (ReadPlayTime overwrites it).
            var si = new SourceInfo() { file = file, startTime = startTime, endTime = endTime };
            var time = new SourceInfo() { file = file, startTime = startTime, endTime = endTime };
            int[] state;
            // Any type that is neither AVI nor HDD takes the SD card branch.
            this.media = Media.NameToOrdinal(type);
            if (this.media == Media.AVI.Ordinal)
            {
                AVISource.ReadPlayTime(time);
                this.aviSource = new AVISource() { SI = si };
                this.aviSource.Init();
                this.aviSource.Open();
                this.aviSource.StartPlay();
                state = this.aviSource.ChannelState();
                // Only the AVI manager is given a frame rate.
                this.aviManager = new AVIManager() { blockQueues = this.aviSource.blockQueues, statChannel = state, FPS = this.aviSource.GetFPS(), screensList = this.screensList };
            }
            else
            {
                if (this.media == Media.HDD.Ordinal)
                {
                    this.hddSource = new HDDSource() { SI = si };
                    this.hddSource.Init();
                    this.hddSource.Open();
                    this.hddSource.StartPlay();
                    state = this.hddSource.ChannelState();
                }
                else
                {
                    SDFSource.ReadPlayTime(time);
                    this.sdfSource = new SDFSource() { SI = si };
                    this.sdfSource.Init();
                    this.sdfSource.Open();
                    this.sdfSource.StartPlay();
                    state = this.sdfSource.ChannelState();
                }
                // The disk and the SD card share HDDManager; it reads whichever source was just
                // built.
                this.hddManager = new HDDManager() { blockQueues = (this.hddSource != null ? this.hddSource.blockQueues : this.sdfSource.blockQueues), statChannel = state, screensList = this.screensList };
            }

            var header = Global.smm.RealTimeHeader;
            this.playStart = time.startTime;
            header.startTime = time.startTime;
            header.endTime = time.endTime;
            header.openType = this.media;
            // The first channel with state 1, or 0 when none has it: for state {0, 0, 1, 1}
            // IndexOf gives 2; with no 1 it gives -1 and Max makes it 0.
            header.textChannel = Math.Max(0, Array.IndexOf(state, 1));
            // The focus kept from the previous header survives only if its channel is active here;
            // it must index into state.
            if (state[header.focusChannel] != 1)
                header.focusChannel = header.textChannel;

            // Each manager's thread is started before its source's thread.
            if (this.aviManager != null)
            {
                this.aviManager.StartThread();
                this.aviSource.StartThread();
            }
            else
            {
                this.hddManager.StartThread();
                if (this.hddSource != null) this.hddSource.StartThread(); else this.sdfSource.StartThread();
            }

            // Copied into a local so the task uses this Start's media even if a later Start
            // changes the field.
            int textMedia = this.media;
            // Runs on the thread pool; textLock makes overlapping loads run one after another.
            Task.Run(() => this.LoadText(textMedia, time));

            // Close drops the timeline's subscribers, so they are added after each Open: releasing
            // the knob seeks like CMD_SEARCH; the time drawn follows setSec only while
            // Event_CurrentSecond has a subscriber.
            this.flyController.Close();
            this.flyController.Open(time.startTime, time.endTime);
            this.flyController.Event_FlyControllerDown += (sec, timestamp, status) => this.dragging = true;
            this.flyController.Event_FlyControllerUp += (sec, timestamp, status) =>
            {
                this.dragging = false;
                this.Dispatch(Command("CMD_SEARCH", "timestamp", timestamp));
            };
            this.flyController.Event_CurrentSecond += (sec, timestamp, status) => { };
            this.flyController.setEventStatus(this.SecondStatus(time));
            this.timerTime.Start();
        }

        /// <summary>
        /// The timeline's status of each second of the span: an AVI or SD recording has video in
        /// all of it; the disk has video where its second list says so and an event where an event
        /// of its list (eventlist.db3, shared by Open DVR disk) covers the second.
        /// </summary>
        byte[] SecondStatus(SourceInfo time)
        {
            // One status byte per second of the span, all Video to begin with.
            var status = Enumerable.Repeat((byte)FlyController.VideoStatus.Video, (int)(time.endTime - time.startTime)).ToArray();
            if (this.media != Media.HDD.Ordinal)
                return status;

            var mrfs = new MRFS();
            mrfs.MRFS_Initial();
            // One character per second from startTime; a '0' or a second past the string's end
            // becomes None, and a null list marks the whole span None.
            string secList = mrfs.MRFS_GetSecList(time.startTime) ?? "";
            mrfs.MRFS_Destroy();
            for (int i = 0; i < status.Length; i++)
            {
                if (i >= secList.Length || secList[i] == '0')
                    status[i] = (byte)FlyController.VideoStatus.None;
            }
            foreach (var e in new ShareMemoryHDD().ReadList().eventList)
            {
                // Each event is clipped to the span: with span 1000 to 1010 and an event 995 to
                // 1003, t runs 1000 to 1003 and marks indices 0 to 3.
                for (long t = Math.Max(Convert.ToInt64(e["start_utc"]), time.startTime); t <= Math.Min(Convert.ToInt64(e["end_utc"]), time.endTime - 1); t++)
                    status[t - time.startTime] = (byte)FlyController.VideoStatus.Event;
            }
            return status;
        }

        /// <summary>
        /// Loads the recording's text into SM_AllText, then tells the clients with CMD_READ_TEXT.
        /// </summary>
        void LoadText(int textMedia, SourceInfo time)
        {
            lock (this.textLock)
            {
                // Dynamic so the same calls bind to whichever of the three list types was built.
                dynamic text = textMedia == Media.AVI.Ordinal ? new ShareMemoryAVI() : textMedia == Media.HDD.Ordinal ? new ShareMemoryHDD() : (object)new ShareMemorySDF();
                if (textMedia == Media.HDD.Ordinal)
                    text.BeginFileText(time.startTime, time.endTime - time.startTime);
                else
                    text.BeginFileText(time.file);
                while (text.NextFileText())
                {
                    text.WriteText();
                }
                text.WriteTextTable();
                text.EndFileText();
            }
            // Sent after the lock is released; Send takes the registrations lock on this worker
            // thread.
            this.Send("CMD_READ_TEXT", Command("CMD_READ_TEXT"));
        }

        void Stop()
        {
            // With nothing playing every check below fails and only the timer stops, so Start can
            // call this each time.
            this.timerTime.Stop();
            if (this.aviSource != null)
            {
                // The source thread stops before the manager thread and before the source is
                // closed.
                this.aviSource.StopThread();
                this.aviManager.StopThread();
                this.aviSource.Close();
                this.aviSource.Destroy();
            }
            if (this.hddSource != null)
            {
                this.hddSource.StopThread();
                this.hddSource.Close();
                this.hddSource.Destroy();
            }
            if (this.sdfSource != null)
            {
                this.sdfSource.StopThread();
                this.sdfSource.Close();
                this.sdfSource.Destroy();
            }
            if (this.hddManager != null)
                this.hddManager.StopThread();
            // Cleared so Seek, Snapshot and the next Start see nothing playing.
            this.aviSource = null;
            this.hddSource = null;
            this.sdfSource = null;
            this.aviManager = null;
            this.hddManager = null;
        }

        /// <summary>
        /// Moves playback to the UTC second: AVI files seek by seconds from their start, the disk
        /// and the SD card by UTC.
        /// </summary>
        void Seek(uint timestamp)
        {
            if (this.aviSource != null)
            {
                this.aviSource.StopThread();
                for (int ch = 0; ch < this.aviSource.MaxChannel; ch++)
                {
                    // Offset in seconds from the recording's start; a timestamp before playStart
                    // gives a negative offset.
                    this.aviSource.GotoXSecBlock(ch, (int)timestamp - (int)this.playStart);
                }
                this.aviSource.FlushQueues();
                this.aviManager.FlushBuffers();
                // Refreshed because the channels that have video can differ at the new point.
                this.aviManager.statChannel = this.aviSource.ChannelState();
                this.aviSource.StartThread();
            }
            if (this.hddSource != null)
            {
                this.hddSource.StopThread();
                // The disk and the card re-seek by setting a new start second and calling
                // StartPlay again.
                this.hddSource.SI.startTime = timestamp;
                this.hddSource.StartPlay();
                this.hddSource.FlushQueues();
                this.hddManager.statChannel = this.hddSource.ChannelState();
                this.hddSource.StartThread();
            }
            if (this.sdfSource != null)
            {
                this.sdfSource.StopThread();
                this.sdfSource.SI.startTime = timestamp;
                this.sdfSource.StartPlay();
                this.sdfSource.FlushQueues();
                // The SD card shares hddManager, so its channel state goes there.
                this.hddManager.statChannel = this.sdfSource.ChannelState();
                this.sdfSource.StartThread();
            }
            if (this.hddManager != null)
            {
                this.hddManager.FlushBuffers();
                // Re-bases the clock on the frames after the jump.
                this.hddManager.syncChannel = null;
            }
        }

        //======================================================//
        // The panel
        //======================================================//
        void OpenWithDialog(string type)
        {
            using (var dialog = new FolderBrowserDialog())
            {
                // Cancelling the dialog opens nothing and sends no command.
                if (dialog.ShowDialog(this) == DialogResult.OK)
                    this.OpenFolder(type, dialog.SelectedPath);
            }
        }

        void Snapshot()
        {
            // Snapshots the channel that the shared header marks as focused.
            int focus = Global.smm.RealTimeHeader.focusChannel;
            if (this.aviManager != null) this.aviManager.Snapshot(focus);
            if (this.hddManager != null) this.hddManager.Snapshot(focus);
        }

        void TimerTime_Tick(object sender, EventArgs e)
        {
            // Every 500 ms the timeline follows the header's timestamp unless the knob is held.
            if (!this.dragging)
                this.flyController.setSec(Global.smm.RealTimeHeader.timestamp);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Playback and the hub stop before the windows are released.
                this.Stop();
                this.pipeServer.Stop();
                // What the panel opened goes before its windows: the timeline's drawing thread, then
                // SDL (its threads must end before exit). A DrawSDL's Dispose quits SDL, which closes
                // every SDL window: the timeline's and each snapshot's on its hidden panel.
                this.flyController.Close();
                // The snapshot window is kept in a static field on either manager; both are
                // cleared so no later code reuses the disposed one.
                var snapshotSDL = AVIManager.snapshotSDL ?? HDDManager.snapshotSDL;
                if (snapshotSDL != null)
                    snapshotSDL.Dispose();
                AVIManager.snapshotSDL = null;
                HDDManager.snapshotSDL = null;
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The buttons send their commands through Dispatch like pipe clients do: Play, Prev and
        /// Next are only forwarded, Stop is also played here, and Snapshot acts directly on the
        /// managers.
        /// </summary>
        private void InitializeComponent()
        {
            this.pnlButtons = new FlowLayoutPanel();
            this.lbxClients = new ListBox();
            this.flyController = new FlyController();
            this.timerTime = new Timer();
            this.SuspendLayout();
            // 
            // pnlButtons
            // 
            var buttons = new Dictionary<string, Action>()
            {
                ["Open AVI folder"] = () => this.OpenWithDialog("avi"),
                ["Open DVR disk"] = () => this.OpenFolder("hdd", null),
                ["Open SD card"] = () => this.OpenWithDialog("sdf"),
                ["Prev"] = () => this.Dispatch(Command("CMD_PREV")),
                ["Next"] = () => this.Dispatch(Command("CMD_NEXT")),
                ["Play"] = () => this.Dispatch(Command("CMD_START_F1")),
                ["Stop"] = () => this.Dispatch(Command("CMD_STOP")),
                ["Snapshot"] = this.Snapshot,
            };
            foreach (var b in buttons)
            {
                var button = new Button() { Text = b.Key, AutoSize = true };
                button.Click += (s, e) => b.Value();
                this.pnlButtons.Controls.Add(button);
            }
            this.pnlButtons.Dock = DockStyle.Top;
            this.pnlButtons.AutoSize = true;
            this.pnlButtons.Name = "pnlButtons";
            // 
            // lbxClients
            // 
            this.lbxClients.Dock = DockStyle.Fill;
            this.lbxClients.Name = "lbxClients";
            // 
            // flyController
            // 
            this.flyController.Dock = DockStyle.Bottom;
            this.flyController.Height = 60;
            this.flyController.Name = "flyController";
            // 
            // timerTime
            // 
            this.timerTime.Interval = 500;
            this.timerTime.Tick += new EventHandler(this.TimerTime_Tick);
            // 
            // PluginForm
            // 
            this.ClientSize = new System.Drawing.Size(640, 200);
            this.Controls.Add(this.lbxClients);
            this.Controls.Add(this.flyController);
            this.Controls.Add(this.pnlButtons);
            this.Name = "PluginForm";
            this.Text = "Control Center";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
