/*
 * One header section: its id, its declared payload length and its payload bytes.
 */
namespace Melmevo.LabSat.Implementation
{
    public class HeaderSection
    {
        public int SectionId { get; set; }

        public int Length { get; set; }

        public byte[] Payload { get; set; }
    }
}
