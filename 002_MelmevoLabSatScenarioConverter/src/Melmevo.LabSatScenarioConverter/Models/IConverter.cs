namespace Melmevo.LabSatScenarioConverter.Models
{
    /// <summary>
    /// Run on a background worker; an exception ends it as failed.
    /// </summary>
    public interface IConverter
    {
        /// <summary>
        /// Converts the stored source to a LabSat format
        /// </summary>
        void Convert();
    }
}
