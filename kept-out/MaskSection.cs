/*
 * Holds an offset and a length that together describe one span.
 */
using System;

namespace IBM.CTG
{
    struct MaskSection
    {
        public Int32 Offset;
        public Int32 Length;
        public MaskSection(Int32 offset, Int32 length)
        {
            Offset = offset;
            Length = length;
        }
    }
}
