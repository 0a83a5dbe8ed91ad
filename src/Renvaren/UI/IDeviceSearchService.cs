/*
 * Adds search items, or removes them by id or all at once.
 */
namespace Renvaren.UI
{
    public interface IDeviceSearchService
    {
        void Add(DeviceSearchItem[] items);
        void RemoveAll();
        void Remove(string[] ids);
    }
}
