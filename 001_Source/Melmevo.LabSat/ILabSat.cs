namespace Melmevo.LabSat
{
    /// <summary>
    /// A LabSat unit: replays scenarios to, or records them from, the hardware.
    /// </summary>
    public interface ILabSat
    {
        bool Powered { get; }

        bool Replay { get; }

        bool Record { get; }

        int Version { get; }

        string[] AcceptedFileExtensions { get; }

        string[] AcceptedFileTypeDescriptions { get; }

        string[] AcceptedRecordFileExtensions { get; }

        string[] AcceptedRecordFileTypeDescriptions { get; }

        string DefaultFileExtension { get; }

        float Attenuation { get; set; }

        int BufferLevel { get; }

        int PeakBufferLevel { get; }

        LabSatMode Mode { get; set; }

        IScenario GetScenario(string path);

        ILabSatAction GetReplayer(IScenario scenario);

        ILabSatAction GetRecorder(IScenario scenario);

        /// <summary>Reads the unit's power and configuration again.</summary>
        void ReInit();

        /// <summary>Hands the file's bytes to the unit as its firmware.</summary>
        void Upgrade(string fileName);
    }
}
