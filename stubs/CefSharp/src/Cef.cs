// Stand-in for CefSharp (CefSharp.Common / CefSharp.Core): Cef, CefSettings, CefSharpSettings,
// BrowserSettings and the interfaces MRBrowser names. There is no Chromium behind it; see
// ChromiumWebBrowser.cs.
using System;
using System.Collections.Generic;

namespace CefSharp
{
    public static class Cef
    {
        public static bool IsInitialized { get; private set; }

        /// <summary>
        /// Always returns true and ignores the settings here, since nothing is started; the
        /// library's Initialize starts CEF and can return false when that fails.
        /// </summary>
        public static bool Initialize(CefSettings settings)
        {
            if (IsInitialized)
                throw new Exception("Cef can only be initialized once per process.");
            IsInitialized = true;
            return true;
        }

        /// <summary>
        /// Only clears the flag, so a later Initialize succeeds again; no browser process exists
        /// here to close.
        /// </summary>
        public static void Shutdown()
        {
            IsInitialized = false;
        }
    }

    public static class CefSharpSettings
    {
        public static bool ShutdownOnExit { get; set; } = true;
    }

    public class CefSettings
    {
        public string BrowserSubprocessPath { get; set; }
        public bool InternalPdfViewerOffScreen { get; private set; }

        public void EnableInternalPdfViewerOffScreen()
        {
            InternalPdfViewerOffScreen = true;
        }
    }

    public class BrowserSettings
    {
        public string DefaultEncoding { get; set; }
    }

    public interface IWebBrowser
    {
        string Address { get; }
    }

    public interface IBrowser
    {
    }

    public interface IDragData
    {
        string FileName { get; }
        IList<string> FileNames { get; }
        string FragmentBaseUrl { get; }
        string FragmentHtml { get; }
        string FragmentText { get; }
        bool IsDisposed { get; }
        bool IsFile { get; }
        bool IsFragment { get; }
        bool IsLink { get; }
        bool IsReadOnly { get; }
        string LinkMetaData { get; }
        string LinkTitle { get; }
        string LinkUrl { get; }
    }

    [Flags]
    public enum DragOperationsMask : uint
    {
        None = 0,
        Copy = 1,
        Link = 2,
        Generic = 4,
        Private = 8,
        Move = 16,
        Delete = 32,
        Every = uint.MaxValue
    }

    public struct DraggableRegion
    {
        public int X;
        public int Y;
        public int Width;
        public int Height;
        public bool Draggable;
    }

    public interface IDragHandler
    {
        bool OnDragEnter(IWebBrowser browserControl, IBrowser browser, IDragData dragData, DragOperationsMask mask);
        void OnDraggableRegionsChanged(IWebBrowser browserControl, IBrowser browser, IList<DraggableRegion> regions);
    }

    public class FrameLoadStartEventArgs : EventArgs
    {
        public string Url { get; set; }
    }

    public class FrameLoadEndEventArgs : EventArgs
    {
        public string Url { get; set; }
        public int HttpStatusCode { get; set; }
    }

    public class AddressChangedEventArgs : EventArgs
    {
        public string Address { get; set; }
    }

    public class LoadingStateChangedEventArgs : EventArgs
    {
        public bool IsLoading { get; set; }
    }

    public class LoadErrorEventArgs : EventArgs
    {
        public string FailedUrl { get; set; }
        public int ErrorCode { get; set; }
        public string ErrorText { get; set; }
    }

    public class ConsoleMessageEventArgs : EventArgs
    {
        public string Message { get; set; }
        public string Source { get; set; }
        public int Line { get; set; }
    }
}
