using System;

namespace Valdano.Utility.Helpers
{
    /// <summary>
    /// Set, clear and test operations on the flags of a [Flags] enum type T.
    /// </summary>
    public static class FlagsEnumHelper<T> where T : struct, IConvertible
    {
        public static bool IsSet(T value, T flag)
        {
            ulong bits = ToBits(flag);
            return (ToBits(value) & bits) == bits;
        }

        public static T SetValue(T value, T flag)
        {
            return FromBits(ToBits(value) | ToBits(flag));
        }

        public static T RemoveValue(T value, T flag)
        {
            return FromBits(ToBits(value) & ~ToBits(flag));
        }

        /// <summary>
        /// The highest single flag set in value; zero when none is.
        /// </summary>
        public static T MaxFlagValue(T value)
        {
            ulong bits = ToBits(value);
            ulong highest = 0;
            for (ulong bit = 1; bit != 0 && bit <= bits; bit <<= 1)
            {
                if ((bits & bit) != 0)
                    highest = bit;
            }
            return FromBits(highest);
        }

        private static ulong ToBits(T value)
        {
            return value.GetTypeCode() == TypeCode.UInt64 ? value.ToUInt64(null) : unchecked((ulong)value.ToInt64(null));
        }

        private static T FromBits(ulong bits)
        {
            return (T)Enum.ToObject(typeof(T), bits);
        }
    }
}
