namespace Ixviro.Cornerstone.Common.Mathematics
{
    public static class BitPacker
    {
        /// <summary>
        /// Takes (value, highBit, lowBit) triples and places the low bits of each value at bits lowBit..highBit.
        /// </summary>
        public static ulong SetBits(params ulong[] valueHighBitLowBit)
        {
            ulong result = 0;

            for(var i = 0; i + 2 < valueHighBitLowBit.Length; i += 3)
            {
                var bits = (int)(valueHighBitLowBit[i + 1] - valueHighBitLowBit[i + 2] + 1);
                var mask = bits >= 64 ? ulong.MaxValue : (1UL << bits) - 1;
                result |= (valueHighBitLowBit[i] & mask) << (int)valueHighBitLowBit[i + 2];
            }

            return result;
        }
    }
}
