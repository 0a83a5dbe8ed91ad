/*
 * Event arguments carrying a string-to-string style dictionary to handlers.
 */
using System;
using Android.Content;
using Android.Views;
using Android.Graphics;
using Android.Speech;
using Android.Widget;
using Android.Text;
using Renvaren.Controls.OutlookControls;
using Android.Util;
using Android.Runtime;
using Android.OS;
using System.Collections.Generic;

namespace Renvaren.UI.MonoDroid
{
    public class StyleEventArgs : EventArgs
    {
        /// <summary>
        /// Null until assigned; it is a shared reference, so edits one handler makes are seen by
        /// every other holder.
        /// </summary>
        public Dictionary<string, string> Styles { get; set; }
    }
}
