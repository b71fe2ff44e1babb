/*
 * Holds one allele-peaks record per probe set, and decodes a packed long into up to three float
 * subvalues of 10 bits each, where a zero field means no value.
 */
using System;
using System.Collections.Generic;

namespace Zensaro.CytoIVD.ResultsFile
{
    public class AllelePeaksSet
    {
        public string ProbeSetName { get; set; }
        public byte Chromosome { get; set; }
        public UInt32 Position { get; set; }
        public UInt32 AllelePeaks0 { get; set; }
        public UInt32 AllelePeaks1 { get; set; }
        public float GraphYCoord { get; set; }
    }

    public class AllelePeaksValue
    {
        public AllelePeaksValue(long longValue)
        {
            this.longValue = longValue;
        }

        public static int getCompositeValueCount()
        {
            return SUBVALUE_COUNT_PER_VALUE;
        }

        public float getSubvalue(int index)
        {
            long unsignedValue = getSubvalue(longValue, BIT_COUNT_PER_SUBVALUE, index);
            if (unsignedValue == 0)
            {
                return float.NaN;
            }
            // A raw field of 0 means missing. Otherwise the raw range 1 to 1023 maps linearly onto
            // about -3 to 3.01; for example, raw 511 gives 510/170 - 3 = 0.
            return (float)(((unsignedValue - 1) / 170.0) - 3);
        }

        private long getSubvalue(long value, int bitsPerSubvalue, int subvalueIndex)
        {
            int shift = bitsPerSubvalue * subvalueIndex;
            // Index i shifts right by 10*i and masks with 1023, so index 2 reads bits 20 to 29.
            return (value >> shift) & ((1 << bitsPerSubvalue) - 1);
        }

        public IList<float> Format()
        {
            List<float> format = new List<float>();
            for (int i = 0; i < getCompositeValueCount(); i++)
            {
                float subvalue = getSubvalue(i);
                if (float.IsNaN(subvalue))
                {
                    // Decoding stops at the first empty field, so any later nonzero fields are
                    // dropped and the list holds 0 to 3 values.
                    break;
                }
                format.Add(subvalue);
            }
            return format;
        }

        public static int BIT_COUNT_PER_SUBVALUE = 10;
        public static int SUBVALUE_COUNT_PER_VALUE = 3;
        private long longValue;
    }
}
