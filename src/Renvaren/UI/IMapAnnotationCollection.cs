/*
 * Collection contract for map annotations that adds a way to add many items at once.
 */
using System.Collections.Generic;

namespace Renvaren.UI
{
	public interface IMapAnnotationCollection : ICollection<MapAnnotation>, IEnumerable<MapAnnotation>
	{
		void AddRange(IEnumerable<MapAnnotation> items);
	}
}
