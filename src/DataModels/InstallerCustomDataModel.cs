using System.Collections.Generic;

namespace Installer.DataModels
{
    /// <summary>
    /// What the installer knows of the application before it reads the registry.
    /// </summary>
    public class InstallerCustomDataModel
    {
        public string ManufacturerName { get; set; }
        public string ApplicationName { get; set; }
        public string LegacyCustomApplicationName { get; set; }
        public List<CustomFileAssotiationDataModel> CustomFileAssotiations { get; set; } = new List<CustomFileAssotiationDataModel>();
    }
}
