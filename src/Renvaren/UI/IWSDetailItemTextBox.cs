/*
 * Extends IDetailItemTextBox with a bool callback and a button image name, both carrying
 * JsonProperty attributes.
 */
using System;

namespace Renvaren.UI
{
    public interface IWSDetailItemTextBox : IDetailItemTextBox
    {
        [JsonProperty]
        Action<bool> Callback { get; set; }
        [JsonProperty]
        string ButtonImageName { get; set; }
    }
}
