/*
 * A fixed table of time units, each with a display name, a symbol and its length in seconds.
 * ToString returns the name.
 */
using System;

namespace Charting
{
    sealed class TimeUnit
    {
        public String Name;
        public String Symbol;
        public Double Seconds;

        public override String ToString()
        {
            return Name;
        }

        /// <summary>
        /// Month and year use average lengths: 365.25 days per year, and a twelfth of that, 30.4375
        /// days, per month.
        /// </summary>
        public static readonly TimeUnit[] All = new TimeUnit[]
        {
            new TimeUnit { Name = "Second", Symbol = "s", Seconds = 1 },
            new TimeUnit { Name = "Minute", Symbol = "min", Seconds = 60 },
            new TimeUnit { Name = "Hour", Symbol = "h", Seconds = 3600 },
            new TimeUnit { Name = "Day", Symbol = "d", Seconds = 24 * 3600 },
            new TimeUnit { Name = "Week", Symbol = "w", Seconds = 7 * 24 * 3600 },
            new TimeUnit { Name = "Month", Symbol = "mo", Seconds = 30.4375 * 24 * 3600 },
            new TimeUnit { Name = "Year", Symbol = "yr", Seconds = 365.25 * 24 * 3600 }
        };
    }
}
