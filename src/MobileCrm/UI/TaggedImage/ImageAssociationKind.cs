/*
 * Ways a tagged image can be tied to a record: by a lookup, by a name plus target id, or by a
 * field.
 */
using Renvaren.UI;
using Renvaren.Data;
using MetaEntity = MobileCrm.Data.MetaEntity;
using DynamicEntity = MobileCrm.Data.DynamicEntity;
using DynamicRepository = MobileCrm.Data.DynamicRepository;
using Metadata = MobileCrm.Data.Metadata;
using Renvaren.Controls.CommonControls;
using Renvaren.Controls.OutlookControls;

namespace MobileCrm.UI.TaggedImage
{
	public enum ImageAssociationKind
	{
		ImageLookup,
		ImageNameTargetId,
		ImageField
	}
}
