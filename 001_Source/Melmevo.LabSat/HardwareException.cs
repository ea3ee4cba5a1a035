using System;

namespace Melmevo.LabSat
{
    /// <summary>
    /// A LabSat unit could not be reached.
    /// </summary>
    public class HardwareException : Exception
    {
        public HardwareException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
