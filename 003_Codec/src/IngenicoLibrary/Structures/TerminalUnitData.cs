/*
 * Plain holder for a terminal's identity: manufacturer, device name, application version, serial
 * number and two kernel type strings. It does no parsing or checks and stores each value as given.
 */
namespace IngenicoLibrary.Structures
{
    public class TerminalUnitData
    {
        /// <summary>
        /// With no constructor, every field is null until set, so callers must allow for null when
        /// a value was never filled in.
        /// </summary>
        private string manufacturer;
        private string deviceName;
        private string versionApplication;
        private string serialNumber;
        private string emvDcKernelType;
        private string clessVisaPaywaveKernelType;

        public string Manufacturer
        {
            get { return manufacturer; }
            set { manufacturer = value; }
        }

        public string DeviceName
        {
            get { return deviceName; }
            set { deviceName = value; }
        }

        public string VersionApplication
        {
            get { return versionApplication; }
            set { versionApplication = value; }
        }

        public string SerialNumber
        {
            get { return serialNumber; }
            set { serialNumber = value; }
        }

        public string EmvDcKernelType
        {
            get { return emvDcKernelType; }
            set { emvDcKernelType = value; }
        }

        public string ClessVisaPaywaveKernelType
        {
            get { return clessVisaPaywaveKernelType; }
            set { clessVisaPaywaveKernelType = value; }
        }
    }
}
