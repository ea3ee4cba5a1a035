namespace Melmevo.LabSat
{
    public interface IScenario
    {
        /// <summary>Length in whole seconds.</summary>
        long Length { get; }

        /// <summary>Size of the file in bytes.</summary>
        long Size { get; }

        /// <summary>Where replay or recording stands, in whole seconds.</summary>
        long CurrentSeconds { get; set; }

        /// <summary>Where replay or recording stands, in bytes of sample data.</summary>
        long CurrentBytes { get; }

        void Close();

        void Refresh();
    }
}
