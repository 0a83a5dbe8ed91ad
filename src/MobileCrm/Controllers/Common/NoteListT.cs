using MobileCrm.Data;
using MobileCrm.UI;

namespace MobileCrm.Controllers.Common
{
	/// <summary>
	/// List of notes or attachments (annotation, attachment and document records) of a record.
	/// </summary>
	public class NoteList<TEntity> : DynamicEntityList<TEntity> where TEntity : DynamicEntity
	{
	}
}
