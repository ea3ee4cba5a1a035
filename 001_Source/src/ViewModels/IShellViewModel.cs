namespace Melmevo.LabSat.ViewModels
{
    /// <summary>
    /// The contract of the shell, the root model MefBootstrapper shows at startup.
    /// </summary>
    public interface IShellViewModel
    {
    }
}
