/*
 * Describes a cached entity image: its query, size, and decoded and raw data.
 */
using MobileCrm.Data;

namespace MobileCrm.UI
{
	public interface IDataImageCacheItem
	{
		DynamicEntity Entity { get; }
		string ImageQuery { get; }
		int Width { get; }
		int Height { get; }
		object ImageData { get; }
		byte[] ImageRawData { get; }
	}
}
