/*
 * Option classes for chart kinds, each inheriting the DisableDrilldown flag, with settable
 * properties marked by Renvaren.UI.JsonProperty. Pie settings hold a label style and a donut ratio
 * limited to 1 through 99, bar and area settings hold a style choice, and gauge settings hold
 * minimum, maximum and target values that the write-only ConstantValues setter fills from one
 * semicolon-separated string.
 */
using System;
using System.Globalization;

namespace MobileCrm.UI
{
	public class ChartSettings
    {
        [Renvaren.UI.JsonProperty]
        public bool DisableDrilldown { get; set; }
    }

    public class PieSettings : ChartSettings
    {
        [Renvaren.UI.JsonProperty]
        public LabelStyle PieLabelStyle { get; set; }

        public enum LabelStyle
        {
            Inside,
            Outside,
            Disabled
        }

        /// <summary>
        /// Defaults to 50 until DonutRatio is assigned.
        /// </summary>
        int _donutRatio = 50;

        [Renvaren.UI.JsonProperty]
        public int DonutRatio
        {
            get
            {
                return _donutRatio;
            }
            set
            {
                // Values outside 1 to 99 inclusive, such as 0 or 100, throw ArgumentException and
                // leave the previous ratio in place.
                if (value < 1 || value > 99)
                    throw new ArgumentException("Must be a non-negative integer in rage <1,99>");
                _donutRatio = value;
            }
        }
    }

    public class BarSettings : ChartSettings
    {
        [Renvaren.UI.JsonProperty]
        public StyleEnum Style { get; set; }

        public enum StyleEnum
        {
            Default,
            Stacked,
            Grouped
        }
    }

    public class AreaSettings : ChartSettings
    {
        [Renvaren.UI.JsonProperty]
        public StyleEnum Style { get; set; }

        public enum StyleEnum
        {
            Default,
            Stacked,
            Expanded
        }
    }

    public class GaugeSettings : ChartSettings
    {
        [Renvaren.UI.JsonProperty]
        public double MinValue { get; set; }

        [Renvaren.UI.JsonProperty]
        public double MaxValue { get; set; }

        [Renvaren.UI.JsonProperty]
        public double TargetValue { get; set; }

        /// <summary>
        /// Write-only: resets all three values to 0, then parses the first three ';'-separated
        /// parts with the invariant culture, where "!" keeps that value at 0. Null or fewer than
        /// three parts leave all at 0, and extra parts are ignored; e.g. "0;100;!" gives min 0, max
        /// 100, target 0. A part that is not a number makes Double.Parse throw after earlier values
        /// were set.
        /// </summary>
        public string ConstantValues
        {
            set
            {
                MinValue = MaxValue = TargetValue = 0.0;
                if (value != null)
                {
                    var s = value.Split(';');
                    if (s.Length > 2)
                    {
                        if (s[0] != "!")
                            MinValue = Double.Parse(s[0], NumberFormatInfo.InvariantInfo);
                        if (s[1] != "!")
                            MaxValue = Double.Parse(s[1], NumberFormatInfo.InvariantInfo);
                        if (s[2] != "!")
                            TargetValue = Double.Parse(s[2], NumberFormatInfo.InvariantInfo);
                    }
                }
            }
        }
    }
}
