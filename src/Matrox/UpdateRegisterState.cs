namespace Matrox
{
    /// <summary>
    /// State written to the update register; the low bits hold the percent complete (0 to 100)
    /// </summary>
    public enum UpdateRegisterState
    {
        Updating = 0x100,
        Rebooting = 0x200,
        UpdateComplete = 0x400,
        UpdateFailed = 0x800
    }
}
