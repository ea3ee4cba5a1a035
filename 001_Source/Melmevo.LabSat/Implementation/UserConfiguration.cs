/*
 * Wraps the eight-byte LabSat 2 configuration block, giving typed access to its first four bytes
 * and keeping the last four as their CRC-32. When built from a unit, it remembers that unit so
 * Save writes back there. When built from bytes or empty, Save only refreshes the checksum.
 */
using System;
using LabSat2Usb;

namespace Melmevo.LabSat.Implementation
{
    /// <summary>
    /// The LabSat 2 user configuration memory: [0] channel mode, [1] reference clock output,
    /// [2] channel A band, [3] channel B band, then a CRC-32 of those four bytes.
    /// </summary>
    public class UserConfiguration
    {
        const int ConfigurationLength = 4;
        readonly Unit unit;

        /// <summary>
        /// Eight zero bytes: four settings plus a CRC field that stays zero until UpdateCrc runs.
        /// </summary>
        public UserConfiguration()
            : this(new byte[ConfigurationLength + 4])
        {
        }

        public UserConfiguration(byte[] memory)
        {
            // The array is held, not copied, so holders of the same array see each other's edits;
            // LabSat2Scenario clones before passing one in.
            Memory = memory;
        }

        internal UserConfiguration(Unit unit)
            : this(unit.ReadConfiguration())
        {
            this.unit = unit;
        }

        public byte[] Memory { get; private set; }

        public ChannelMode ChannelMode
        {
            get { return (ChannelMode)Memory[0]; }
            set { Memory[0] = (byte)value; }
        }

        public ReferenceClockOutput ReferenceClockOutput
        {
            get { return (ReferenceClockOutput)Memory[1]; }
            set { Memory[1] = (byte)value; }
        }

        public ChannelBand ChannelABand
        {
            get { return (ChannelBand)Memory[2]; }
            set { Memory[2] = (byte)value; }
        }

        public ChannelBand ChannelBBand
        {
            get { return (ChannelBand)Memory[3]; }
            set { Memory[3] = (byte)value; }
        }

        public void UpdateCrc()
        {
            // Reflected CRC-32 with polynomial 0xEDB88320 and all-ones initial and final values.
            // BitConverter stores the result in the machine's byte order.
            uint crc = 0xFFFFFFFF;
            for (int i = 0; i < ConfigurationLength; i++)
            {
                crc ^= Memory[i];
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
                }
            }

            Array.Copy(BitConverter.GetBytes(~crc), 0, Memory, ConfigurationLength, 4);
        }

        /// <summary>
        /// Writes the configuration back to the unit it was read from.
        /// </summary>
        public void Save()
        {
            UpdateCrc();
            if (unit != null)
            {
                unit.WriteConfiguration(Memory);
            }
        }
    }
}
