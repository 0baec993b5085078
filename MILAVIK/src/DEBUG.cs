/*
 * Returns the caller's file, method or line from frame 1 of a fresh stack trace, which is the
 * method that called the helper; without debug symbols, file and line come back null or 0.
 */
using System;
using System.Diagnostics;

namespace MILAVIK
{
    public class DEBUG
    {
        public static string __LINE__()
        {
            return "#" + new StackTrace(true).GetFrame(1).GetFileLineNumber();
        }

        public static string __LINE__(Exception ex)
        {
            return "#" + ex.StackTrace.Substring(ex.StackTrace.LastIndexOf(" ") );
        }

        public static string __FUNCTION__()
        {
            return new StackTrace(true).GetFrame(1).GetMethod().Name;
        }

        public static string __FILE__()
        {
            return new StackTrace(true).GetFrame(1).GetFileName();
        }
    }
}
