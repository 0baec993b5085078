/*
 * Hosts a CefSharp Chromium browser inside a WinForms control and relays drags of files, links and
 * text through caller callbacks. The constructor initialises CEF once per process. Open builds the
 * browser in the given container, attaches the nested drag handler and subscribes a global mouse
 * hook, and Close undoes these. The handler records what is dragged on drag enter; when the hook
 * reports a finished drag (for a Form, only inside its bounds), that record is copied into the
 * public struct and passed to cbDragDrop. Navigation, script and dev-tool methods return -1 while
 * no browser is open.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using System.Collections;

using Newtonsoft.Json;

using CefSharp;
using CefSharp.WinForms;
using Gma.System.MouseKeyHook;

namespace Plugin.SDK.HS_Components.Browser
{
    public class MRBrowser
    {
        /// <summary>
        /// This public copy of the drag data is a separate type from the handler's struct of the
        /// same shape, so OnDragDrop copies it field by field.
        /// </summary>
        public struct DragDataStruct
        {
            public string FileName { get; set; }
            public IList<string> FileNames { get; set; }
            public string FragmentBaseUrl { get; set; }
            public string FragmentHtml { get; set; }
            public string FragmentText { get; set; }
            public bool IsDisposed { get; set; }
            public bool IsFile { get; set; }
            public bool IsFragment { get; set; }
            public bool IsLink { get; set; }
            public bool IsReadOnly { get; set; }
            public string LinkMetaData { get; set; }
            public string LinkTitle { get; set; }
            public string LinkUrl { get; set; }
        }
        /// <summary>
        /// Filled by OnDragDrop just before cbDragDrop is called; it keeps the last reported values
        /// between drops.
        /// </summary>
        public DragDataStruct dragDataStruct;

        public delegate void Callback_DragDrop(DragDataStruct dragDataStruct);
        /// <summary>
        /// While this is null, OnDragDrop neither copies nor reports anything.
        /// </summary>
        public Callback_DragDrop cbDragDrop;

        public delegate void Callback_DragEnter();

        /// <summary>
        /// Set as the browser's DragHandler; it only records drag data and calls the enter
        /// callback, with no reference back to the outer MRBrowser.
        /// </summary>
        private class DragDropHandler : IDragHandler
        {
            public MRBrowser.Callback_DragEnter cbDragEnter;

            public struct DragDataStruct
            {
                public string FileName { get; set; }
                public IList<string> FileNames { get; set; }
                public string FragmentBaseUrl { get; set; }
                public string FragmentHtml { get; set; }
                public string FragmentText { get; set; }
                public bool IsDisposed { get; set; }
                public bool IsFile { get; set; }
                public bool IsFragment { get; set; }
                public bool IsLink { get; set; }
                public bool IsReadOnly { get; set; }
                public string LinkMetaData { get; set; }
                public string LinkTitle { get; set; }
                public string LinkUrl { get; set; }
            }
            /// <summary>
            /// Overwritten on each drag enter, so it holds the most recent drag into the browser.
            /// </summary>
            public DragDataStruct dragDataStruct;

            /// <summary>
            /// The properties are read into plain fields, so the IDragData object itself is not
            /// kept after this call.
            /// </summary>
            public bool OnDragEnter(
                IWebBrowser browserControl, 
                IBrowser browser, 
                IDragData dragData, 
                DragOperationsMask mask)
            {
                dragDataStruct.FileName = dragData.FileName;
                dragDataStruct.FileNames = dragData.FileNames;
                dragDataStruct.FragmentBaseUrl = dragData.FragmentBaseUrl;
                dragDataStruct.FragmentHtml = dragData.FragmentHtml;
                dragDataStruct.FragmentText = dragData.FragmentText;
                dragDataStruct.IsDisposed = dragData.IsDisposed;
                dragDataStruct.IsFile = dragData.IsFile;
                dragDataStruct.IsFragment = dragData.IsFragment;
                dragDataStruct.IsLink = dragData.IsLink;
                dragDataStruct.IsReadOnly = dragData.IsReadOnly;
                dragDataStruct.LinkMetaData = dragData.LinkMetaData;
                dragDataStruct.LinkTitle = dragData.LinkTitle;
                dragDataStruct.LinkUrl = dragData.LinkUrl;

                // The enter callback takes no arguments; a listener gets the data later through
                // cbDragDrop.
                if(cbDragEnter != null)
                {
                    cbDragEnter();
                }

                // Returning true tells CEF to cancel its own drag handling, so the page does not
                // receive the drop; the drop is detected through the global mouse hook instead.
                return true;
            }

            /// <summary>
            /// No draggable regions are used, so this required interface member stays empty.
            /// </summary>
            public void OnDraggableRegionsChanged(
                IWebBrowser browserControl, 
                IBrowser browser, 
                IList<DraggableRegion> regions)
            {
            }
        }

        /// <summary>
        /// Null before Open and after Close; the guarded methods check it before use.
        /// </summary>
        public ChromiumWebBrowser chromeBrowser;
        /// <summary>
        /// Created with the object, so the enter callback can be set before Open and survives a
        /// Close and a later Open.
        /// </summary>
        private DragDropHandler dragDropHandler = new DragDropHandler();

        /// <summary>
        /// There is no getter. The handler exists from construction, so a value set before Open
        /// is kept.
        /// </summary>
        public Callback_DragEnter cbDragEnter // 拖拽进入时回调
        {
            set
            {
                if (dragDropHandler != null)
                {
                    dragDropHandler.cbDragEnter = value;
                }
            }
        }

        /// <summary>
        /// A system-wide hook that Subscribe creates during Open and Unsubscribe disposes during
        /// Close.
        /// </summary>
        private IKeyboardMouseEvents m_GlobalHook;

        private Control container;
        /// <summary>
        /// The last address given to Open or Load; Reload navigates to it again, and LoadHtml
        /// leaves it unchanged.
        /// </summary>
        private string address;

        #region 初始化

        /// <summary>
        /// An empty path leaves CEF's default subprocess setting in place.
        /// </summary>
        public MRBrowser()
            : this(string.Empty)
        {
        }

        public MRBrowser(string browserSubprocessPath)
        {
            // CEF can be initialised only once per process, so the first MRBrowser constructed
            // fixes the settings, and browserSubprocessPath values passed to later instances are
            // ignored.
            if (!Cef.IsInitialized)
            {
                // With automatic shutdown on exit disabled, Cef.Shutdown runs only through the
                // static Shutdown method.
                CefSharpSettings.ShutdownOnExit = false;
                var settings = new CefSettings();
                settings.EnableInternalPdfViewerOffScreen();

                if (!string.IsNullOrEmpty(browserSubprocessPath))
                {
                    settings.BrowserSubprocessPath = browserSubprocessPath;
                }
                Cef.Initialize(settings);
            }
        }

        ~MRBrowser()
        {
        }

        #endregion 初始化

        /// <summary>
        /// Returns -1 only for a null container. A second Open replaces the chromeBrowser
        /// reference. The address is remembered for Reload. The drag handler is attached and the
        /// drag hook subscribed until Close.
        /// </summary>
        public int Open(string address, Control container)
        {
            if (container == null)
            {
                return -1;
            }
            this.address = address;
            this.container = container;

            chromeBrowser = new ChromiumWebBrowser(address);
            chromeBrowser.Dock = DockStyle.Fill;
            chromeBrowser.BrowserSettings.DefaultEncoding = "UTF-8";
            chromeBrowser.DragHandler = dragDropHandler;
            Subscribe();

            // The control is added last, so its settings and drag handler are in place when its
            // window, and with it the underlying browser, is created.
            container.Controls.Add(chromeBrowser);

            if (chromeBrowser != null)
            {
                return 0;
            }
            return -1;
        }


        /// <summary>
        /// Affects CEF for the whole process, not only this instance.
        /// </summary>
        public static void Shutdown()
        {
            Cef.Shutdown();
        }

        /// <summary>
        /// Requires a prior Open, because the hook, container and browser are used without null
        /// checks. The field is cleared afterwards, so the guarded methods return -1 again.
        /// </summary>
        public int Close()
        {
            Unsubscribe();
            container.Controls.Remove(chromeBrowser);
            chromeBrowser.Dispose();
            chromeBrowser = null;

            GC.Collect();
            return 0;
        }

        public int Stop()
        {
            if (chromeBrowser == null)
            {
                return -1;
            }
            chromeBrowser.Stop();
            return 0;
        }

        public int Reload()
        {
            if (chromeBrowser == null)
            {
                return -1;
            }
            // This navigates to the remembered address rather than reloading the current page, so
            // a page shown by LoadHtml is replaced by the last Open or Load address.
            chromeBrowser.Load(address);
            return 0;
        }

        public int Load(string address)
        {
            if (chromeBrowser == null)
            {
                return -1;
            }
            this.address = address;
            chromeBrowser.Load(address);
            return 0;
        }

        public int LoadHtml(string html)
        {
            if (chromeBrowser == null)
            {
                return -1;
            }
            // CefSharp needs a valid URL as the address of the HTML; the page gets a fixed one.
            chromeBrowser.LoadHtml(html, "http://rendering/");
            return 0;
        }

        public int LoadHtml(string html, string url)
        {
            if (chromeBrowser == null)
            {
                return -1;
            }
            // url becomes the page's address, so relative links and the page's origin resolve
            // against it.
            chromeBrowser.LoadHtml(html, url);
            return 0;
        }

        public int LoadHtml(string html, string url, Encoding encode)
        {
            if (chromeBrowser == null)
            {
                return -1;
            }
            chromeBrowser.LoadHtml(html, url, encode);
            return 0;
        }

        public int Forward()
        {
            if (chromeBrowser == null)
            {
                return -1;
            }
            chromeBrowser.Forward();
            return 0;
        }

        public int Back()
        {
            if (chromeBrowser == null)
            {
                return -1;
            }
            chromeBrowser.Back();
            return 0;
        }

        /// <summary>
        /// The script runs asynchronously and no result comes back, so 0 means only that it was
        /// handed to the browser; -1 covers both a missing browser and an exception while handing
        /// it over.
        /// </summary>
        public int SendToJS(string script)
        {
            try
            {
                if (chromeBrowser == null)
                {
                    return -1;
                }
                chromeBrowser.ExecuteScriptAsync(script);
            }
            catch (Exception)
            {
                return -1;
            }
            return 0;
        }

        /// <summary>
        /// CefSharp builds a call to methodName from the arguments, so each string arrives in
        /// JavaScript as a quoted string argument.
        /// </summary>
        public int SendToJS(string methodName, params string[] args)
        {
            // 执行JavaScript中的指定方法
            try
            {
                if (chromeBrowser == null)
                {
                    return -1;
                }
                chromeBrowser.ExecuteScriptAsync(methodName, args);
            }
            catch (Exception)
            {
                return -1;
            }
            return 0;
        }

        /// <summary>
        /// Exposes objectToBind to page scripts under jsObjectName, which lets the page call into
        /// .NET code.
        /// </summary>
        public int ReceiveFromJS(string jsObjectName, object objectToBind)
        {
            if (chromeBrowser == null)
            {
                return -1;
            }
            // 接收js的数据
            chromeBrowser.RegisterJsObject(jsObjectName, objectToBind, true);
            return 0;
        }

        public int OpenDevTool()
        {
            if (chromeBrowser == null)
            {
                return -1;
            }
            chromeBrowser.ShowDevTools();
            return 0;
        }

        public int CloseDevTool()
        {
            if (chromeBrowser == null)
            {
                return -1;
            }
            chromeBrowser.CloseDevTools();
            return 0;
        }
        #region 拖拽相关
        private void Subscribe()
        {
            // Hook.GlobalEvents reports mouse events from the whole desktop, not only from this
            // browser, which is why the drag-finished handler looks at the container and the
            // cursor.
            m_GlobalHook = Hook.GlobalEvents();
            m_GlobalHook.MouseDragFinished += GlobalHookDragFinished;
        }

        private void Unsubscribe()
        {
            m_GlobalHook.MouseDragFinished -= GlobalHookDragFinished;

            //It is recommened to dispose it
            m_GlobalHook.Dispose();
        }

        /// <summary>
        /// For a Form container, a drop is reported only when the cursor ends inside the form's
        /// desktop bounds; for a Panel, every finished drag anywhere is reported; for any other
        /// container type nothing is reported.
        /// </summary>
        private void GlobalHookDragFinished(object sender, MouseEventArgs args)
        {
            if (container is Form)
            {
                if ((container as Form).DesktopBounds.Contains(Cursor.Position))
                {
                    OnDragDrop();
                }
                else
                {
                    (container as Form).DesktopBounds.Contains(Cursor.Position);
                }
            }
            else if (container is Panel)
            {
                OnDragDrop();
            }
        }

        /// <summary>
        /// Reports the data from the most recent OnDragEnter, which may belong to an earlier drag.
        /// Nothing is reported unless the callback is set. FileNames copies the list reference,
        /// not its items.
        /// </summary>
        private void OnDragDrop()
        {
            if (cbDragDrop != null && dragDropHandler != null)
            {
                dragDataStruct.FileName = dragDropHandler.dragDataStruct.FileName;
                dragDataStruct.FileNames = dragDropHandler.dragDataStruct.FileNames;
                dragDataStruct.FragmentBaseUrl = dragDropHandler.dragDataStruct.FragmentBaseUrl;
                dragDataStruct.FragmentHtml = dragDropHandler.dragDataStruct.FragmentHtml;
                dragDataStruct.FragmentText = dragDropHandler.dragDataStruct.FragmentText;
                dragDataStruct.IsDisposed = dragDropHandler.dragDataStruct.IsDisposed;
                dragDataStruct.IsFile = dragDropHandler.dragDataStruct.IsFile;
                dragDataStruct.IsFragment = dragDropHandler.dragDataStruct.IsFragment;
                dragDataStruct.IsLink = dragDropHandler.dragDataStruct.IsLink;
                dragDataStruct.IsReadOnly = dragDropHandler.dragDataStruct.IsReadOnly;
                dragDataStruct.LinkMetaData = dragDropHandler.dragDataStruct.LinkMetaData;
                dragDataStruct.LinkTitle = dragDropHandler.dragDataStruct.LinkTitle;
                dragDataStruct.LinkUrl = dragDropHandler.dragDataStruct.LinkUrl;

                // The callback receives a copy of the struct, so changing that copy leaves the
                // public field unchanged.
                cbDragDrop(dragDataStruct);
            }
        }
        #endregion
    }

}
