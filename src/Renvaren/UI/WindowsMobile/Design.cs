/*
 * A shared set of UI colors kept in public static fields, all filled in by SetupDefaults. The
 * static constructor calls it once before the fields are first used, and later calls re-theme the
 * whole set from two title colors. Some colors are copied from fields set earlier in the same
 * call, so the order of assignments matters.
 */
using System.Drawing;

namespace Renvaren.UI.WindowsMobile
{
    static class Design
    {
        public static class AppColors
        {
            public static Color TitleBackground;
            public static Color TitleForeground;
            public static Color ListBackground;
            public static Color ListForeground;
            public static Color ListSelBackground;
            public static Color ListSelForeground;
            public static Color ListSeparator;
            public static Color SearchBackground;
            public static Color SearchForeground;
            public static Color SearchSelForeground;
            public static Color FormBackground;
            public static Color FormItemBackground;
            public static Color FormItemForeground;
            public static Color FormItemLabelForeground;
            public static Color FormItemDisabled;
            public static Color FormItemLink;
            public static Color FormItemSeparator;
            public static Color TabBackground;
            public static Color TabForeground;
            public static Color TabSelForeground;
            public static Color GridBackground;
            public static Color GridBorder;

            static AppColors()
            {
                SetupDefaults(0xff0066cc, 0xffffffff);
            }
            /// <summary>
            /// Reassigns every field, so any color a caller changed by hand is overwritten.
            /// </summary>
            public static void SetupDefaults(uint titleBackground, uint titleForeground)
            {
                // Each value is read as 0xAARRGGBB, and the cast keeps the bits unchanged in the
                // default unchecked context. For example, 0xffffffff becomes -1 and gives opaque
                // white. The top byte is alpha, so 0x0066cc would come out fully transparent.
                AppColors.TitleBackground = Color.FromArgb((int)titleBackground);
                AppColors.TitleForeground = Color.FromArgb((int)titleForeground);
                AppColors.ListBackground = Color.White;
                AppColors.ListForeground = Color.Black;
                // Copies the title color set just above. Moving this line before that assignment
                // would pick up the previous title color instead.
                AppColors.ListSelBackground = TitleBackground;
                AppColors.ListSelForeground = Color.White;
                AppColors.ListSeparator = Color.FromArgb(200, 200, 200);
                AppColors.FormBackground = Color.FromArgb(239, 239, 244);
                AppColors.FormItemLabelForeground = Color.FromArgb(101, 149, 195);
                AppColors.FormItemBackground = Color.White;
                AppColors.FormItemForeground = Color.Black;
                AppColors.FormItemDisabled = Color.Gray;
                AppColors.FormItemLink = Color.Navy;
                AppColors.FormItemSeparator = Color.Transparent;
                AppColors.TabBackground = Color.FromArgb(243, 243, 243);
                AppColors.TabForeground = Color.FromArgb(146, 146, 146);
                // Copies ListSelBackground, which already holds the title background, so the
                // selected tab text matches the title bar.
                AppColors.TabSelForeground = ListSelBackground;
                AppColors.SearchBackground = Color.FromArgb(230, 230, 230);
                AppColors.SearchForeground = Color.FromArgb(180, 180, 180);
                AppColors.SearchSelForeground = Color.Black;
                AppColors.GridBackground = Color.White;
                AppColors.GridBorder = Color.FromArgb(221, 221, 221);
            }
        }
    }
}
