/*
 * Holds one timestamped value and packs it into 16 bytes: the raw moment number in bytes 0 to 7
 * and the double value in bytes 8 to 15, in the machine's byte order.
 */
using System;

namespace BelbeNo
{
    public struct SytezoDataValue
    {
        /// <summary>
        /// Reserved marker values stored in Value; ApplyValidation uses MISSING_VALUE when no stuck
        /// value is given.
        /// </summary>
        public const double COUNTER_RESET_VALUE = -9999999.1337001;
        public const double DELETED_VALUE = -9999999.1337002;
        public const double MISSING_VALUE = -9999999.1337003;
        public const double END_OF_PERIOD_VALUE = -9999999.1337004;
        public UInt64 MomentRaw { get; set; }
        /// <summary>
        /// Moment is not stored itself; it converts MomentRaw through Sytezo's helpers on every get
        /// and set.
        /// </summary>
        public DateTime Moment
        {
            get
            {
                return Sytezo.NumberToDateTime(MomentRaw);
            }
            set
            {
                MomentRaw = Sytezo.DateTimeToNumber(value);
            }
        }
        public double Value { get; set; }

        public Byte[] GetBytes()
        {
            Byte[] retVal = new Byte[16];
            Buffer.BlockCopy(BitConverter.GetBytes(MomentRaw), 0, retVal, 0, 8);
            Buffer.BlockCopy(BitConverter.GetBytes(Value), 0, retVal, 8, 8);
            return retVal;
        }

        public static SytezoDataValue FromBytes(Byte[] bytes, int offset = 0)
        {
            return new SytezoDataValue()
            {
                MomentRaw = BitConverter.ToUInt64(bytes, offset),
                Value = BitConverter.ToDouble(bytes, offset + 8)
            };
        }
    }
}
