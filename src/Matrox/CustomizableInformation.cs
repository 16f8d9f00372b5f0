/*
 * Plain container for the branding strings that a package or its OEM overlay can set; every value
 * is a string, flags included, and only ModelList gets a value at construction.
 */
using System.Collections.Generic;

namespace Matrox
{
    /// <summary>
    /// Product branding that an update package or its OEM file can set
    /// </summary>
    public class CustomizableInformation
    {
        public CustomizableInformation()
        {
            // Starts empty rather than null, so callers can Add models straight away.
            ModelList = new List<string>();
        }

        public string UpnpIdentifier { get; set; }
        public string Manufacturer { get; set; }
        public string ManufacturerUrl { get; set; }
        /// <summary>
        /// Entries may carry a prefix ending in "::" before the model name, as the info-file tests
        /// show.
        /// </summary>
        public List<string> ModelList { get; set; }
        public string ModelUrl { get; set; }
        public string EthernetPortPriority { get; set; }
        public string RecordingSupported { get; set; }
        public string TelnetSupported { get; set; }
        public string DefaultIPv { get; set; }
        public string ControlSystem1 { get; set; }
        public string ControlSystem2 { get; set; }
        public string OSDForegroundColor { get; set; }
        public string OSDBackgroundColor { get; set; }
        public string FtpSupported { get; set; }
        public string NtpServer { get; set; }
        public string TransmitterName { get; set; }
        public string ReceiverName { get; set; }
        public string ConfigureUI { get; set; }
        public string ModelNumber { get; set; }
    }
}
