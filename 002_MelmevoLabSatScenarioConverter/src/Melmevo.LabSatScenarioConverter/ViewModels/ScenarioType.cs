/*
 * Three scenario types, LabSat1 to LabSat3, with the values 0, 1 and 2.
 */
namespace Melmevo.LabSatScenarioConverter.ViewModels
{
    public enum ScenarioType
    {
        LabSat1,
        LabSat2,
        LabSat3
    }
}
