/*
 * Two content modes; AllEntities is 0 and so the default.
 */
using Renvaren.Drawing;
using Renvaren.UI;
using MobileCrm.Data;

namespace MobileCrm.UI.TaggedImage
{
	internal enum TagImageContentMode
	{
		AllEntities,
		FormEntity
	}
}
