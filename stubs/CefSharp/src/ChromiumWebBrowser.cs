// Stand-in for CefSharp.WinForms.ChromiumWebBrowser (Chromium is not available here).
// A plain WinForms Control: it loads the page file it is pointed at (no rendering, no JavaScript),
// raises the load events a browser raises, keeps the objects bound for the page, and writes
// every script it is asked to run to the console, so a run shows what the page was told.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;

namespace CefSharp.WinForms
{
    public class ChromiumWebBrowser : Control, IWebBrowser
    {
        public event EventHandler<FrameLoadStartEventArgs> FrameLoadStart;
        public event EventHandler<FrameLoadEndEventArgs> FrameLoadEnd;
        public event EventHandler<AddressChangedEventArgs> AddressChanged;
        public event EventHandler<LoadingStateChangedEventArgs> LoadingStateChanged;
        public event EventHandler<LoadErrorEventArgs> LoadError;
        public event EventHandler<ConsoleMessageEventArgs> ConsoleMessage;

        public BrowserSettings BrowserSettings { get; private set; }
        public IDragHandler DragHandler { get; set; }
        public string Address { get; private set; }
        /// <summary>The text of the page last loaded (null while none is).</summary>
        public string PageText { get; private set; }
        /// <summary>The objects bound with RegisterJsObject, by their name in the page.</summary>
        public Dictionary<string, object> JsObjects { get; } = new Dictionary<string, object>();

        private readonly Dictionary<string, string> htmlByUrl = new Dictionary<string, string>();
        private readonly List<string> history = new List<string>();
        private int historyIndex = -1;
        private string pendingAddress;

        public ChromiumWebBrowser(string address)
        {
            BrowserSettings = new BrowserSettings();
            Load(address);
        }

        /// <summary>
        /// Like the real browser, the page loads after the control's window exists and after the
        /// caller's code has returned, so handlers added right after construction see every event.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            if (pendingAddress != null)
                BeginInvoke(new Action(Navigate));
        }

        public void Load(string address)
        {
            if (historyIndex < history.Count - 1)
                history.RemoveRange(historyIndex + 1, history.Count - historyIndex - 1);
            history.Add(address);
            historyIndex = history.Count - 1;
            Go(address);
        }

        public void LoadHtml(string html, string url)
        {
            htmlByUrl[url] = html;
            Load(url);
        }

        public void LoadHtml(string html, string url, Encoding encoding)
        {
            LoadHtml(html, url);
        }

        public void Back()
        {
            if (historyIndex > 0)
                Go(history[--historyIndex]);
        }

        public void Forward()
        {
            if (historyIndex < history.Count - 1)
                Go(history[++historyIndex]);
        }

        public void Stop()
        {
            pendingAddress = null;
        }

        public void ShowDevTools()
        {
            Console.WriteLine("[ChromiumWebBrowser] ShowDevTools (no dev tools in the stand-in)");
        }

        public void CloseDevTools()
        {
        }

        public void RegisterJsObject(string name, object objectToBind, bool camelCaseJavascriptNames = true)
        {
            JsObjects[name] = objectToBind;
        }

        public void RegisterAsyncJsObject(string name, object objectToBind, bool camelCaseJavascriptNames = true)
        {
            RegisterJsObject(name, objectToBind, camelCaseJavascriptNames);
        }

        public void ExecuteScriptAsync(string script)
        {
            Console.WriteLine("[ChromiumWebBrowser] " + script);
        }

        /// <summary>
        /// Runs methodName(args...) with each argument written as a JavaScript literal, as CefSharp does.
        /// </summary>
        public void ExecuteScriptAsync(string methodName, params object[] args)
        {
            StringBuilder script = new StringBuilder(methodName).Append("(");
            for (int i = 0; i < args.Length; i++)
            {
                if (i > 0)
                    script.Append(", ");
                object arg = args[i];
                if (arg == null)
                    script.Append("null");
                else if (arg is bool)
                    script.Append((bool)arg ? "true" : "false");
                else if (arg is string || arg is char)
                    script.Append("'").Append(arg.ToString().Replace("\\", "\\\\").Replace("'", "\\'")
                        .Replace("\n", "\\n").Replace("\r", "\\r")).Append("'");
                else
                    script.Append(Convert.ToString(arg, CultureInfo.InvariantCulture));
            }
            ExecuteScriptAsync(script.Append(");").ToString());
        }

        /// <summary>
        /// What the page's call objectName.method(args) does: calls the bound object's public method
        /// whose name matches method (camelCase or not) and returns its result.
        /// </summary>
        public object CallJsObject(string objectName, string method, params object[] args)
        {
            object target = JsObjects[objectName];
            foreach (MethodInfo info in target.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance))
            {
                if (string.Equals(info.Name, method, StringComparison.OrdinalIgnoreCase) && info.GetParameters().Length == args.Length)
                {
                    ParameterInfo[] parameters = info.GetParameters();
                    object[] values = new object[args.Length];
                    for (int i = 0; i < args.Length; i++)
                        values[i] = Convert.ChangeType(args[i], parameters[i].ParameterType, CultureInfo.InvariantCulture);
                    return info.Invoke(target, values);
                }
            }
            throw new MissingMethodException(objectName + "." + method);
        }

        private void Go(string address)
        {
            pendingAddress = address;
            if (IsHandleCreated)
                BeginInvoke(new Action(Navigate));
        }

        private void Navigate()
        {
            string address = pendingAddress;
            if (address == null)
                return;
            pendingAddress = null;

            LoadingStateChanged?.Invoke(this, new LoadingStateChangedEventArgs { IsLoading = true });
            Address = address;
            AddressChanged?.Invoke(this, new AddressChangedEventArgs { Address = address });
            FrameLoadStart?.Invoke(this, new FrameLoadStartEventArgs { Url = address });

            string html;
            if (!htmlByUrl.TryGetValue(address, out html))
            {
                try
                {
                    html = File.ReadAllText(FilePath(address));
                }
                catch (Exception ex)
                {
                    PageText = null;
                    LoadError?.Invoke(this, new LoadErrorEventArgs { FailedUrl = address, ErrorCode = -6, ErrorText = "ERR_FILE_NOT_FOUND" });
                    ConsoleMessage?.Invoke(this, new ConsoleMessageEventArgs { Message = "Failed to load resource: " + ex.Message, Source = address });
                    Console.WriteLine("[ChromiumWebBrowser] cannot load " + address + ": " + ex.Message);
                    LoadingStateChanged?.Invoke(this, new LoadingStateChangedEventArgs { IsLoading = false });
                    return;
                }
            }
            PageText = html;
            Console.WriteLine("[ChromiumWebBrowser] loaded " + address + " (" + html.Length + " chars)");
            FrameLoadEnd?.Invoke(this, new FrameLoadEndEventArgs { Url = address, HttpStatusCode = 200 });
            LoadingStateChanged?.Invoke(this, new LoadingStateChangedEventArgs { IsLoading = false });
        }

        /// <summary>
        /// A file address as a path of this system: "file:///" is dropped and '\' becomes '/'.
        /// </summary>
        private static string FilePath(string address)
        {
            if (address.StartsWith("file:///", StringComparison.OrdinalIgnoreCase))
                address = Uri.UnescapeDataString(address.Substring(Path.DirectorySeparatorChar == '/' ? 7 : 8));
            return Path.DirectorySeparatorChar == '/' ? address.Replace('\\', '/') : address;
        }
    }
}
