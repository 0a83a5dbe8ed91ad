/*
 * Exposes the generic note list specialised for untyped dynamic entities.
 */
using MobileCrm.Data;
using MobileCrm.UI;

namespace MobileCrm.Controllers.Common
{
	public class NoteList : NoteList<DynamicEntity>
	{
	}
}
