namespace Matrox
{
    /// <summary>
    /// An SV2 unit that the firmware updater talks to; its commands go through RunCommands
    /// </summary>
    public abstract class MatroxSv2Device : CommandDelegate
    {
        /// <summary>
        /// Raised with the progress of the firmware operations
        /// </summary>
        public event UpdateDelegate UpdateHandler;

        /// <summary>
        /// Folder holding the update package, ending with a path separator
        /// </summary>
        public string SourceFolder { get; set; }

        public string Identifier { get; set; }

        public string UniqueIdentifier { get; set; }

        public MatroxSv2Firmware Firmware { get; set; }

        public abstract bool Lock();

        public abstract void Unlock();

        /// <summary>
        /// Passes progress to the UpdateHandler subscribers
        /// </summary>
        public void ReportUpdate(int percent, string message)
        {
            UpdateHandler?.Invoke(percent, message);
        }
    }
}
