/*
 * Keeps every plugin's translation table in static dictionaries guarded by one lock. Registering a
 * folder loads its table at once for the current language, and SetLanguage reloads the table of
 * every registered folder. A plugin registered before the first SetLanguage therefore starts with
 * an empty table, because the language is "". T never throws on an unknown plugin or text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;

namespace MelbeFen
{
    /// <summary>
    /// 介面文字翻译
    /// Each plugin registers its Language folder (plugins\&lt;assembly name&gt;\Language) under its
    /// assembly name; SetLanguage reads &lt;folder&gt;\&lt;code&gt;.txt for every registered plugin, one
    /// "English text=translation" a line. T looks up the text in the table of the calling
    /// plugin and falls back to the English text.
    /// </summary>
    public static class TT
    {
        static readonly object lockObj = new object();
        static readonly Dictionary<string, string> folders = new Dictionary<string, string>();
        static readonly Dictionary<string, Dictionary<string, string>> tables = new Dictionary<string, Dictionary<string, string>>();
        static string language = "";

        public static void SetFolderAndName(string folder, string name)
        {
            lock (lockObj)
            {
                // Registering the same name again replaces both its folder and its table.
                folders[name] = folder;
                tables[name] = Load(folder, language);
            }
        }

        public static void SetLanguage(string lang)
        {
            lock (lockObj)
            {
                language = lang ?? "";
                foreach (string name in new List<string>(folders.Keys))
                {
                    tables[name] = Load(folders[name], language);
                }
            }
        }

        /// <summary>
        /// Without NoInlining, inlining T into its caller would make GetCallingAssembly report the
        /// caller's caller, so the wrong plugin's table would be used.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string T(string text)
        {
            return T(text, Assembly.GetCallingAssembly().GetName().Name);
        }

        internal static string T(string text, string name)
        {
            // A null text returns null without taking the lock.
            if (text == null)
                return null;
            lock (lockObj)
            {
                Dictionary<string, string> table;
                string value;
                if (tables.TryGetValue(name, out table) && table.TryGetValue(text, out value))
                    return value;
            }
            return text;
        }

        static Dictionary<string, string> Load(string folder, string lang)
        {
            Dictionary<string, string> table = new Dictionary<string, string>();
            string file = Path.Combine(folder, lang + ".txt");
            // An empty language or a missing file gives an empty table, so T returns the English
            // text.
            if (lang == "" || !File.Exists(file))
                return table;
            foreach (string line in File.ReadAllLines(file, Encoding.UTF8))
            {
                // Only the first '=' splits a line, so "Stop=A=B" maps "Stop" to "A=B"; i > 0
                // skips lines with no '=' or an empty key, keys are not trimmed, and a later
                // duplicate key overwrites an earlier one.
                int i = line.IndexOf('=');
                if (i > 0)
                    table[line.Substring(0, i)] = line.Substring(i + 1);
            }
            return table;
        }
    }
}
