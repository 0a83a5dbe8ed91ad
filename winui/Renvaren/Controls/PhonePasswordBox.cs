/*
 * Wraps a platform PasswordBox inside a templated control and mirrors its password and appearance.
 * OnApplyTemplate takes the inner PasswordBox from the Child of the Border that is the control's
 * first visual child. It subscribes to that box's change and focus events and pushes the current
 * Password into it. Password flows both ways: writes to the Password property are copied into the
 * inner box, and edits in the inner box are copied back and re-raised through PasswordChanged.
 * Focus events and each LayoutUpdated pass call OnStateChanged, which picks brushes from the focus
 * flag and from whether a visible element named DisabledContent exists in the inner box's tree.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;
using Renvaren.UI.WindowsRT;

namespace Renvaren.Controls
{
   /// <summary>
   /// The TemplatePart attributes only describe the template; the code below does not look these
   /// names up, and instead finds the inner box by visual-tree position and the elements
   /// ActiveBorder and DisabledContent by name.
   /// </summary>
   [TemplatePart(Name = "EnabledBorder", Type = typeof(Border))]
    [TemplatePart(Name = "DisabledBorder", Type = typeof(Border))]
    [TemplatePart(Name = "ContentElement", Type = typeof(FrameworkElement))]
    public class PhonePasswordBox : Control
    {

        public PhonePasswordBox()
            : base()
        {
            // Setting DefaultStyleKey makes the framework apply the default style keyed by this
            // type, which supplies the template that OnApplyTemplate depends on.
            DefaultStyleKey = typeof(PhonePasswordBox);
        }

        public static readonly DependencyProperty CaretBrushProperty =
                DependencyProperty.Register("CaretBrush", typeof(Brush), typeof(PhonePasswordBox), null);
        public Brush CaretBrush
        {
            get { return (Brush)GetValue(CaretBrushProperty); }
            set { SetValue(CaretBrushProperty, value); }
        }

        public static readonly DependencyProperty MaxLengthProperty =
         DependencyProperty.Register("MaxLength", typeof(int), typeof(PhonePasswordBox), new PropertyMetadata(0));
        public int MaxLength
        {
            get { return (int)GetValue(MaxLengthProperty); }
            set { SetValue(MaxLengthProperty, value); }
        }

        /// <summary>
        /// Defaults to an empty string. The change callback copies each new value into the inner
        /// box, so setting Password from code or a binding updates the edit field once the template
        /// is applied.
        /// </summary>
        public static readonly DependencyProperty PasswordProperty =
           DependencyProperty.Register("Password", typeof(string), typeof(PhonePasswordBox), new PropertyMetadata(String.Empty, OnPasswordChanged));
        public string Password
        {
            get { return (string)GetValue(PasswordProperty); }
            set { SetValue(PasswordProperty, value); }
        }

        /// <summary>
        /// Before OnApplyTemplate has run, m_passwordBox is null and the value is only stored;
        /// OnApplyTemplate later copies it into the inner box.
        /// </summary>
        static void OnPasswordChanged(object sender, DependencyPropertyChangedEventArgs args)
        {
            PhonePasswordBox passwordBox = (PhonePasswordBox)sender;
            if (passwordBox.m_passwordBox != null)
            {
                passwordBox.m_passwordBox.Password = passwordBox.Password;
            }
        }

        public static readonly DependencyProperty PasswordCharProperty =
         DependencyProperty.Register("PasswordChar", typeof(string), typeof(PhonePasswordBox), new PropertyMetadata("*"));
        public string PasswordChar
        {
            get { return (string)GetValue(PasswordCharProperty); }
            set { SetValue(PasswordCharProperty, value); }
        }

       
        public static readonly DependencyProperty SelectionBackgroundProperty =
         DependencyProperty.Register("SelectionBackground", typeof(Brush), typeof(PhonePasswordBox), null);
        public Brush SelectionBackground
        {
            get { return (Brush)GetValue(SelectionBackgroundProperty); }
            set { SetValue(SelectionBackgroundProperty, value); }
        }

        public static readonly DependencyProperty SelectionForegroundProperty =
         DependencyProperty.Register("SelectionForeground", typeof(Brush), typeof(PhonePasswordBox), null);
        public Brush SelectionForeground
        {
            get { return (Brush)GetValue(SelectionForegroundProperty); }
            set { SetValue(SelectionForegroundProperty, value); }
        }

        /// <summary>
        /// Does nothing until the template has been applied, because the inner box is not known
        /// before then.
        /// </summary>
        public void SelectAll()
        {
            if (m_passwordBox != null)
            {
                m_passwordBox.SelectAll();
            }
        }

        /// <summary>
        /// Runs when the inner box's password changes. The new text is stored in Password first, so
        /// PasswordChanged handlers read the updated value. Storing it triggers OnPasswordChanged,
        /// which writes the same string back into the inner box. The inner box's event args are
        /// passed on unchanged, with this control as sender.
        /// </summary>
        private void m_passwordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            this.Password = m_passwordBox.Password;
            if (this.PasswordChanged != null)
            {
                this.PasswordChanged(this, e);
            }
        }

        public event RoutedEventHandler PasswordChanged;

        /// <summary>
        /// The templated PasswordBox, null until OnApplyTemplate. The members that can run earlier
        /// check it for null; the event handlers use it directly because they are only attached
        /// after it is set.
        /// </summary>
        PasswordBox m_passwordBox;

        // FocusedBackground Dependency Property
        public static readonly DependencyProperty FocusedBackgroundProperty =
            DependencyProperty.Register("FocusedBackground", typeof(Brush), typeof(PhonePasswordBox), null);

        public Brush FocusedBackground
        {
            get { return (Brush)GetValue(FocusedBackgroundProperty); }
            set { SetValue(FocusedBackgroundProperty, value); }
        }

        // FocusedForeground Dependency Property
        public static readonly DependencyProperty FocusedForegroundProperty =
            DependencyProperty.Register("FocusedForeground", typeof(Brush), typeof(PhonePasswordBox), null);

        public Brush FocusedForeground
        {
            get { return (Brush)GetValue(FocusedForegroundProperty); }
            set { SetValue(FocusedForegroundProperty, value); }
        }

        // FocusedBorderBrush Dependency Property
        public static readonly DependencyProperty FocusedBorderBrushProperty =
            DependencyProperty.Register("FocusedBorderBrush", typeof(Brush), typeof(PhonePasswordBox), null);

        public Brush FocusedBorderBrush
        {
            get { return (Brush)GetValue(FocusedBorderBrushProperty); }
            set { SetValue(FocusedBorderBrushProperty, value); }
        }

        // FocusedBorderThickness Dependency Property
        public static readonly DependencyProperty FocusedBorderThicknessProperty =
            DependencyProperty.Register("FocusedBorderThickness", typeof(Thickness), typeof(PhonePasswordBox), null);

        public Thickness FocusedBorderThickness
        {
            get { return (Thickness)GetValue(FocusedBorderThicknessProperty); }
            set { SetValue(FocusedBorderThicknessProperty, value); }
        }

        // DisabledBackground Dependency Property
        public static readonly DependencyProperty DisabledBackgroundProperty =
            DependencyProperty.Register("DisabledBackground", typeof(Brush), typeof(PhonePasswordBox), null);

        public Brush DisabledBackground
        {
            get { return (Brush)GetValue(DisabledBackgroundProperty); }
            set { SetValue(DisabledBackgroundProperty, value); }
        }

        // DisabledForeground Dependency Property
        public static readonly DependencyProperty DisabledForegroundProperty =
            DependencyProperty.Register("DisabledForeground", typeof(Brush), typeof(PhonePasswordBox), null);

        public Brush DisabledForeground
        {
            get { return (Brush)GetValue(DisabledForegroundProperty); }
            set { SetValue(DisabledForegroundProperty, value); }
        }

        // DisabledBorderBrush Dependency Property
        public static readonly DependencyProperty DisabledBorderBrushProperty =
            DependencyProperty.Register("DisabledBorderBrush", typeof(Brush), typeof(PhonePasswordBox), null);

        public Brush DisabledBorderBrush
        {
            get { return (Brush)GetValue(DisabledBorderBrushProperty); }
            set { SetValue(DisabledBorderBrushProperty, value); }
        }

        // BorderCornerRadius Dependency Property
        public static readonly DependencyProperty BorderCornerRadiusProperty =
            DependencyProperty.Register("BorderCornerRadius", typeof(CornerRadius), typeof(PhonePasswordBox), new PropertyMetadata(new CornerRadius()));

        public CornerRadius BorderCornerRadius
        {
            get { return (CornerRadius)GetValue(BorderCornerRadiusProperty); }
            set { SetValue(BorderCornerRadiusProperty, value); }
        }

        protected override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // The template must have a Border as the control's first visual child, and that
            // Border's Child must be a PasswordBox; if the template has a different shape, these
            // casts throw.
            Border border = (Border)Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(this, 0);

            m_passwordBox = (PasswordBox)border.Child;
            // The inner box is forced to the light theme whatever theme the app or this control
            // requests.
            m_passwordBox.RequestedTheme = ElementTheme.Light;
            m_passwordBox.PasswordChanged += new RoutedEventHandler(m_passwordBox_PasswordChanged);
            m_passwordBox.GotFocus += new RoutedEventHandler(m_passwordBox_GotFocus);
            m_passwordBox.LostFocus += new RoutedEventHandler(m_passwordBox_LostFocus);
            // Copies in any Password set before the template existed; a null Password is turned
            // into an empty string here.
            m_passwordBox.Password = Password ?? string.Empty;
            // LayoutUpdated fires after every layout pass, so OnStateChanged re-evaluates the
            // brushes repeatedly. This picks up changes that no handler here listens for, such as
            // DisabledContent becoming visible.
            this.LayoutUpdated += PhonePasswordBox_LayoutUpdated;

            // Applying the inner box's template now builds its visual tree, so GetControlBorder
            // and FindChild have children to search on the first state update.
            m_passwordBox.ApplyTemplate();
        }

        private void PhonePasswordBox_LayoutUpdated(object sender, object e)
        {
            OnStateChanged();
        }

        void m_passwordBox_LostFocus(object sender, RoutedEventArgs e)
        {
            m_isFocused = false;
            OnStateChanged();
        }

        void m_passwordBox_GotFocus(object sender, RoutedEventArgs e)
        {
            // Selecting everything on focus means that typing replaces the existing password
            // instead of appending to it.
            m_passwordBox.SelectAll();
            m_isFocused = true;
            OnStateChanged();
        }

        /// <summary>
        /// Set by the focus handlers and read by OnStateChanged, which gives the focused look
        /// priority over the disabled look.
        /// </summary>
        bool m_isFocused;

        /// <summary>
        /// Returns the first visible Border among root's visual children, searched depth-first and
        /// descending only into Panels. A visible child that is neither a Border nor a Panel is
        /// skipped along with its subtree, and null comes back when nothing matches. For example, a
        /// Grid holding a collapsed Border and then a visible Border yields the second Border.
        /// </summary>
        Border GetControlBorder(FrameworkElement root)
        {
            int childrenCount = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < childrenCount; i++)
            {
                FrameworkElement child = (FrameworkElement)VisualTreeHelper.GetChild(root, i);
                if (child.Visibility != Visibility.Visible)
                    continue;

                Border border = child as Border;
                if (border != null)
                    return border;

                if (child is Panel)
                {
                    Border childBorder = this.GetControlBorder(child);
                    if (childBorder != null)
                        return childBorder;
                }
            }

            return null;
        }

        /// <summary>
        /// Depth-first search by Name that stops at hidden elements. A non-visible element returns
        /// null before its name is compared, so DisabledContent is found only while it and all its
        /// ancestors down from parent are visible. The first match in child order wins.
        /// </summary>
        static FrameworkElement FindChild(FrameworkElement parent, String name)
        {
            if (parent.Visibility != Visibility.Visible)
                return null;

            if (parent.Name == name)
                return parent;

            FrameworkElement child = null;

            int childCnt = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < childCnt; i++)
            {
                child = FindChild((FrameworkElement)VisualTreeHelper.GetChild(parent, i), name);
                if (child != null)
                    break;
            }

            return child;
        }

        /// <summary>
        /// Starts from the control's own Foreground, Background and BorderBrush and swaps in a
        /// state-specific brush only when that brush is set. Focus wins: a focused box with
        /// FocusedForeground unset keeps Foreground even while DisabledContent is visible. The
        /// disabled brushes apply only when the box is unfocused and a visible DisabledContent
        /// PasswordBox was found.
        /// </summary>
        void OnStateChanged()
        {
            if (m_passwordBox != null)
            {
                Border border = this.GetControlBorder(m_passwordBox);
                PasswordBox disabledChild = null;

                if (border != null)
                {
                    disabledChild = FindChild(border, "DisabledContent")
                    as PasswordBox;
                }

                Brush fore = Foreground;
                Brush back = Background;
                Brush borderbrush = BorderBrush;

                if (this.m_isFocused)
                {
                    if (FocusedForeground != null)
                        fore = FocusedForeground;

                    if (FocusedBackground != null)
                        back = FocusedBackground;

                    if (FocusedBorderBrush != null)
                        borderbrush = FocusedBorderBrush;
                }
                else if (disabledChild != null)
                {
                    if (DisabledForeground != null)
                        fore = DisabledForeground;

                    if (DisabledBackground != null)
                        back = DisabledBackground;

                    if (DisabledBorderBrush != null)
                        borderbrush = DisabledBorderBrush;
                }

                // The chosen foreground goes to the DisabledContent element when one is visible,
                // and otherwise to the inner box itself.
                if (disabledChild != null)
                {
                    disabledChild.Foreground = fore;
                }
                else
                {
                    m_passwordBox.Foreground = fore;
                }


                // ActiveBorder is looked up in this control's own template, while border comes
                // from the inner box's tree. Either may be null and is then skipped; both receive
                // the same background.
                Border activeBorder = (Border)GetTemplateChild("ActiveBorder");

                Border[] arrBorder = new Border[]
                {
                    border,
                    activeBorder
                };

                foreach (var bord in arrBorder)
                {
                    if (bord != null)
                    {
                        bord.Background = back;
                    }
                }
            }
        }
    }
}
