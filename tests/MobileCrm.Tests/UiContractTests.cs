using Renvaren.UI;
using Xunit;

namespace MobileCrm.Tests
{
    public class DetailGridLengthTests
    {
        [Theory]
        [InlineData("auto", DetailGridUnitType.Auto, 0, "Auto")]
        [InlineData("*", DetailGridUnitType.Star, 1, "1*")]
        [InlineData("2*", DetailGridUnitType.Star, 2, "2*")]
        [InlineData("120", DetailGridUnitType.Pixel, 120, "120")]
        public void GridLengthsParseAndPrint(string text, DetailGridUnitType unit, int value, string printed)
        {
            var length = new DetailGridLength(text);
            Assert.Equal(unit, length.GridUnitType);
            Assert.Equal(value, length.Value);
            Assert.Equal(printed, length.ToString());
        }
    }
}
