using System;

namespace Renvaren.UI.WindowsRT
{
	/// <summary>
	/// The shared form settings of Renvaren.UI.FormFactory, reachable under this platform's
	/// FormFactory, which the code of this namespace names first.
	/// </summary>
	public static partial class FormFactory
	{
		public static Func<string, string, bool> ShowToastInfo => Renvaren.UI.FormFactory.ShowToastInfo;

		public static bool ThinHomeForm
		{
			get { return Renvaren.UI.FormFactory.ThinHomeForm; }
			set { Renvaren.UI.FormFactory.ThinHomeForm = value; }
		}
	}
}
