/*
 * Hosts one embedded Chromium page for a VMGR view and reports when that page has loaded. The
 * constructor picks the page folder under the application's Library directory from the view type
 * and creates the browser with the bundled CefSharp subprocess. InitialCef must run afterwards: it
 * opens that folder's index.html inside the container control and hooks the browser events. When a
 * frame finishes loading, the handler for the view type raises onCefSharpReady, and DisposeCef
 * closes the browser.
 */
using Plugin.SDK.HS_Components.Browser;
using System.IO;
using System.Windows.Forms;
using static Plugin.SDK.HS_Components.Browser.MRBrowser;

namespace VMGRBase.Common
{
    public class CefController:ICefInterface
    {
        public delegate void HandlerVMGRMain();
        /// <summary>
        /// Raised from FrameLoadEnd, and CefSharp raises that event once per frame, so a page with
        /// subframes can raise this more than once.
        /// </summary>
        public HandlerVMGRMain onCefSharpReady;
        public MRBrowser Browser { get; set; }
        private string WebPageDir{ get; set; }
        private VMGRType VmgrT { get; set; }
        private Form TgForm { get; set; }
        private Control TgControl { get; set; }
        public CefController(object container,VMGRType type)
        {
            // A Form container sets both fields because Form derives from Control; any other
            // Control sets only TgControl, and anything else leaves both null.
            TgForm = container as Form;
            TgControl = container as Control;
            VmgrT = type;
            // Each listed type maps to its own folder of page resources; a type not listed leaves
            // WebPageDir null, so InitialCef would build a path with an empty folder segment.
            switch (type)
            {
                case VMGRType.Dashboard:
                    WebPageDir = @"Library\D_RCDATA";
                    break;
                case VMGRType.GSensor:
                    WebPageDir = @"Library\G_RCDATA";
                    break;
                case VMGRType.Maps:
                    WebPageDir = @"Library\M_RCDATA";
                    break;
                case VMGRType.Configure:
                    WebPageDir = @"Library\S_RCDATA";
                    break;
            }
            if (Browser == null)
            {
                // The subprocess path is built from the application's startup folder, so the
                // Library folder must sit beside the executable.
                string path = Path.Combine(Application.StartupPath, @"Library\CefSharp.BrowserSubprocess.exe");
                Browser = new MRBrowser(path);
            }
        }
        public void InitialCef()
        {
            // For Dashboard this resolves to the startup folder plus Library\D_RCDATA\index.html.
            string path = $@"{Application.StartupPath}\{WebPageDir}\index.html";
            Browser.Open(path, TgControl);
            Browser.cbDragEnter = new Callback_DragEnter(OnDragEnter);
            Browser.cbDragDrop = new Callback_DragDrop(OnDragDrop);
            Browser.chromeBrowser.FrameLoadStart += (s, args) =>
            {
            };
            Browser.chromeBrowser.AddressChanged += (s, args) =>
            {
            };
            Browser.chromeBrowser.LoadingStateChanged += (s, args) =>
            {
            };
            Browser.chromeBrowser.LoadError += (s, args) =>
            {
            };
            // Readiness is signalled here, after the page has finished loading, not when Open
            // returns.
            Browser.chromeBrowser.FrameLoadEnd += (s, args) =>
            {
                if (VmgrT == VMGRType.Dashboard)
                {
                    DashboardRunning();
                }
                if (VmgrT == VMGRType.GSensor)
                {
                    GSensorRunning();
                }
                if (VmgrT == VMGRType.Maps)
                {
                    MapsRunning();
                }
                if (VmgrT == VMGRType.Configure)
                {
                    ConfigureRunning();
                }
            };
            Browser.chromeBrowser.ConsoleMessage += (s, args) =>
            {

            };
            // Passes the name cbcsharp with the form, which is null unless the container given to
            // the constructor was a Form.
            Browser.ReceiveFromJS("cbcsharp", TgForm);
        }
        public void DisposeCef()
        {
            Browser.Close();
        }
        #region Callback State Function
        /// <summary>
        /// All four state handlers do the same thing: they raise onCefSharpReady if something has
        /// subscribed. The split by type only decides which one FrameLoadEnd calls.
        /// </summary>
        private void DashboardRunning()
        {
            if (onCefSharpReady != null)
            {
                this.onCefSharpReady();
            }
        }
        private void GSensorRunning()
        {
            if (onCefSharpReady != null)
            {
                this.onCefSharpReady();
            }
        }
        private void MapsRunning()
        {
            if (onCefSharpReady != null)
            {
                this.onCefSharpReady();
            }
        }
        private void ConfigureRunning()
        {
            if (onCefSharpReady != null)
            {
                this.onCefSharpReady();
            }
        }
        /// <summary>
        /// The drag callbacks are wired in InitialCef but ignore their input, so drops onto the
        /// page have no effect here.
        /// </summary>
        private void OnDragDrop(DragDataStruct dragDataStruct)
        {
        }

        private void OnDragEnter()
        {
        }
        #endregion
    }
}
