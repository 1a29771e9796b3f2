/*
 * Stores one link's validity period, type, part, time shift, raw value, sub-datapoint id and value
 * type. GetBytes packs these fields into a flat byte array, and FromBytes reads them back at fixed
 * offsets, both in the machine's byte order. The two methods must keep the same field order and
 * sizes for a round trip to work.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BelbeNo
{
    public class SytezoLink
    {
        public DateTime From { get; set; }
        public DateTime Till { get; set; }
        public UInt32 LinkType { get; set; }
        public UInt32 LinkPart { get; set; }
        public Int32 TimeShift { get; set; }
        public double RawValue { get; set; }
        public UInt32 SubDataPointId { get; set; }
        public ValueType ValueType { get; set; }

        /// <summary>
        /// Appends the fields in the order FromBytes reads them.
        /// </summary>
        public Byte[] GetBytes()
        {
            List<Byte> retVal = new List<Byte>();
            retVal.AddRange(BitConverter.GetBytes(Sytezo.DateTimeToNumber(From)));
            retVal.AddRange(BitConverter.GetBytes(Sytezo.DateTimeToNumber(Till)));
            retVal.AddRange(BitConverter.GetBytes(LinkType));
            retVal.AddRange(BitConverter.GetBytes(LinkPart));
            retVal.AddRange(BitConverter.GetBytes(TimeShift));
            retVal.AddRange(BitConverter.GetBytes(RawValue));
            retVal.AddRange(BitConverter.GetBytes(SubDataPointId));
            // Only the low byte of ValueType is kept; its defined values 0 to 8 fit.
            retVal.Add((Byte)ValueType);
            return retVal.ToArray();
        }

        /// <summary>
        /// Expects 41 bytes from offset: from at 0, till at 8, LinkType at 20, LinkPart at 20,
        /// TimeShift at 24, RawValue at 28, SubDataPointId at 36 and ValueType at 40.
        /// </summary>
        public static SytezoLink FromBytes(Byte[] bytes, int offset = 0)
        {
            var from = BitConverter.ToUInt64(bytes, 0 + offset);
            var till = BitConverter.ToUInt64(bytes, 8 + offset);

            return new SytezoLink()
            {
                From = Sytezo.NumberToDateTime(from),
                Till = Sytezo.NumberToDateTime(till, false),
                LinkType = BitConverter.ToUInt32(bytes, 16 + offset),
                LinkPart = BitConverter.ToUInt32(bytes, 20 + offset),
                TimeShift = BitConverter.ToInt32(bytes, 24 + offset),
                RawValue = BitConverter.ToDouble(bytes, 28 + offset),
                SubDataPointId = BitConverter.ToUInt32(bytes, 36 + offset),
                ValueType = (ValueType)bytes[40 + offset]
            };
        }
    }
}
