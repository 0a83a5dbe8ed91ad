/*
 * Backs a "save as" item whose displayed text and icon both follow Name.
 */
using System.ComponentModel;

namespace MobileCrm.UI.FilterEditor {
    public class ViewNameItem: INotifyPropertyChanged {
        string m_name;
        public string Binding { get { return Localization.Get("AdvancedFind.SaveAs") + ": " + Name; } }
        /// <summary>
        /// Setting Name raises change events for Binding and Icon, the two properties a view
        /// derives from it.
        /// </summary>
        public string Name { get => m_name; set { if(m_name != value) { m_name = value; OnPropertyChanged(nameof(Binding)); OnPropertyChanged(nameof(Icon)); } } }
        /// <summary>
        /// There is no icon until a name is entered.
        /// </summary>
        public string Icon { get => string.IsNullOrEmpty(Name) ? null : "Cmd.Save.png"; }

        void OnPropertyChanged(string propertyName) {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        public event PropertyChangedEventHandler PropertyChanged;
    }

}
