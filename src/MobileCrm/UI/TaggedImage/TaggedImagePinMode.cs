namespace MobileCrm.UI.TaggedImage
{
	/// <summary>
	/// What the tagged image page lets the user do with pins (sent to the page as a number).
	/// </summary>
	internal enum TaggedImagePinMode
	{
		/// <summary>Pins are only shown.</summary>
		None = 0,
		/// <summary>Existing pins can be moved.</summary>
		Move = 1,
		/// <summary>New pins can be placed.</summary>
		Create = 2,
		/// <summary>Pins can be placed and moved.</summary>
		CreateAndMove = Create | Move,
	}
}
