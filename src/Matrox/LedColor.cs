namespace Matrox
{
    /// <summary>
    /// Colour passed to setled.sh -c
    /// </summary>
    public enum LedColor
    {
        Off = 0
    }

    /// <summary>
    /// Blink mode passed to setled.sh -b
    /// </summary>
    public enum LedBlink
    {
        Off = 0
    }
}
