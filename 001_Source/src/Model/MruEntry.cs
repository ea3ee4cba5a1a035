using System;

namespace Melmevo.LabSat.Model
{
    /// <summary>
    /// A recently used scenario file and when it was last used.
    /// </summary>
    public class MruEntry
    {
        public string path;
        public DateTime lastUsed;
    }
}
