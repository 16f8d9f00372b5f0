namespace Matrox
{
    /// <summary>
    /// Lock that reserves a device for one updater at a time
    /// </summary>
    public interface IDeviceLock
    {
        bool IsLocked { get; }

        string LockAddress { get; }

        bool Lock(string address, bool allowLockTakeOver = false);

        void Unlock();
    }
}
