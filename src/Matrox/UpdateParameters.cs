using System;

namespace Matrox
{
    /// <summary>
    /// Flags controlling how components are selected and updated
    /// </summary>
    [Flags]
    public enum UpdateParameters
    {
        UpdateAllSelectedComponents = 0x01,
        ForceParFileUpdate = 0x02,
        BackupDuringDetection = 0x04,
        ProductionUpdate = 0x08,
        CloudUpdate = 0x10
    }
}
