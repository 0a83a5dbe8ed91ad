/*
 * Event data carrying one command string, fixed when the object is built and exposed read-only
 * through Cmd.
 */
using System;

namespace Renvaren.UI
{
	public class CommandProcessingArgs : System.EventArgs
    {
        private string _cmd;
        public string Cmd { get { return _cmd; } }
        public CommandProcessingArgs(string cmd)
        {
            _cmd = cmd;
        }
    }
}
