namespace de.fenletec.fwtools
{
    public class LFSR
    {
        private uint lfsr;

        /*
         *  system_PRNG_LFSR()
         *
         *  Calculates the next LFSR value based on the current LFSR value.
         */
        private uint system_PRNG_LFSR(uint s)
        {
            // The feedback bit is the XOR of bits 31, 6, 4, 2, 1 and 0. The register shifts right
            // by one and the feedback bit enters at bit 31.
            return (((s >> 31) ^
                    (s >> 6) ^
                    (s >> 4) ^
                    (s >> 2) ^
                    (s >> 1) ^
                    s
                    ) & 1) << 31 |
                    s >> 1;
        }

        private uint system_PRNG_NextBit()
        {
            lfsr = system_PRNG_LFSR(lfsr);
            return lfsr & 0b1;    //return LFSR, ignoring upper bits
        }

        /*
         *  init_Random()
         *
         *  Set the seed number for the PRNG
         */
        public void init_Random(uint pageAddres, uint secret)
        {
            // If both arguments are equal the state is zero, and a zero state only ever yields
            // zero bits.
            lfsr = pageAddres ^ secret;
        }

        /*
         * Returns the next 32 bit random value
         */
        public uint nextRandom()
        {
            var result = 0u;
            for(var i = 0; i < 32; ++i)
            {
                result = (result | system_PRNG_NextBit()) << 1;
            }
            return result;
        }
    }
}
