/*
 * Event arguments that hand one Android Location to event handlers.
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
using Android.Locations;

namespace Renvaren.UI.MonoDroid
{
    public class LocationChangerArgs : EventArgs
    {
        /// <summary>
        /// Null until assigned; the public setter also lets handlers replace it.
        /// </summary>
        public Location Location { get; set; }
    }
}
