using System.Collections.Generic;

namespace Installer.DataModels
{
    /// <summary>
    /// Entries of earlier installs that RegistryHelper removes: uninstall subkeys under HKLM and
    /// value names under UFH\ARP.
    /// </summary>
    public class RegistryLegacyDataModel
    {
        public List<string> UninstallSubKeyNameList { get; set; } = new List<string>();
        public List<string> UfhArpValueNameList { get; set; } = new List<string>();
    }
}
