/*
 * Chooses the battery-voltage text: a live reading when connected, else this session's last value
 * marked held, else the placeholder, which is also always shown when not connected, whatever
 * values are passed. Format uses one decimal and the invariant culture, so 12.46 shows as 12.5 V.
 */
using System.Globalization;

namespace J2534RamLogger.Avalonia.Services
{
    /// <summary>
    /// The health row's rule for battery volts, in one place: connected with a
    /// value, connected without one (the last value of this session is shown as
    /// held, if any), and not connected.
    /// </summary>
    public static class VoltageDisplay
    {
        public const string None = "-- V";
        public const string HeldSuffix = " (held)";
        public static string Format(double volts) => volts.ToString("0.0", CultureInfo.InvariantCulture) + " V";
        public static string Text(bool connected, double? reading, double? lastFromThisSession)
        {
            if (connected)
            {
                if (reading is double v) return Format(v);
                if (lastFromThisSession is double h)
                    return Format(h) + HeldSuffix;
                return None;          // no value at all yet
            }
            return None;
        }
    }
}
