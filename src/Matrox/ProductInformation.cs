namespace Matrox
{
    /// <summary>
    /// Identity of the device being updated and the branding that applies to it
    /// </summary>
    public class ProductInformation
    {
        public ProductInformation()
        {
            OriginalProductInformation = new CustomizableInformation();
            OemProductInformation = new CustomizableInformation();
        }

        public int HardwareRevision { get; set; }
        public string SerialNumber { get; set; }
        public string PcbNumber { get; set; }
        public string SubsysID { get; set; }
        public string ProductIdentifier { get; set; }
        public string SKU { get; set; }
        public CustomizableInformation OriginalProductInformation { get; set; }
        public CustomizableInformation OemProductInformation { get; set; }
    }
}
