/*
 * Adapts a detail-view link item: clicks go to a callback the caller supplies, and values show as
 * localized enum names, as their text, or as a click-to-select prompt when empty.
 */
using System;
using Renvaren.UI;

namespace MobileCrm.Util
{
    public class WsSimpleLinkItemHandler : IDetailViewItemDelegate
    {
        public Action<object, bool> ClickCallback;

        public void OnClick(object value, bool textClick)
        {
            ClickCallback(value, textClick);
        }

        public string FormatValue(object value)
        {
            // An enum value becomes a key such as enum.Red, built from its name.
            if (value is Enum)
                return Localization.Get(string.Format("enum.{0}", value));
            var text = Convert.ToString(value);
            return string.IsNullOrEmpty(text) ? Localization.Get("Link.ClickToSelect") : text;
        }
    }
}
