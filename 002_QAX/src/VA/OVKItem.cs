namespace VA
{
    /// <summary>
    /// One record per track of the pack: sequence, byte offset, size and sample count.
    /// </summary>
    public struct OVKItem {
        public uint Sequence;
        public uint Offset;
        public uint Size;
        public uint Samples;
    }
}
