/*
 * Extends the WinForms WebBrowser so that a host object can be exposed to page script and page
 * functions can be called from C#. Open has to load a page before SendToJS can reach any script.
 */
using System;
using System.Windows.Forms;

namespace Plugin.SDK.HS_Components.Browser
{
    public class MRWebBrowser : WebBrowser
    {
        public MRWebBrowser()
            : base()
        {
            
        }

        public int Open(object parent, string address)
        {
            return Open(parent, address, true);
        }

        public int Open(object parent, string address, bool scriptErrorsSuppressed)
        {
            // Navigation happens only when the control's engine reports major version 11. Any
            // other version returns -1 and leaves the scripting object and the URL unset.
            if (Version.Major == 11)
            {
                ObjectForScripting = parent;
                ScriptErrorsSuppressed = scriptErrorsSuppressed;
                Url = new Uri(address);
                return 0;
            }
            else
            {
                return -1;
            }

        }

        public object SendToJS(string methodName, params object[] args)
        {
            // Until a page has loaded, Document is null and -1 is returned instead of a script
            // result.
            if (Document != null)
            {
                return Document.InvokeScript(methodName, args);
            }
            else
            {
                return -1;
            }
        }

    }
}
