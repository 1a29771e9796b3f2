/*
 * Holds one journal record, a datapoint id and three timestamps, rebuilt from a fixed binary
 * layout through the Sytezo number-to-DateTime conversion.
 */
using System;

namespace BelbeNo
{
    public class SytezoJournalLine
    {
        public uint DataPointId { get; set; }
        public DateTime From { get; set; }
        public DateTime Till { get; set; }
        public DateTime LastChanged { get; set; }

        public byte[] GetBytes()
        {
            return new byte[0];
        }

        public static SytezoJournalLine FromBytes(Byte[] bytes, int offset = 0)
        {
            // Reads 32 bytes from offset: the id in bytes 0 to 3, bytes 4 to 7 skipped, then from,
            // till and lastChanged as 8-byte numbers at 8, 16 and 24.
            var from = BitConverter.ToUInt64(bytes, 8 + offset);
            var till = BitConverter.ToUInt64(bytes, 16 + offset);
            var lastChanged = BitConverter.ToUInt64(bytes, 24 + offset);

            return new SytezoJournalLine()
            {
                DataPointId = BitConverter.ToUInt32(bytes, 0 + offset),
                From = Sytezo.NumberToDateTime(from),
                Till = Sytezo.NumberToDateTime(till, false),
                LastChanged = Sytezo.NumberToDateTime(lastChanged)
            };
        }
    }
}
