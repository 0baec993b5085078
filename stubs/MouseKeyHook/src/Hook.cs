// Stand-in for the MouseKeyHook package (Gma.System.MouseKeyHook), which hooks mouse and keyboard
// system-wide through user32. Here the "global" events come from a WinForms message filter, so
// they cover the mouse over this program's own windows only.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Gma.System.MouseKeyHook
{
    public class MouseEventExtArgs : MouseEventArgs
    {
        public MouseEventExtArgs(MouseButtons buttons, int clicks, int x, int y, int delta)
            : base(buttons, clicks, x, y, delta)
        {
        }

        public bool Handled { get; set; }
    }

    public interface IKeyboardMouseEvents : IDisposable
    {
        event MouseEventHandler MouseDragFinished;
        event EventHandler<MouseEventExtArgs> MouseUpExt;
    }

    public static class Hook
    {
        public static IKeyboardMouseEvents GlobalEvents()
        {
            return new MessageFilterEvents();
        }

        private class MessageFilterEvents : IKeyboardMouseEvents, IMessageFilter
        {
            private const int WM_MOUSEMOVE = 0x0200;
            private const int WM_LBUTTONDOWN = 0x0201;
            private const int WM_LBUTTONUP = 0x0202;
            private const int WM_RBUTTONUP = 0x0205;
            private const int WM_MBUTTONUP = 0x0208;

            public event MouseEventHandler MouseDragFinished;
            public event EventHandler<MouseEventExtArgs> MouseUpExt;

            private Point downAt;
            private bool down;
            private bool dragging;

            public MessageFilterEvents()
            {
                Application.AddMessageFilter(this);
            }

            public bool PreFilterMessage(ref Message m)
            {
                Point at = Control.MousePosition;
                switch (m.Msg)
                {
                    case WM_LBUTTONDOWN:
                        down = true;
                        dragging = false;
                        downAt = at;
                        break;
                    case WM_MOUSEMOVE:
                        Size drag = SystemInformation.DragSize;
                        if (down && (Math.Abs(at.X - downAt.X) > drag.Width / 2 || Math.Abs(at.Y - downAt.Y) > drag.Height / 2))
                            dragging = true;
                        break;
                    case WM_LBUTTONUP:
                    case WM_RBUTTONUP:
                    case WM_MBUTTONUP:
                        MouseButtons button = m.Msg == WM_LBUTTONUP ? MouseButtons.Left : m.Msg == WM_RBUTTONUP ? MouseButtons.Right : MouseButtons.Middle;
                        MouseUpExt?.Invoke(this, new MouseEventExtArgs(button, 1, at.X, at.Y, 0));
                        if (m.Msg == WM_LBUTTONUP && dragging)
                            MouseDragFinished?.Invoke(this, new MouseEventArgs(button, 1, at.X, at.Y, 0));
                        if (m.Msg == WM_LBUTTONUP)
                            down = dragging = false;
                        break;
                }
                // Always lets the message through, so setting Handled in a MouseUpExt handler has
                // no effect here, whereas the library's global hook suppresses a mouse event whose
                // Handled is set.
                return false;
            }

            public void Dispose()
            {
                Application.RemoveMessageFilter(this);
            }
        }
    }
}
