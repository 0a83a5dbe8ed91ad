/*
 * Holds a combo box entry's label and value, set once in the constructor, plus a command flag.
 */
namespace Renvaren.UI
{
    public class ComboBoxOption
    {
        public ComboBoxOption(string label, object value, bool isCommand = false)
        {
            // The label is exposed as Key.
            Key = label;
            Value = value;
            IsCommand = isCommand;
        }

        public string Key { get; private set; }
        public object Value { get; private set; }
        public bool IsCommand { get; private set; }
    }

}
