/*
 * Pairs a whole-number amount with a TimeUnit so it can be turned into seconds or a TimeSpan, and
 * written as text such as '2 hours'.
 */
using GdSystemMonitor.Service.Settings;

namespace GdSystemMonitor.Service.Utilities
{
    public class TimeInterval
    {
        public int Value { get; }
        public TimeUnit Unit { get; }

        public TimeInterval(int value, TimeUnit unit)
        {
            Value = value;
            Unit = unit;
        }

        /// <summary>
        /// For example, 3 Hours gives 3 × 3600 = 10800 seconds; an enum value not listed here
        /// throws.
        /// </summary>
        public double TotalSeconds =>
            Unit switch
            {
                TimeUnit.Seconds => Value,
                TimeUnit.Minutes => Value * 60,
                TimeUnit.Hours => Value * 3600,
                TimeUnit.Days => Value * 86400,
                _ => throw new ArgumentOutOfRangeException(nameof(Unit), Unit, "Invalid TimeUnit value.")
            };

        public TimeSpan TimeSpan => TimeSpan.FromSeconds(TotalSeconds);

        public override string ToString()
        {
            // The enum names are plural; a Value of 1 drops the "s", for example "1 minute".
            var unit = Value == 1 ? Unit.ToString().ToLower().TrimEnd('s') : Unit.ToString().ToLower();
            return $"{Value} {unit}";
        }
    }
}
