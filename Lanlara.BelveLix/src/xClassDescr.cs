namespace Lanlara.BelveLix
{
    /// <summary>
    /// Descriptions of the value classes of the terminal's TLV parameters.
    /// </summary>
    public static class xClassDescr
    {
        /// <summary>
        /// The value type byte written after the tag counter of a parameter (BRAVADORPublisher2.AppendTag).
        /// </summary>
        public enum xHostBatch : byte
        {
            STRING,
            UINT64,
            INT16,
            UINT8,
            DOUBLE,
            BCD
        }
    }
}
