namespace Installer.Enums
{
    /// <summary>
    /// The registry hives that RegistryHelper opens.
    /// </summary>
    public enum RegistryRootEnum
    {
        HKCR,
        HKCU,
        HKLM,
        HKU,
        HKCC
    }
}
