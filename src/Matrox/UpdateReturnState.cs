namespace Matrox
{
    /// <summary>
    /// Result of a firmware check or update
    /// </summary>
    public enum UpdateReturnState
    {
        Success,
        UpdateNotRequired,
        DeviceCannotBeUpdated,
        ErrorCommunicationFailed,
        RequiresRestartToContinue
    }
}
