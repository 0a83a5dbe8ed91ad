/*
 * Checks platform rules by reaching the WinForms platform's internal types through reflection and
 * by calling the shared style and layout types directly. It covers how list cells map a style's
 * two alignments to one drawing alignment, how plain item styles become colour-typed platform
 * styles, when an app style counts as default, and how stretched cells share extra row width. The
 * static constructor runs before any test and provides the int-to-Color converter that the
 * colour-typed styles use.
 */
using System.Drawing;
using System.Reflection;
using Renvaren.Drawing;
using Renvaren.UI;
using Xunit;
using ContentAlignment = Renvaren.UI.ContentAlignment;

namespace MobileCrm.Tests
{
    public class PlatformRulesTests
    {
        /// <summary>
        /// Internal platform types such as UILabelCell are found by name in the assembly that holds
        /// FormFactory.
        /// </summary>
        static readonly Assembly Platform = typeof(Renvaren.UI.WindowsMobile.FormFactory).Assembly;

        static PlatformRulesTests()
        {
            // Installs a converter only when none is set, so a converter already installed
            // elsewhere is kept.
            if (AppColor<Color>.GetColor == null)
                AppColor<Color>.GetColor = v => Color.FromArgb((int)v);
        }

        // List cells pick their text alignment from UILabelCell.AMap[vertical * 3 + horizontal].
        [Theory]
        [InlineData(ContentAlignment.Near, ContentAlignment.Near, Alignment.TopLeft)]
        [InlineData(ContentAlignment.Near, ContentAlignment.Far, Alignment.TopRight)]
        [InlineData(ContentAlignment.Center, ContentAlignment.Near, Alignment.CenterLeft)]
        [InlineData(ContentAlignment.Center, ContentAlignment.Center, Alignment.Center)]
        [InlineData(ContentAlignment.Far, ContentAlignment.Far, Alignment.BottomRight)]
        public void ListCellAlignmentFollowsTheStyle(ContentAlignment vertical, ContentAlignment horizontal, Alignment expected)
        {
            var map = (Alignment[])Platform.GetType("Renvaren.UI.WindowsMobile.UIElements.UILabelCell")
                .GetField("AMap", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            // The map is a flat table of three columns per row: the vertical alignment picks the
            // row and the horizontal alignment picks the column.
            Assert.Equal(expected, map[(int)vertical * 3 + (int)horizontal]);
        }

        // The program builds plain DetailViewItemStyle objects; the platform's items draw with DetailViewItemStyle<Color>.
        [Fact]
        public void PlainItemStylesBecomePlatformStylesWithTheSameValues()
        {
            var toPlatform = Platform.GetType("Renvaren.UI.WindowsMobile.DetailViewItemStyleExtensions").GetMethod("ToPlatformStyle");
            // The colour is stored as a signed int through an unchecked cast, and the converted
            // style must report the same bits back as the unsigned 0xFF112233.
            var plain = new DetailViewItemStyle { Name = "Normal", LabelHorizontalAlignment = ContentAlignment.Right, LabelForegroundColor = unchecked((int)0xFF112233), MinuteIncrement = 15, IsMultiLine = true };

            var converted = toPlatform.Invoke(null, new object[] { plain });

            var style = Assert.IsType<DetailViewItemStyle<Color>>(converted);
            Assert.Equal("Normal", style.Name);
            Assert.Equal(ContentAlignment.Right, style.LabelHorizontalAlignment);
            Assert.Equal(0xFF112233u, ((IDetailViewItemStyle)style).LabelForegroundColor);
            Assert.Equal(15, style.MinuteIncrement);
            Assert.True(style.IsMultiLine);
            // A style that is already a platform style is returned as the same instance, not
            // converted again.
            Assert.Same(style, toPlatform.Invoke(null, new object[] { style }));
        }

        [Fact]
        public void OnlyALoadedAppStyleOverridesTheListColours()
        {
            IAppStyle style = new AppStyle<Color>();
            style.SetDefault(true);
            Assert.True(style.UseDefaults());
            // Copying one of the style's own colours into AppColorStart is still a change, and it
            // turns UseDefaults off.
            style.AppColorStart = style.TitleBackground;
            Assert.False(style.UseDefaults());
        }

        // A row's stretched cell that gives way to a stretched neighbour keeps its stretched child inside it.
        [Fact]
        public void AChildCellStaysInsideItsNarrowedParent()
        {
            var stretch = ListCellAnchor.Left | ListCellAnchor.Right;
            var layout = new ListCellLayout(300, 40);
            layout.AddCell("parent", 0, 0, 200, 40, stretch);
            layout.AddCell("neighbour", 150, 0, 150, 20, stretch);
            layout.AddCell("child", 10, 20, 130, 20, stretch);

            // Laid out at 400 instead of the designed 300, the row has 100 extra. The parent (200
            // wide) overlaps the stretched neighbour, so it widens by only 50 to end at 250. Its
            // child's right edge moves by the same 50, from 140 to 190, and stays inside the
            // parent.
            var frames = layout.Layout(400, 40);

            Assert.Equal(250, frames["parent"].Right);
            Assert.Equal(190, frames["child"].Right);
        }
    }
}
