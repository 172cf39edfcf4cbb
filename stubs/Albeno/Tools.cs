// Replacement for the maker's library: conversions between microseconds and TimeSpan.
using System;

namespace Albeno
{
    public static class Tools
    {
        public static TimeSpan MicrosecondsToTimeSpan(this long microseconds) => TimeSpan.FromTicks(microseconds * (TimeSpan.TicksPerMillisecond / 1000));

        public static long TimeSpanToMicroseconds(this TimeSpan timeSpan) => timeSpan.Ticks / (TimeSpan.TicksPerMillisecond / 1000);
    }
}
