/*
 * Describes when buffered usage events are sent, as an immutable value holding a period, a buffer
 * size and an on-sync flag. The constructor derives a flag set of enabled dispatch modes from
 * these three inputs once. Default uses a negative period, a negative buffer size and no sync, so
 * its only mode is Manual. Equals compares the three inputs, while GetHashCode and ToString use
 * only the derived modes.
 */
using System;

using MobileCrm.Data.Logging.Usage.Impl;
using MobileCrm.Data.Logging.Usage.Impl.GA.SDK;

namespace MobileCrm.Data.Logging.Usage
{
    public struct DispatchSettings
    {
        /// <summary>
        /// A negative period makes DetermineDispatchModes add neither Immediately nor Periodic.
        /// </summary>
        private static readonly TimeSpan DefaultDispatchPeriod = TimeSpan.FromSeconds(-1);

        /// <summary>
        /// Any value of zero or below leaves Buffered out of the modes.
        /// </summary>
        private const int DefaultDispatchBufferSize = -1;
        private const bool DefaultDispatchOnSync = false;

        public static DispatchSettings Default = new DispatchSettings(DefaultDispatchPeriod, DefaultDispatchBufferSize, DefaultDispatchOnSync);

        public DispatchSettings(TimeSpan dispatchPeriod, int dispatchBufferSize, bool dispatchOnSync)
            {
            this.DispatchPeriod = dispatchPeriod;
            this.DispatchBufferSize = dispatchBufferSize;
            this.DispatchOnSync = dispatchOnSync;

            // Computed here once, so the properties never need to recompute the modes.
            this.EnabledModes = DetermineDispatchModes(dispatchPeriod, dispatchOnSync, dispatchBufferSize);
            }

        /// <summary>
        /// Manual is always set and the other modes are added on top. For example, period zero,
        /// sync true and buffer 20 give Manual|Immediately|OnSync|Buffered. Period 30 seconds, sync
        /// false and buffer -1 give Manual|Periodic.
        /// </summary>
        private static DispatchModes DetermineDispatchModes(TimeSpan dispatchPeriod, bool dispatchOnSync, int dispatchBufferSize)
            {
            DispatchModes modes = DispatchModes.Manual;
            if (dispatchPeriod == TimeSpan.Zero)
                modes |= DispatchModes.Immediately;
            else if (dispatchPeriod > TimeSpan.Zero)
                modes |= DispatchModes.Periodic;

            if (dispatchOnSync)
                modes |= DispatchModes.OnSync;

            if (dispatchBufferSize > 0)
                modes |= DispatchModes.Buffered;

            return modes;
            }

        /// <summary>
        /// zero means dispatching after each event
        /// negative number means dispatching in manually (eg. on sync finished)
        /// </summary>
        public TimeSpan DispatchPeriod { get; }

        public int DispatchBufferSize { get; }
        public bool DispatchOnSync { get; }

        public DispatchModes EnabledModes { get; }

        public override bool Equals(object obj)
            {
            if (!(obj is DispatchSettings))
                return false;

            var other = (DispatchSettings) obj;
            // Equal inputs always give equal modes, so equal settings hash alike. Unequal settings
            // may still share a hash, for instance periods of 10 and 20 seconds, which both map to
            // Periodic.
            return other.DispatchOnSync == DispatchOnSync && other.DispatchPeriod == DispatchPeriod &&
                   other.DispatchBufferSize == DispatchBufferSize;
            }

        public override int GetHashCode()
            {
            return EnabledModes.GetHashCode();
            }

        public override string ToString()
            {
            return EnabledModes.ToString();
            }
        }
}
