/*
 * Singleton factory that wraps every plugged USB unit in a new LabSat2 and builds the list at
 * once. A unit that fails ReInit during construction throws HardwareException out of the whole
 * call.
 */
using System.Collections.Generic;
using System.Linq;
using LabSat2Usb;
using Melmevo.LabSat.Implementation;

namespace Melmevo.LabSat
{
    /// <summary>
    /// Finds the LabSat units connected on USB.
    /// </summary>
    public class LabSatFactory : ILabSatFactory
    {
        static readonly LabSatFactory instance = new LabSatFactory();

        public static LabSatFactory Instance
        {
            get { return instance; }
        }

        public IEnumerable<ILabSat> GetConnectedLabSats()
        {
            return Usb.Units.Where(unit => unit.Plugged).Select(unit => (ILabSat)new LabSat2(unit)).ToList();
        }
    }
}
