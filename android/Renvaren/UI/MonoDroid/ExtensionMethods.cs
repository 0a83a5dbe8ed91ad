/*
 * Adds helpers to Android views and text views: detaching a view from its parent, asking whether
 * it is a scroll container, giving it a background colour that follows focus, checking whether
 * accessibility is on, and hiding a text view's cursor drawable. Two of these reach private Java
 * fields by name through JNI, and they skip the read or write when the field id comes back zero.
 */
namespace Renvaren.UI.MonoDroid
{
    using System;
    using Android.Runtime;
    using Android.OS;
    using Android.Graphics;
    using Android.Graphics.Drawables;
    using Android.Views;
    using Android.Views.Accessibility;
    using Android.Widget;

    public static class ViewExtension
    {
        private const int PFLAG_SCROLL_CONTAINER_ADDED = 0x100000;

        public static void RemoveFromParent(this View view)
        {
            // A view whose parent is not a ViewGroup, or that has no parent, is left untouched.
            var parent = view.Parent as ViewGroup;
            if (parent != null)
                parent.RemoveView(view);
        }

        public static bool IsScrollContainer(this View view)
        {
            // From API 16 the public property exists; older systems need the private flags read
            // below.
            if ((int)Build.VERSION.SdkInt >= 16)
                return view.IsScrollContainer;

            bool isScrollContainer = false;
            // The field is looked up on the Java class of the view's runtime type.
            var fieldPtr = JNIEnv.GetFieldID(JNIEnv.FindClass(view.GetType()), "mPrivateFlags", "I");
            if (fieldPtr != IntPtr.Zero)
            {
                // A zero field id keeps the default false; otherwise only the bit in
                // PFLAG_SCROLL_CONTAINER_ADDED decides.
                isScrollContainer = (JNIEnv.GetIntField(view.Handle, fieldPtr) & PFLAG_SCROLL_CONTAINER_ADDED) != 0;
            }
            return isScrollContainer;
        }

        public static void SetFocusableBackground(this View view, Color normalColor, Color focusedColor)
        {
            using (var stateList = new StateListDrawable())
            {
                using (var focused = new ColorDrawable(focusedColor))
                {
                    // State lists use the first entry that matches, so the enabled-and-focused
                    // entry must come before the empty catch-all; a focused but disabled view
                    // falls through to normalColor.
                    stateList.AddState(new int[] { global::Android.Resource.Attribute.StateEnabled, global::Android.Resource.Attribute.StateFocused }, focused);
                }
                using (var normal = new ColorDrawable(normalColor))
                {
                    stateList.AddState(new int[0], normal);
                }
                view.Background = stateList;
            }
        }

        public static bool IsAccessibilityEnabled(this View view)
        {
            var accessibilityManager = AccessibilityManager.FromContext(view.Context);
            // A missing manager counts as accessibility being off.
            return accessibilityManager != null && accessibilityManager.IsEnabled;
        }
    }

    public static class TextViewExtension
    {
        public static void RemoveCursorDrawable(this TextView textView)
        {
            try
            {
                IntPtr fieldPtr = JNIEnv.GetFieldID(JNIEnv.FindClass(typeof(TextView)), "mCursorDrawableRes", "I");
                if (fieldPtr != IntPtr.Zero)
                {
                    // Writing 0 clears the cursor resource id; any JNI failure is swallowed and
                    // leaves the cursor as it was.
                    JNIEnv.SetField(textView.Handle, fieldPtr, 0);
                }
            }
            catch
            {
            }
        }
    }
}
