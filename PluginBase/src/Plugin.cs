using System;

namespace PluginBase
{
    /// <summary>
    /// The base of every window plugin (PlayList, MRP2FGSensor, MRP2Maps, LocalPlayer).
    /// The host constructs the plugin's PluginEntry, takes WindowHandle, calls Execute,
    /// delivers messages with ReceiveMessage and asks it to end with Unload; the plugin
    /// tells the host it has ended with Terminate.
    /// </summary>
    public abstract class Plugin : MarshalByRefObject
    {
        public delegate string MessageHandler(string command, string parameter);
        public delegate void UnloadHandler(object sender, EventArgs e);

        public event MessageHandler OnReceiveMessageEvnet;
        public event UnloadHandler OnUnload;

        /// <summary>Raised by Terminate: the plugin has ended.</summary>
        public event EventHandler Terminated;

        public IntPtr WindowHandle { get; set; }

        /// <summary>The plugin's assembly name (also the prefix of its embedded resources).</summary>
        public string PluginName
        {
            get { return GetType().Assembly.GetName().Name; }
        }

        protected Plugin()
        {
        }

        public virtual void Execute()
        {
        }

        /// <summary>The host delivers a message; returns the plugin's reply.</summary>
        public string ReceiveMessage(string command, string parameter)
        {
            MessageHandler handler = OnReceiveMessageEvnet;
            return handler != null ? handler(command, parameter) : "";
        }

        /// <summary>The host asks the plugin to unload.</summary>
        public void Unload()
        {
            UnloadHandler handler = OnUnload;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        protected void Terminate()
        {
            EventHandler handler = Terminated;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }
    }
}
