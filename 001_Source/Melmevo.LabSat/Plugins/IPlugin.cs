namespace Melmevo.LabSat.Plugins
{
    /// <summary>
    /// A plugin part, found by MEF in the Plugins folder beside the application.
    /// </summary>
    public interface IPlugin
    {
        bool SupportsRecord { get; }

        bool SupportsReplay { get; }

        /// <summary>The plugin's settings screen; activated with the Settings screen when it is an IActivate.</summary>
        object Settings { get; }
    }
}
