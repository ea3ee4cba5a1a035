/*
 * Enumerates the LabSat units that are currently connected.
 */
using System.Collections.Generic;

namespace Melmevo.LabSat
{
    public interface ILabSatFactory
    {
        IEnumerable<ILabSat> GetConnectedLabSats();
    }
}
