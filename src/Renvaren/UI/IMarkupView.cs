/*
 * Combines four view contracts and adds saving to a string, loading from a stream, and reloading
 * the image.
 */
using System.IO;

namespace Renvaren.UI
{
    public interface IMarkupView : IDocumentView, IWebDocumentView, IView, IFilterView
    {
        string Save();

        void Load(Stream stream, string fileName = "");

        void ReloadImage();
    }
}
