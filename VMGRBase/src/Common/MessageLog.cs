/*
 * Routes diagnostic messages to the console, to text files under a folder in the user's Personal
 * directory, or to both, depending on two static switches. The static constructor creates the
 * folder first. WriteConsole checks each switch and hands file output to WriteLog, which picks a
 * file by log type and appends a timestamped entry. Callers must turn output on through
 * EnableWriteLog or EnableWriteConsole before anything appears.
 */
using System;
using System.IO;

namespace VMGRBase.Common
{
    public class MessageLog
    {
        /// <summary>
        /// Appended to the Personal folder path by plain string concatenation, so the leading
        /// backslash supplies the path separator.
        /// </summary>
        public const string TARGET_PATH = @"\MRPlayer2";

        public enum LogType
        {
            Normal = 0,
            Map,
            GSensor,
            Dashboard,
            Configure
        };

        /// <summary>
        /// Both switches start false, so nothing is printed or written until an Enable method sets
        /// them.
        /// </summary>
        private static bool IsWritingLog = false;

        private static bool IsWritingConsole = false;

        /// <summary>
        /// Runs once before the class is first used and creates the log folder if it is absent, so
        /// later appends in WriteLog have a directory to write into.
        /// </summary>
        static MessageLog()
        {
            string local_path = Environment.GetFolderPath(Environment.SpecialFolder.Personal, Environment.SpecialFolderOption.Create);
            local_path += TARGET_PATH;
            if (!Directory.Exists(local_path))
            {
                Directory.CreateDirectory(local_path);
            }
        }

        /// <summary>
        /// 日志保存
        /// </summary>
        /// <param name="Msg">日志内容</param>
        /// <param name="Type">日志类型</param>
        private static void WriteLog(string Msg, LogType Type)
        {
            if (IsWritingLog)
            {
                try
                {
                    string local_path = Environment.GetFolderPath(Environment.SpecialFolder.Personal, Environment.SpecialFolderOption.Create);
                    local_path += TARGET_PATH;
                    // Normal, and any type without its own branch below, stays on this default
                    // file; for example, Map switches to MRPlayer2_Map.txt.
                    string filename = Path.Combine(local_path, "MRPlayer2_LOG.txt");
                    //分类型日志，文件名不同
                    if (Type == LogType.Map) filename = Path.Combine(local_path, "MRPlayer2_Map.txt");
                    else if (Type == LogType.GSensor) filename = Path.Combine(local_path, "MRPlayer2_GSensor.txt");
                    else if (Type == LogType.Dashboard) filename = Path.Combine(local_path, "MRPlayer2_Dashboard.txt");
                    else if (Type == LogType.Configure) filename = Path.Combine(local_path, "MRPlayer2_Configure.txt");
                    // Each entry is the local time in brackets followed by the message, then a
                    // blank line that separates it from the next entry.
                    string entry = string.Format("[{0}]{1}\r\n\r\n", DateTime.Now, Msg);
                    File.AppendAllText(filename, entry);
                }
                catch (Exception ex)
                {
                    // When the append fails, the message and the exception are printed even if
                    // console output is switched off.
                    Console.WriteLine(Msg);
                    Console.WriteLine(ex.ToString());
                }
            }
        }

        public static void WriteConsole(string Msg)
        {
            if (IsWritingConsole) Console.WriteLine(Msg);
            // The two switches are independent, so one message can reach the console, the file,
            // both or neither.
            if (IsWritingLog) WriteLog(Msg, LogType.Normal);
        }

        public static void WriteConsole(string Msg, LogType Type)
        {
            if (IsWritingConsole) Console.WriteLine(Msg);
            if (IsWritingLog) WriteLog(Msg, Type);
        }

        public static void EnableWriteLog(bool IsEnable)
        {
            IsWritingLog = IsEnable;
        }

        public static void EnableWriteConsole(bool IsEnable)
        {
            IsWritingConsole = IsEnable;
        }
    }
}
