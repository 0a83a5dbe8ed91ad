/*
 * Builds a snapshot of the device when constructed: an OS description, a model string from the
 * build properties, and the Bluetooth adapter name used as the device name. Only BuildInfo can be
 * changed after construction.
 */
using Android.Bluetooth;
using Android.Content;
using Android.OS;
using System;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;

namespace Renvaren.UI.MonoDroid
{
	public class DeviceInfo : IDeviceInfo
	{
		public DeviceInfo ()
		{
			int ver = (int) Android.OS.Build.VERSION.SdkInt;
		    // The SDK level indexes versionNames only when it falls inside the array, so level 28
		    // gives the Release string followed by " (28 Pie)", while level 29 or higher drops the
		    // bracketed part. The last part is the pointer size in bits, 32 or 64, for the running
		    // process.
		    OSVersion = "Android " + Android.OS.Build.VERSION.Release +
		                (ver >= 0 && ver < versionNames.Length ? " (" + ver + " " + versionNames[ver] + ")" : string.Empty) +
		                " " + Android.OS.Build.CpuAbi +
		                string.Format(" {0}bit", Marshal.SizeOf(typeof(IntPtr)) * 8);

			Model = Android.OS.Build.Manufacturer + " " + Android.OS.Build.Model + " (" + Android.OS.Build.Brand + " " + Android.OS.Build.Device + ")";
			// A missing adapter, or any exception while reading it, is swallowed and leaves Name
			// null.
			try 
			{
				using (BluetoothAdapter adapter = BluetoothAdapter.DefaultAdapter)
                {
                    if (adapter != null)
                    
				        Name = adapter.Name;
				}
            }
			catch
            {}
		}

        // https://source.android.com/source/build-numbers.html
        private static string[] versionNames = new []
        {
            "Unknown",
            "Base",
            "Base 1.1",
            "Cupcake",
            "Donut",
            "Eclair",
            "Eclair 0.1",
            "Eclair MR1",
            "Froyo",
            "Gingerbread",
            "Gingerbread MR1",
            "Honeycomb",
            "Honeycomb MR1",
            "Honeycomb MR2",
            "Ice Cream Sandwich",
            "Ice Cream Sandwich MR1",
            "Jelly Bean",
            "Jelly Bean MR1",
            "Jelly Bean MR2",
            "KitKat",
            "KitKat Wear",
            "Lollipop",
            "Lollipop MR1",
            "Marshmallow",
            "Nougat",
            "Nougat MR1",
            "Oreo",
            "Oreo MR1",
            "Pie"
        };

        public string Name { get; private set; }
		public string OSVersion { get; private set; }
		public string Model { get; private set; }
		/// <summary>
		/// Nothing here sets it, so it stays null until something outside assigns it.
		/// </summary>
		public string BuildInfo { get; set; }
	}

  
}
