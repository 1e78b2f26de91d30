namespace ZENLELIO.MTB.Simulation
{
    /// <summary>
    /// Data format of a descriptor entry; the value is the format byte sent on the bus, and 0
    /// stands for an entry without data.
    /// </summary>
    public enum MTBSimCan29DescriptorEntryDataFormat : byte
    {
        Nothing = 0,
        Byte = 1,
        UByte = 2,
        Short = 3,
        UShort = 4,
        Long = 5,
        ULong = 6,
        Float = 7,
        Double = 8,
        Text = 9
    }
}
