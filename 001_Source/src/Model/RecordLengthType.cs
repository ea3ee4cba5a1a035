namespace Melmevo.LabSat.Model
{
    public enum RecordLengthType
    {
        Indefinitely,
        Time,
        Size
    }
}
