namespace VA
{
    /// <summary>
    /// Seek index record per frame: sequence, byte offset, size and sample count.
    /// </summary>
    public struct OVKItem {
        public uint Sequence;
        public uint Offset;
        public uint Size;
        public uint Samples;
    }
}
