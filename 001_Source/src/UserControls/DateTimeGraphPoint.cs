using System;

namespace Melmevo.LabSat.UserControls
{
    /// <summary>
    /// A point of a history chart: when, and the value then.
    /// </summary>
    public class DateTimeGraphPoint
    {
        public DateTime X { get; set; }

        public double Y { get; set; }
    }
}
