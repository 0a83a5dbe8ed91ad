/*
 * Writes a two-line text time axis into a StringBuilder: a row of tick marks, then a row of labels
 * beneath them. DrawTimeAxis picks a round tick spacing from a fixed list so that about eight
 * ticks cover the span. It maps each tick's milliseconds to a character column and drops labels
 * that would overlap the previous one.
 */
using System;
using System.Text;

namespace MobileCrm.Data.Synchronization;

internal static class TimeAxis
{
    /// <summary>
    /// Returns the first listed step at or above span / targetTicks; e.g. 100000 ms gives 12500, so
    /// 15000. Longer spans fall back to the largest step.
    /// </summary>
    private static int NiceTimeStep(int dtMs, int targetTicks = 8)
    {
        int[] step = {
            1000, 2000, 5000, 10000, 15000, 20000, 30000, 60000,
            120000, 300000, 600000, 900000, 1200000, 1800000,
            3600000, 7200000, 10800000, 21600000, 43200000, 86400000 };

        int raw = dtMs / targetTicks;
        foreach (int s in step)
            if (s >= raw) return s;
        return step[step.Length - 1];
    }

    private static string FormatTimeLabel(int ms, int stepMs)
    {
        if (ms == 0) return "0";
        if (stepMs < 60_000) return (ms / 1000).ToString() + 's';
        if (stepMs < 3_600_000) return (ms / 60_000).ToString() + 'm';
        return (ms / 3_600_000).ToString() + 'h';
    }

    public static void DrawTimeAxis(StringBuilder sb, int dt, int maxDots, int graph_start)
    {
        graph_start = graph_start+2;
        // At least 1, so the column division never divides by zero; e.g. dt 60000 over 120 dots
        // gives 500 ms per column.
        int msPerX = Math.Max(1, dt / maxDots);

        int stepMs = NiceTimeStep(dt);

        StringBuilder ticks = new StringBuilder().Append(' ', graph_start);
        int lastChar = 0;

        for (int ms = 0; ms <= dt; ms += stepMs)
        {
            int x = ms / msPerX;
            // lastChar is the column just past the previous mark, so this pads the gap before the
            // next one.
            ticks.Append(' ', x - lastChar).Append('|');
            lastChar = x + 1;
        }

        sb.AppendLine(ticks.ToString());

        StringBuilder labels = new StringBuilder().Append(' ', graph_start);
        lastChar = 0;

        for (int ms = 0; ms <= dt; ms += stepMs)
        {
            int x = ms / msPerX;
            // A label that would start inside the previous one is skipped.
            if (x < lastChar) continue;

            labels.Append(' ', x - lastChar);

            string lbl = FormatTimeLabel(ms, msPerX);
            labels.Append(lbl);
            lastChar = x + lbl.Length;
        }

        sb.AppendLine(labels.ToString());
    }
}
