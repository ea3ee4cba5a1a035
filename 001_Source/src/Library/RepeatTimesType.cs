namespace Melmevo.LabSat.Library
{
    public enum RepeatTimesType
    {
        Indefinitely,
        XTimes,
        None
    }
}
