/*
 * Reads and writes the Windows registry entries that an installer keeps for one application: its
 * uninstall entry, file-type and URL-protocol associations, a stored executable path and named
 * plugin paths. GetRegistryDataModel scans the uninstall keys to build a RegistryDataModel
 * describing the current install and any leftover entries, and Write and Remove later act on that
 * model. Nearly all access goes through GetRegKey, which opens each hive root in the 64-bit view,
 * so callers pass only a root enum value and a subkey path. Write deletes leftover entries only
 * after the new entries and associations are in place.
 */
using Installer.DataModels;
using Installer.Enums;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;

namespace Installer.Helpers
{
    public static class RegistryHelper
    {
        /// <summary>
        /// The 32-bit uninstall location is named explicitly under WOW6432Node because GetRegKey
        /// always opens HKLM in the 64-bit view, where no automatic redirection applies.
        /// </summary>
        const string Uninstall32KeyName = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall";
        const string Uninstall64KeyName = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        /// <summary>
        /// Each value under this key holds a string array; GetUfhArpValueName matches its entries
        /// against uninstall key names.
        /// </summary>
        const string UfhArpKeyName = @"SOFTWARE\Microsoft\Windows\CurrentVersion\UFH\ARP";
        /// <summary>
        /// Only the "Release" DWORD under this key is read, through the 32-bit view in
        /// IsNetFrameworkInstalled.
        /// </summary>
        const string Framework45PlusKeyName = @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full\";

        /// <summary>
        /// Lower bounds of the "Release" value, from newest to oldest; GetFrameworkVersion checks
        /// them in this descending order.
        /// </summary>
        const int FrameworkReleaseKey48 = 528040;
        const int FrameworkReleaseKey472 = 461808;
        const int FrameworkReleaseKey471 = 461308;
        const int FrameworkReleaseKey47 = 460798;
        const int FrameworkReleaseKey462 = 394802;
        const int FrameworkReleaseKey461 = 394254;
        const int FrameworkReleaseKey46 = 393295;
        const int FrameworkReleaseKey452 = 379893;
        const int FrameworkReleaseKey451 = 378675;
        const int FrameworkReleaseKey45 = 378389;

        [DllImport("shell32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern void SHChangeNotify(uint wEventId, uint uFlags, IntPtr dwItem1, IntPtr dwItem2);

        /// <summary>
        /// Spaces are stripped from the joined name, so "Foo Bar" and "Baz App" give the progId
        /// "FooBar.BazApp".
        /// </summary>
        static string GetProgId(string manufacturerName, string appName) => (manufacturerName + "." + appName).Replace(" ", "");

        /// <summary>
        /// Only the base part loses its spaces; customName is appended as given, e.g.
        /// "FooBar.BazApp.Doc".
        /// </summary>
        static string GetCustomProgId(string manufacturerName, string appName, string customName) => GetProgId(manufacturerName, appName) + "." + customName;

        /// <summary>
        /// Creates the subkey if it does not exist and writes each pair as a string value; with no
        /// pairs it only ensures the key exists, which SetAssociations relies on for the bare
        /// progId key.
        /// </summary>
        static void SetValue(RegistryRootEnum root, string subKey, params KeyValuePair<string, string>[] values)
        {
            using (var registryKey = GetRegKey(root, subKey, true))
            {
                foreach (var keyValue in values)
                {
                    registryKey.SetValue(keyValue.Key, keyValue.Value);
                }
            }
        }

        /// <summary>
        /// Yields an empty string when the key or value is missing or when the stored value is not
        /// a string, such as a DWORD, so callers only need an emptiness check.
        /// </summary>
        static string GetValue(RegistryRootEnum root, string subKey, string name)
        {
            object value;
            using (var registryKey = GetRegKey(root, subKey))
            {
                value = registryKey?.GetValue(name);
            }
            return value is string ? value.ToString() : string.Empty;
        }

        /// <summary>
        /// Unlike SetValue this never creates the key; if the subkey is missing, every write is
        /// silently skipped.
        /// </summary>
        static void UpdateValue(RegistryRootEnum root, string subKey, params KeyValuePair<string, string>[] values)
        {
            using (var registryKey = GetRegKey(root, subKey))
            {
                foreach (var keyValue in values)
                {
                    registryKey?.SetValue(keyValue.Key, keyValue.Value);
                }
            }
        }

        /// <summary>
        /// Removes a key and everything below it, doing nothing if the key cannot be opened.
        /// </summary>
        static void DeleteSubkeyTree(RegistryRootEnum root, string subKey)
        {
            // The existence check comes first because RegistryKey.DeleteSubKeyTree throws when the
            // subkey is missing; the handle is closed again before deleting.
            using (var registryKey = GetRegKey(root, subKey))
            {
                if (registryKey == null)
                {
                    return;
                }
            }

            // The deletion goes through the static Registry roots rather than the 64-bit view that
            // GetRegKey used for the check.
            switch (root)
            {
                case RegistryRootEnum.HKCU:
                    Registry.CurrentUser.DeleteSubKeyTree(subKey);
                    break;
                case RegistryRootEnum.HKCC:
                    Registry.CurrentConfig.DeleteSubKeyTree(subKey);
                    break;
                case RegistryRootEnum.HKCR:
                    Registry.ClassesRoot.DeleteSubKeyTree(subKey);
                    break;
                case RegistryRootEnum.HKLM:
                    Registry.LocalMachine.DeleteSubKeyTree(subKey);
                    break;
                case RegistryRootEnum.HKU:
                    Registry.Users.DeleteSubKeyTree(subKey);
                    break;
                default:
                    break;
            }
        }

        static void RemoveValue(RegistryRootEnum root, string subKey, string value)
        {
            using (var registryKey = GetRegKey(root, subKey))
            {
                // DeleteValue without a throw flag fails on a missing name, so the value list is
                // checked first; an absent key or value leaves the registry unchanged.
                if (registryKey != null && registryKey.GetValueNames().Contains(value))
                {
                    registryKey.DeleteValue(value);
                }
            }
        }

        /// <summary>
        /// Opens a subkey below the chosen hive in the 64-bit view, always with write access; with
        /// forCreate the subkey is created if absent. An unmatched root yields null, as does a
        /// missing subkey when forCreate is false, and the caller owns and must dispose the
        /// returned key.
        /// </summary>
        static RegistryKey GetRegKey(RegistryRootEnum root, string subKey, bool forCreate = false)
        {
            RegistryKey regKey = null;

            switch (root)
            {
                case RegistryRootEnum.HKCR:
                    regKey = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, RegistryView.Registry64);
                    break;
                case RegistryRootEnum.HKCC:
                    regKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentConfig, RegistryView.Registry64);
                    break;
                case RegistryRootEnum.HKCU:
                    regKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
                    break;
                case RegistryRootEnum.HKLM:
                    regKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                    break;
                case RegistryRootEnum.HKU:
                    regKey = RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Registry64);
                    break;
            }

            return !forCreate ? regKey?.OpenSubKey(subKey, true) : regKey?.CreateSubKey(subKey, true);
        }

        /// <summary>
        /// Turns a full key name into a path relative to its hive so it can be passed back to
        /// GetRegKey or DeleteSubkeyTree later.
        /// </summary>
        static string GetSubKeyName(RegistryRootEnum root, RegistryKey registryKey)
        {
            RegistryKey registryRoot = null;

            switch (root)
            {
                case RegistryRootEnum.HKCR:
                    registryRoot = Registry.ClassesRoot;
                    break;
                case RegistryRootEnum.HKCC:
                    registryRoot = Registry.CurrentConfig;
                    break;
                case RegistryRootEnum.HKCU:
                    registryRoot = Registry.CurrentUser;
                    break;
                case RegistryRootEnum.HKLM:
                    registryRoot = Registry.LocalMachine;
                    break;
                case RegistryRootEnum.HKU:
                    registryRoot = Registry.Users;
                    break;
            }

            var rootName = registryRoot?.Name + @"\";

            // For HKLM, "HKEY_LOCAL_MACHINE\SOFTWARE\X" becomes "SOFTWARE\X"; a name that does not
            // start with the hive prefix is returned whole.
            return !registryKey.Name.StartsWith(rootName) ? registryKey.Name : registryKey.Name.Substring(rootName.Length);
        }

        /// <summary>
        /// Returns only the first key whose Publisher and DisplayName match, or null when none
        /// does.
        /// </summary>
        static RegistryKey GetUninstallKey(string uninstallKeyName, string manufacturerName, string appName, bool isWritable = false)
        {
            return GetUninstallKeyList(uninstallKeyName, manufacturerName, appName, isWritable, true).FirstOrDefault();
        }

        /// <summary>
        /// Scans every subkey of an HKLM uninstall location and returns those whose Publisher and
        /// DisplayName both equal the given names exactly, with case counted. The returned keys
        /// stay open and belong to the caller; with onlyFirst the scan stops at the first match.
        /// </summary>
        static List<RegistryKey> GetUninstallKeyList(string uninstallKeyName, string manufacturerName, string appName, bool isWritable = false, bool onlyFirst = false)
        {
            var result = new List<RegistryKey>();
            var regKey = GetRegKey(RegistryRootEnum.HKLM, uninstallKeyName);
            if (regKey == null)
            {
                return result;
            }

            var subKeyNames = regKey.GetSubKeyNames();
            foreach (var subKeyName in subKeyNames)
            {
                // Each candidate is first opened read-only just to compare its two values, then
                // closed.
                var subKey = regKey.OpenSubKey(subKeyName);
                if (subKey == null)
                {
                    continue;
                }

                var publ = subKey.GetValue("Publisher")?.ToString();
                var disp = subKey.GetValue("DisplayName")?.ToString();
                subKey.Dispose();
                // Entries lacking either value are skipped even when the wanted names are empty
                // strings.
                if (string.IsNullOrEmpty(publ) || string.IsNullOrEmpty(disp) || publ != manufacturerName || disp != appName)
                {
                    continue;
                }

                // A matching key is reopened with the writability the caller asked for, since the
                // probe handle was already disposed.
                subKey = regKey.OpenSubKey(subKeyName, isWritable);
                result.Add(subKey);

                if (onlyFirst)
                {
                    break;
                }
            }
            regKey.Dispose();
            return result;
        }

        /// <summary>
        /// Finds the UFH\ARP value that refers to an uninstall key: the first value holding a
        /// string array with an entry that ends the given full key name. Non-array values are
        /// skipped, and null is returned when nothing matches or the ARP key is missing.
        /// </summary>
        static string GetUfhArpValueName(string uninstallKeyNodeName)
        {
            using (var regKey = GetRegKey(RegistryRootEnum.HKLM, UfhArpKeyName))
            {
                if (regKey == null)
                {
                    return null;
                }

                var names = regKey.GetValueNames();
                foreach (var name in names)
                {
                    if (!(regKey.GetValue(name) is string[] arpNames) || !arpNames.Any(x => uninstallKeyNodeName.EndsWith(x)))
                    {
                        continue;
                    }

                    return name;
                }
            }

            return null;
        }

        /// <summary>
        /// For each custom association, the icon is written to IconsFolderPath under the
        /// association's name, overwriting any earlier file, and the association is registered only
        /// if that file exists afterwards.
        /// </summary>
        static void SetCustomFileAssotiations(RegistryDataModel data, string exeAppPath)
        {
            foreach (var customAssotiation in data.CustomFileAssotiations)
            {
                var icoPath = Path.Combine(data.IconsFolderPath, customAssotiation.CustomAssotiationName);

                using (var fileStream = new FileStream(icoPath, FileMode.Create))
                {
                    customAssotiation.Icon.Save(fileStream);
                }

                if (File.Exists(icoPath))
                {
                    SetCustomAssociations(data.ManufacturerName, data.ApplicationName, customAssotiation.CustomAssotiationName, exeAppPath, icoPath,
                        customAssotiation.Extentions);
                }
            }
        }

        /// <summary>
        /// Registers the given extensions under the custom progId (manufacturer, application and
        /// custom name) using the saved icon file.
        /// </summary>
        static void SetCustomAssociations(string manufacturerName, string appName, string customName, string appExePath, string icoPath, params string[] extensions)
        {
            var progIdKey = GetCustomProgId(manufacturerName, appName, customName);
            SetAssociations(appExePath, extensions, progIdKey, icoPath);
        }

        /// <summary>
        /// The main progId uses the executable's own first icon ("path, 0"), and the custom
        /// associations are written after it with their own progIds and icon files.
        /// </summary>
        static void SetAssociations(RegistryDataModel data, string appExePath)
        {
            var progIdKey = GetProgId(data.ManufacturerName, data.ApplicationName);
            var icoPath = appExePath + ", 0";

            SetAssociations(appExePath, data.Extensions, progIdKey, icoPath);
            SetCustomFileAssotiations(data, appExePath);
        }

        /// <summary>
        /// Writes the progId key, its DefaultIcon and the open command that passes the opened file
        /// as a quoted "%1", then points each extension's default value at the progId. An extension
        /// already owned by another progId is overwritten.
        /// </summary>
        static void SetAssociations(string appExePath, string[] extensions, string progIdKey, string icoPath)
        {
            SetValue(RegistryRootEnum.HKCR, progIdKey);
            SetValue(RegistryRootEnum.HKCR, progIdKey + @"\DefaultIcon", new KeyValuePair<string, string>(string.Empty, icoPath));
            SetValue(RegistryRootEnum.HKCR, progIdKey + @"\shell\open\command", new KeyValuePair<string, string>(string.Empty, "\"" + appExePath + "\" \"%1\""));

            foreach (var ext in extensions)
                SetValue(RegistryRootEnum.HKCR, ext, new KeyValuePair<string, string>(string.Empty, progIdKey));

            // The shell is notified once, after all keys for this set of extensions are written.
            SHChangeNotify(0x8000000, 0x0, IntPtr.Zero, IntPtr.Zero);
        }

        /// <summary>
        /// Undoes SetAssociations: the main progId tree is deleted, each extension is released only
        /// if it still points at that progId, and custom associations are removed before the final
        /// shell notification.
        /// </summary>
        static void RemoveAssociations(RegistryDataModel data)
        {
            // delete progId
            var progIdKey = GetProgId(data.ManufacturerName, data.ApplicationName);
            DeleteSubkeyTree(RegistryRootEnum.HKCR, progIdKey);

            // delte extensions
            foreach (var ext in data.Extensions)
            {
                RemoveExtension(ext, progIdKey);
            }

            RemoveCustomFilesAssotiations(data);

            // notify changes
            SHChangeNotify(0x8000000, 0x0, IntPtr.Zero, IntPtr.Zero);
        }

        /// <summary>
        /// Custom icon files written by SetCustomFileAssotiations are not touched here; only the
        /// registry keys are removed.
        /// </summary>
        static void RemoveCustomFilesAssotiations(RegistryDataModel data)
        {
            foreach (var customAssotiation in data.CustomFileAssotiations)
            {
                // delete custom progId
                var customProgIdKey = GetCustomProgId(data.ManufacturerName, data.ApplicationName, customAssotiation.CustomAssotiationName);
                DeleteSubkeyTree(RegistryRootEnum.HKCR, customProgIdKey);

                // delete custom extensions
                foreach (var ext in customAssotiation.Extentions)
                {
                    RemoveExtension(ext, customProgIdKey);
                }
            }
        }

        /// <summary>
        /// Releases one extension key under HKCR from the given progId.
        /// </summary>
        static void RemoveExtension(string ext, string progIdKey)
        {
            using (var registryKey = GetRegKey(RegistryRootEnum.HKCR, ext))
            {
                // Other programs and the system keep their handlers under a shared extension key, so
                // only a default value that still names this progId is removed, and the key itself
                // only when nothing else is left in it.
                if (registryKey == null || (registryKey.GetValue(string.Empty) as string) != progIdKey)
                {
                    return;
                }

                registryKey.DeleteValue(string.Empty);
                if (registryKey.ValueCount > 0 || registryKey.SubKeyCount > 0)
                {
                    return;
                }
            }

            // Reached only after the value was removed and the key holds nothing else; the handle
            // is closed first by leaving the using block.
            DeleteSubkeyTree(RegistryRootEnum.HKCR, ext);
        }

        /// <summary>
        /// The path is stored under HKLM\SOFTWARE\&lt;manufacturer&gt;\&lt;app&gt;, the same key
        /// the plugin-path methods use for their values.
        /// </summary>
        static void SetApplicationPath(string manufacturerName, string appName, string pathToExe)
        {
            var subkeyName = @"SOFTWARE\" + manufacturerName + @"\" + appName;
            SetValue(RegistryRootEnum.HKLM, subkeyName, new KeyValuePair<string, string>("ApplicationPath", pathToExe));
        }

        public static string GetApplicationPath(string manufacturerName, string appName)
        {
            var subkeyName = @"SOFTWARE\" + manufacturerName + @"\" + appName;
            var value = GetValue(RegistryRootEnum.HKLM, subkeyName, "ApplicationPath");
            // Surrounding double quotes are trimmed, so a stored "\"C:\\App\\a.exe\"" comes back
            // as C:\App\a.exe.
            return string.IsNullOrEmpty(value) ? string.Empty : value.Trim('"');
        }

        public static void RemoveApplicationPath(string manufacturerName, string appName)
        {
            var subkeyName = @"SOFTWARE\" + manufacturerName + @"\" + appName;
            RemoveValue(RegistryRootEnum.HKLM, subkeyName, "ApplicationPath");
        }

        /// <summary>
        /// Each plugin path is a string value named by adobeAppName in the application's own HKLM
        /// key, alongside ApplicationPath.
        /// </summary>
        public static void SetCustomPluginPath(string manufacturerName, string appName, string adobeAppName, string pathToPlugin)
        {
            var subkeyName = @"SOFTWARE\" + manufacturerName + @"\" + appName;
            SetValue(RegistryRootEnum.HKLM, subkeyName, new KeyValuePair<string, string>(adobeAppName, pathToPlugin));
        }

        public static string GetCustomPluginPath(string manufacturerName, string appName, string adobeAppName)
        {
            var subkeyName = @"SOFTWARE\" + manufacturerName + @"\" + appName;
            var value = GetValue(RegistryRootEnum.HKLM, subkeyName, adobeAppName);
            // A whitespace-only stored value is reported as empty.
            return !string.IsNullOrWhiteSpace(value) ? value : string.Empty;
        }

        public static void RemoveCustomPluginPath(string manufacturerName, string appName, string adobeAppName)
        {
            var subkeyName = @"SOFTWARE\" + manufacturerName + @"\" + appName;
            RemoveValue(RegistryRootEnum.HKLM, subkeyName, adobeAppName);
        }

        /// <summary>
        /// Compares the installed framework level, derived from the "Release" value, with the
        /// requested version; with no key or value the release is 0, which maps to version 0.0 and
        /// fails any positive requirement.
        /// </summary>
        public static bool IsNetFrameworkInstalled(Version version)
        {
            int releaseKey;
            using (var ndpKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey(Framework45PlusKeyName))
            {
                // The stored value must be a DWORD for the int cast to succeed.
                releaseKey = (int?)ndpKey?.GetValue("Release") ?? 0;
            }

            return GetFrameworkVersion(releaseKey) >= version;
        }

        /// <summary>
        /// Maps a release number to the newest version whose lower bound it reaches; for example
        /// 461310 is below 461808 but at least 461308, giving 4.7.1.
        /// </summary>
        static Version GetFrameworkVersion(int releaseKey)
        {
            if (releaseKey >= FrameworkReleaseKey48)
                return new Version(4, 8, 0, 0);

            if (releaseKey >= FrameworkReleaseKey472)
                return new Version(4, 7, 2, 0);

            if (releaseKey >= FrameworkReleaseKey471)
                return new Version(4, 7, 1, 0);

            if (releaseKey >= FrameworkReleaseKey47)
                return new Version(4, 7, 0, 0);

            if (releaseKey >= FrameworkReleaseKey462)
                return new Version(4, 6, 2, 0);

            if (releaseKey >= FrameworkReleaseKey461)
                return new Version(4, 6, 1, 0);

            if (releaseKey >= FrameworkReleaseKey46)
                return new Version(4, 6, 0, 0);

            if (releaseKey >= FrameworkReleaseKey452)
                return new Version(4, 5, 2, 0);

            if (releaseKey >= FrameworkReleaseKey451)
                return new Version(4, 5, 1, 0);

            if (releaseKey >= FrameworkReleaseKey45)
                return new Version(4, 5, 0, 0);

            // Anything below the lowest bound, including 0, yields version 0.0.
            return new Version();
        }

        /// <summary>
        /// Builds the model used by Write and Remove from the registry as it stands: the stored exe
        /// path, the install folder, the current uninstall entry with its recorded versions, and
        /// any leftover uninstall or ARP entries to delete later.
        /// </summary>
        public static RegistryDataModel GetRegistryDataModel(InstallerCustomDataModel installerCustomDataModel)
        {
            var isInstalled = false;
            var installedVersion = default(Version);
            RegistryKey uninstallKey = null;

            var legacyDataModel = new RegistryLegacyDataModel();
            var appExePath = GetApplicationPath(installerCustomDataModel.ManufacturerName, installerCustomDataModel.ApplicationName);
            // Without a stored exe path the folder defaults to Program
            // Files\<manufacturer>\<application>.
            var installFolderPath = !string.IsNullOrEmpty(appExePath) ? Path.GetDirectoryName(appExePath) : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), installerCustomDataModel.ManufacturerName, installerCustomDataModel.ApplicationName);
            // A legacy name, when given, replaces the application name only for the 32-bit lookup
            // below.
            var legacyAppName = string.IsNullOrEmpty(installerCustomDataModel.LegacyCustomApplicationName) ? installerCustomDataModel.ApplicationName : installerCustomDataModel.LegacyCustomApplicationName;

            // At most one 32-bit entry is taken, and it is always treated as leftover, together
            // with any ARP value that refers to it.
            var uninstallKey32 = GetUninstallKey(Uninstall32KeyName, installerCustomDataModel.ManufacturerName, legacyAppName, isWritable: false);
            if (uninstallKey32 != null)
            {
                legacyDataModel.UninstallSubKeyNameList.Add(GetSubKeyName(RegistryRootEnum.HKLM, uninstallKey32));

                var arpName32 = GetUfhArpValueName(uninstallKey32.Name);
                if (!string.IsNullOrEmpty(arpName32))
                {
                    legacyDataModel.UfhArpValueNameList.Add(arpName32);
                }
                uninstallKey32.Dispose();
            }

            // The 64-bit entries are opened writable; the one kept as UninstallKey stays open
            // inside the returned model.
            var uninstallKeyList64 = GetUninstallKeyList(Uninstall64KeyName, installerCustomDataModel.ManufacturerName, installerCustomDataModel.ApplicationName, isWritable: true);
            foreach (var uninstallKey64 in uninstallKeyList64)
            {
                // Write names its entry after ApplicationName, so a matching key such as
                // "...\Uninstall\My App" is the current install, while one such as
                // "...\Uninstall\OldName" with the same Publisher and DisplayName is recorded as
                // leftover.
                if (!uninstallKey64.Name.EndsWith(installerCustomDataModel.ApplicationName))
                {
                    legacyDataModel.UninstallSubKeyNameList.Add(GetSubKeyName(RegistryRootEnum.HKLM, uninstallKey64));

                    var arpName64 = GetUfhArpValueName(uninstallKey64.Name);
                    if (!string.IsNullOrEmpty(arpName64))
                    {
                        legacyDataModel.UfhArpValueNameList.Add(arpName64);
                    }

                    uninstallKey64.Dispose();
                    continue;
                }

                isInstalled = true;
                installedVersion = ApplicationHelper.GetVersion(uninstallKey64.GetValue("DisplayVersion")?.ToString());
                // If several keys end with the application name, the last one scanned supplies the
                // version and the key.
                uninstallKey = uninstallKey64;
            }

            var frameworkVersion = ApplicationHelper.GetVersion(uninstallKey?.GetValue("FrameworkVersion")?.ToString());
            var installerVersion = ApplicationHelper.GetVersion(uninstallKey?.GetValue("InstallerVersion")?.ToString());
            // The DWORD written by Write is read back as an int; any value above zero means an
            // embedded installer, and a missing value means false.
            var isEmbeddedInstaller = uninstallKey?.GetValue("EmbeddedInstaller") != null && (int)uninstallKey.GetValue("EmbeddedInstaller") > 0;

            return new RegistryDataModel
            {
                ManufacturerName = installerCustomDataModel.ManufacturerName,
                ApplicationName = installerCustomDataModel.ApplicationName,
                IsInstalled = isInstalled,
                InstalledVersion = installedVersion,
                InstallerVersion = installerVersion,
                IsEmbeddedInstaller = isEmbeddedInstaller,
                FrameworkVersion = frameworkVersion,
                InstallFolderPath = installFolderPath,
                UninstallKey = uninstallKey,
                Legacy = legacyDataModel,
                CustomFileAssotiations = installerCustomDataModel.CustomFileAssotiations
            };
        }

        /// <summary>
        /// Deletes each recorded uninstall key tree, then each recorded ARP value; if the ARP key
        /// is missing, only the uninstall keys are removed.
        /// </summary>
        static void RemoveLegacy(RegistryLegacyDataModel data)
        {
            foreach (var subKeyName in data.UninstallSubKeyNameList)
            {
                DeleteSubkeyTree(RegistryRootEnum.HKLM, subKeyName);
            }

            using (var regKey = GetRegKey(RegistryRootEnum.HKLM, UfhArpKeyName))
            {
                if (regKey == null)
                {
                    return;
                }

                foreach (var vName in data.UfhArpValueNameList)
                {
                    // A name that is listed twice, or already gone, is skipped.
                    regKey.DeleteValue(vName, false);
                }
            }
        }

        /// <summary>
        /// Creates or updates the application's uninstall entry, then the file associations, the
        /// stored exe path and the URL protocol, and only then removes leftover entries so the old
        /// ones disappear after the new ones exist.
        /// </summary>
        public static void Write(RegistryDataModel data)
        {
            // The install date is recorded in UTC as fourteen digits, year first down to seconds.
            var currentTimeString = DateTime.UtcNow.ToString("yyyyMMddHHmmss");

            // The entry is keyed by ApplicationName, which is what GetRegistryDataModel later
            // checks with EndsWith.
            var regPath = Uninstall64KeyName + @"\" + data.ApplicationName;
            var isEmbeddedInstaller = data.IsEmbeddedInstaller ? 1 : 0;
            // The uninstaller is Installer.exe in UninstallerFolderPath; it serves as the entry's
            // icon and is launched with /modify.
            var uninstallerPath = Path.Combine(data.UninstallerFolderPath, "Installer.exe");
            var uninstallString = "\"" + uninstallerPath + "\" /modify";
            var iconString = uninstallerPath + ",0";

            using (var registryKey = GetRegKey(RegistryRootEnum.HKLM, regPath, true))
            {
                registryKey.SetValue("DisplayIcon", iconString);
                registryKey.SetValue("DisplayName", data.ApplicationName);
                registryKey.SetValue("Publisher", data.ManufacturerName);
                registryKey.SetValue("DisplayVersion", data.InstalledVersion.ToString());
                registryKey.SetValue("BundleVersion", data.InstalledVersion.ToString());
                registryKey.SetValue("InstallerVersion", data.InstallerVersion.ToString());
                registryKey.SetValue("EmbeddedInstaller", isEmbeddedInstaller, RegistryValueKind.DWord);
                registryKey.SetValue("FrameworkVersion", data.FrameworkVersion.ToString());
                // EstimatedSize is divided by 1024 before storing, so 5242880 is stored as 5120.
                registryKey.SetValue("EstimatedSize", data.EstimatedSize / 1024L, RegistryValueKind.DWord);
                registryKey.SetValue("InstallLocation", data.InstallFolderPath);
                registryKey.SetValue("UninstallString", uninstallString);
                registryKey.SetValue("HelpLink", data.HelpLink);
                registryKey.SetValue("URLInfoAbout", data.URLInfoAbout);
                registryKey.SetValue("URLUpdateInfo", data.URLUpdateInfo);
                registryKey.SetValue("NoRapair", 0, RegistryValueKind.DWord);
                registryKey.SetValue("InstallDate", currentTimeString);
            }

            // The same exe path feeds the associations, the stored ApplicationPath and the
            // protocol command.
            var appExePath = data.GetInstalledExePath();
            SetAssociations(data, appExePath);
            SetApplicationPath(data.ManufacturerName, data.ApplicationName, appExePath);
            SetLinkAssociation(appExePath, data.ApplicationName);

            RemoveLegacy(data.Legacy);
        }

        /// <summary>
        /// Reverses Write; the uninstall entry is deleted only when the model found the application
        /// installed, while the other steps run regardless and skip what is already gone.
        /// </summary>
        public static void Remove(RegistryDataModel data)
        {
            // remove version of app from 'Apps and Features'
            if (data.IsInstalled)
            {
                var regPath = Uninstall64KeyName + @"\" + data.ApplicationName;
                DeleteSubkeyTree(RegistryRootEnum.HKLM, regPath);
            }

            // remove files associations
            RemoveAssociations(data);

            // remove application path
            RemoveApplicationPath(data.ManufacturerName, data.ApplicationName);

            // delete url protocol association
            RemoveLinkAssociation(data.ApplicationName);

            // remove legacy things
            RemoveLegacy(data.Legacy);
        }

        /// <summary>
        /// Registers a per-user URL protocol named after the application, lower-cased with spaces
        /// removed, whose open command passes the URL to the exe as a quoted "%1".
        /// </summary>
        static void SetLinkAssociation(string exeAppPath, string applicationName)
        {
            var appNameWithoutWhitespaces = applicationName.Replace(" ", "");
            var appNameProtocol = applicationName + " Protocol";
            var exeIco = exeAppPath + ", 0";

            // For "My App" the key is HKCU\SOFTWARE\Classes\myapp and its default value is "URL:My
            // App Protocol".
            var subkeyName = @"SOFTWARE\Classes\" + appNameWithoutWhitespaces.ToLower();

            var protocolNameValue = new KeyValuePair<string, string>(string.Empty, "URL:" + appNameProtocol);
            // The empty "URL Protocol" value is what marks this class key as a URL protocol
            // handler.
            var urlProtocolValue = new KeyValuePair<string, string>("URL Protocol", string.Empty);
            var defaultIconValue = new KeyValuePair<string, string>(string.Empty, exeIco);
            var openCommandValue = new KeyValuePair<string, string>(string.Empty, "\"" + exeAppPath + "\" \"%1\"");

            SetValue(RegistryRootEnum.HKCU, subkeyName, protocolNameValue, urlProtocolValue);
            SetValue(RegistryRootEnum.HKCU, subkeyName + @"\DefaultIcon", defaultIconValue);
            SetValue(RegistryRootEnum.HKCU, subkeyName + @"\shell\open\command", openCommandValue);
        }

        /// <summary>
        /// Derives the key name the same way SetLinkAssociation does and deletes its whole tree; a
        /// missing key is ignored.
        /// </summary>
        static void RemoveLinkAssociation(string applicationName)
        {
            var appNameWithoutWhitespaces = applicationName.Replace(" ", "");
            var subKeyName = @"SOFTWARE\Classes\" + appNameWithoutWhitespaces.ToLower();
            DeleteSubkeyTree(RegistryRootEnum.HKCU, subKeyName);
        }
    }
}
