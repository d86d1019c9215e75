namespace AYPlayer
{
    /// <summary>
    /// Called by the Z80 for every OUT: the high and low bytes of the port, and the value.
    /// </summary>
    public delegate void OutB(byte porth, byte portl, byte val);

    /// <summary>
    /// Called by the Z80 for every IN; returns the byte read from the port.
    /// </summary>
    public delegate byte InB(byte porth, byte portl);
}
