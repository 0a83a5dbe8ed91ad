/*
 * Shows a form item's value as a flat, borderless button and passes taps on to a delegate. The
 * constructor builds a transparent Button, hooks its Click to OnButtonClick and adds it as a child
 * view, and Dispose later unhooks and releases it. The base class's style, measure and layout
 * hooks are overridden to size the button and to choose title colors when the style leaves both
 * the editor foreground and background at -1. A tap on the button and an accessibility click both
 * run OnButtonClick. It clears form focus, then calls Handler.OnClick with ButtonId only while the
 * item and its parent are enabled.
 */
using System;
using System.Drawing;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Views.InputMethods;
using Android.Webkit;
using Android.Widget;
using Android.Text.Method;
namespace Renvaren.UI.MonoDroid.NewDetailView
{
    public class NewDetailItemButton : NewDetailItem, IDetailItemButton, IDetailItemLink
    {
        Button editor;
        public NewDetailItemButton(Context context) : base(context)
        {
            editor = new Button(context);
            // With no transformation method, the text is shown exactly as set rather than
            // transformed by the theme (for example upper-cased).
            editor.TransformationMethod = null;
            editor.SetBackgroundColor(Android.Graphics.Color.Transparent);
            editor.Click += OnButtonClick;
            AddView(editor);
        }
        protected override void Dispose(bool disposing)
        {
            // Setting editor to null makes a second Dispose do nothing, and lets
            // GetAccessibleLabel tell that the button is gone.
            if (disposing && editor != null)
            {
                editor.Click -= OnButtonClick;
                editor.Dispose();
                editor = null;
            }
            base.Dispose(disposing);
        }
        protected override void ApplyStyle()
        {
            base.ApplyStyle();
            RequestItemEnabledStateUpdate();
            // The title background is used only when the style sets both its editor foreground and
            // background colors to -1; the same test picks the title text colors in
            // UpdateTextViewStyle.
            if (ItemStyle != null && ItemStyle.EditorForegroundColor == -1 && ItemStyle.BackgroundColor == -1) SetupBackground(Design.AppColors.TitleBackground);
            UpdateTextViewStyle(editor);
        }
        protected override void UpdateTextViewStyle(TextView textView)
        {
            if (ItemStyle != null && ItemStyle.EditorForegroundColor == -1 && ItemStyle.BackgroundColor == -1)
            {
                EditorTextColor = Design.AppColors.TitleForeground;
                ItemStyle.EditorDisabledColor = (int)Design.AppColors.FormItemDisabled;
            }
            // With WrapText false the button stays on one line, and middle ellipsizing keeps the
            // start and end of long text visible.
            textView.SetSingleLine(!this.WrapText);
            textView.Ellipsize = Android.Text.TextUtils.TruncateAt.Middle;
            base.UpdateTextViewStyle(textView);
        }
        
        #region IDetailItemButton Members
        public IDetailViewItemDelegate Handler { get; set; }
        [JsonPropertyAttribute]
        public bool IsMultiline { get; set; }
        public bool WrapText { get; set; }
        protected override void UpdateEnabledState()
        {
            base.UpdateEnabledState();
            UpdateTextViewColor(editor);           
        }
        #endregion
        public string ButtonId { get; set; }
        protected override Size MeasureEditor(Size size)
        {
            // The width is forced to the given width, while the height may grow with the content
            // up to MAX_SIZE.
            int h = View.MeasureSpec.MakeMeasureSpec(MAX_SIZE, MeasureSpecMode.AtMost);
            editor.Measure(View.MeasureSpec.MakeMeasureSpec(size.Width, MeasureSpecMode.Exactly), h);
            size.Width = editor.MeasuredWidth;
            size.Height = editor.MeasuredHeight;
            return size;
        }
        protected override void LayoutEditor(ref Rectangle frame)
        {
            base.LayoutEditor(ref frame);
            // If the frame is taller than the measured button, it is measured again with that
            // exact height so it fills the row, and frame.Height takes the result.
            if (frame.Height > editor.MeasuredHeight)
            {
                int h = Android.Views.View.MeasureSpec.MakeMeasureSpec(frame.Height, MeasureSpecMode.Exactly);
                editor.Measure(Android.Views.View.MeasureSpec.MakeMeasureSpec(frame.Width, MeasureSpecMode.Exactly), h);
                frame.Height = editor.MeasuredHeight;
            }
            editor.Layout(frame.Left, frame.Top, frame.Right, frame.Bottom);
        }
        public string ClickText
        {
            get { return Value as string; }
            set
            {
                // Equal text is skipped, so an unchanged value neither raises a value change nor
                // resets the button text.
                if (Value as string != value)
                {
                    SetValue(value, SetValueSource.External);
                    editor.Text = value;
                }
            }
        }
        public string ClickCommand { get; set; }
        void OnButtonClick(object sender, EventArgs e)
        {
            var baseForm = DetailView.Form as BaseForm;
            // Focus is cleared and the keyboard hidden before the handler runs, whether or not the
            // click goes on to the handler.
            if (baseForm != null) baseForm.ClearFocusAndHideKeyboard();
            // Copying Handler into a local means the null check and the call use the same
            // delegate.
            var del = Handler;
            if (del != null && IsItemAndParentEnabled) del.OnClick(ButtonId, true);
        }
        protected override String GetAccessibleLabel(String label)
        {
            string text = base.GetAccessibleLabel(label);
            // On voice-controlled devices the label goes onto the button's ContentDescription, and
            // null is returned to the caller in every case.
            if (editor != null && AppForm.VoiceControlledDevice)
            {                
                editor.ContentDescription = text;
            }
            return null;
        }
        public override bool PerformAccessibilityAction(Android.Views.Accessibility.Action action, Bundle arguments)
        {
            // An accessibility click follows the same path as a tap, sends a ViewClicked event,
            // and reports the action as handled.
            if (action == Android.Views.Accessibility.Action.Click)
            {
                OnButtonClick(this, EventArgs.Empty);
                this.SendAccessibilityEvent(Android.Views.Accessibility.EventTypes.ViewClicked);
                return true;
            }
            return base.PerformAccessibilityAction(action, arguments);
        }
    }
}
