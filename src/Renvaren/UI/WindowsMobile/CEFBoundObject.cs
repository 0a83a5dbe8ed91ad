/*
 * Receives calls from page script, where this object is registered under
 * ChromiumWebView.JSObjectName, and forwards them to the current ChromiumJSBridge on the UI
 * thread. A call arrives either as a command with a data value or as one line of the form
 * id;name:params. Calls made while no bridge is attached are dropped.
 */
using CefSharp;
using System;
using System.Globalization;

namespace Renvaren.UI.WindowsMobile
{
    internal class CEFBoundObject
    {
        public ChromiumJSBridge JSBridge { get; set; }

        public void ProcessCommand(string commandID, string command, object data)
        {
            if (JSBridge != null)
            {
                string stData = null;
                if (data != null)
                {
                    var conv = data as IConvertible;
                    // IConvertible values are formatted with the invariant culture, so 1.5 becomes
                    // "1.5" under any user locale; other objects use their own ToString.
                    stData = conv != null ? conv.ToString(CultureInfo.InvariantCulture) : data.ToString();
                }
                // JSBridge is read again inside the posted action because it can be cleared before
                // the action runs.
                ChromiumWebView.InvokeOnMainThread(new Action(() => JSBridge?._ProcessCommand(commandID, command, stData)));
            }
        }
        
        public void Println(string command)
        {
            if (JSBridge != null && ParseCmd(command, out string commandID, out string cmdName, out string cmdParams))
            {
                ChromiumWebView.InvokeOnMainThread(new Action(() => JSBridge?._ProcessCommand(commandID, cmdName, cmdParams)));
            }
        }

        /// <summary>
        /// Splits the line at the first ';' and the first ':'. For example, "7;open:a:b" gives id
        /// "7", name "open" and params "a:b", and "7;close" gives params null. A missing ';', or
        /// one at position 0, returns false with every output null.
        /// </summary>
        private static bool ParseCmd(string command, out string id, out string name, out string cmdParams)
        {
            int idx;
            string _id = null, _name = null, _cmdParams = null;

            if (command != null && (idx = command.IndexOf(';')) > 0)
            {
                var colonIdx = command.IndexOf(':');
                _id = command.Substring(0, idx++);
                _name = colonIdx >= 0 ? command.Substring(idx, colonIdx - idx) : command.Substring(idx);
                _cmdParams = colonIdx >= 0 ? command.Substring(colonIdx + 1) : null;
                id = _id;
                name = _name;
                cmdParams = _cmdParams;
                return true;
            }

            id = _id;
            name = _name;
            cmdParams = _cmdParams;
            return false;
        }
    }
}
