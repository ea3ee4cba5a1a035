// Stand-in for the LabSat 2 hardware on USB (VID 1605, PID 800F). The real unit and its
// driver are a device and cannot be had here; this keeps each unit's state in memory and
// takes or gives sample bytes at the byte rate it is started with, as a unit would.
using System.Collections.Generic;

namespace LabSat2Usb
{
    /// <summary>
    /// The LabSat 2 units on the USB bus: by default one powered unit.
    /// </summary>
    public static class Usb
    {
        static readonly List<Unit> units = new List<Unit> { new Unit() };

        public static IList<Unit> Units
        {
            get { return units; }
        }
    }
}
