namespace GalroRa.Modbus
{
    /// <summary>
    /// How an RTU request is put on the line: in one write, or byte by byte (with or without
    /// InterCharacterDelay ms between bytes) for devices that lose bytes of a burst.
    /// </summary>
    public enum BytesWriteMode
    {
        AllAtOnce,
        OneByOne_NoPause,
        OneByOne_InterCharacterDelay
    }
}
