/*
 * Creates one console window for the process on first request and sends Console output to it.
 * Instance uses double-checked locking on a volatile field, so only one ConsoleManager is built.
 * The constructor allocates the console, removes the close command from its system menu and
 * rebinds standard output to an auto-flushing writer. Dispose or the finalizer frees the console
 * once, but the static field is not cleared, so Instance keeps returning the disposed object.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace MILAVIK.Utility
{
    public class ConsoleManager : IDisposable
    {
        // The object for synchronization
        private static readonly object Mutex = new object();

        // The singleton of the ConsoleManager class
        static volatile ConsoleManager _instance;

        bool IsDisposed = false;

        [DllImport("Kernel32", EntryPoint = "AllocConsole")]
        private static extern void AllocConsole();

        [DllImport("Kernel32", EntryPoint = "FreeConsole")]
        private static extern void FreeConsole();

        [DllImport("user32.dll", EntryPoint = "DeleteMenu")]
        private static extern int DeleteMenu(IntPtr hMenu, int nPosition, int wFlags);

        [DllImport("user32.dll", EntryPoint = "GetSystemMenu")]
        private static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);

        [DllImport("kernel32", ExactSpelling = true)]
        static extern IntPtr GetConsoleWindow();

        [DllImport("kernel32.dll")]
        static extern IntPtr GetStdHandle(uint nStdHandle);

        [DllImport("kernel32.dll")]
        static extern void SetStdHandle(uint nStdHandle, IntPtr handle);

        const int MF_BYCOMMAND = 0x00000000;
        const int SC_CLOSE = 0xF060;
        const uint StdOutputHandle = 0xFFFFFFF5;

        // Constructor
        private ConsoleManager()
        {
            AllocConsole();

            // This must come after AllocConsole, because before it GetConsoleWindow has no window
            // to return.
            DeleteMenu(GetSystemMenu(GetConsoleWindow(), false), SC_CLOSE, MF_BYCOMMAND);

            IntPtr stdHandle = new IntPtr(7);  // stdout
            // If standard output differs from the handle value set above, it is replaced before
            // the .NET stream is opened, so OpenStandardOutput picks up the new handle.
            IntPtr currentStdOut = GetStdHandle(StdOutputHandle);
            if (currentStdOut != stdHandle)
                SetStdHandle(StdOutputHandle, stdHandle);
            var standardOutput = new System.IO.StreamWriter(Console.OpenStandardOutput());
            // AutoFlush makes each Write show up in the console at once, with no explicit Flush.
            standardOutput.AutoFlush = true;
            Console.SetOut(standardOutput);
        }

        // Destructor
        ~ConsoleManager()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            // Dispose of unmanaged resources.
            Dispose(true);
            // Suppressing finalization stops the finalizer from running Dispose(false) again after
            // an explicit Dispose.
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(Boolean disposing)
        {
            // The flag makes repeated Dispose calls, or Dispose followed by finalization, free the
            // console only once.
            if (!IsDisposed)
            {
                // Free console
                FreeConsole();

                // Note disposing has been done.
                IsDisposed = true;
            }
        }

        // Get instance of the ConsoleManager class
        public static ConsoleManager Instance()
        {
            if (_instance == null)
            {
                lock (Mutex)
                {
                    // The second check inside the lock stops two threads that both saw null from
                    // each building an instance.
                    if (_instance == null)
                        //Creates an instance if the ConsoleManager has not already been created
                        _instance = new ConsoleManager();
                }
            }
            return _instance;
        }
    }
}
