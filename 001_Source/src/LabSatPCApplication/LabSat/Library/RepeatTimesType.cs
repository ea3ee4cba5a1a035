namespace Melmevo.LabSat.Library
{
    public enum RepeatTimesType
    {
        None,
        XTimes,
        Indefinitely
    }
}
