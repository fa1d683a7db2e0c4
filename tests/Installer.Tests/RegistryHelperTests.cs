/*
 * Exercises the full RegistryHelper cycle against the real registry. Read builds a model through
 * GetRegistryDataModel, Install fills it with fixed values and calls Write, and each test then
 * checks the keys and values that were written, read back or removed. Every test uses its own
 * application name, and extension and protocol names are derived from it by dropping spaces, so
 * tests never share keys. Dispose undoes everything: it removes what Install wrote, deletes the
 * keys the tests created directly, and then deletes the per-instance temporary folder.
 */
using Installer.DataModels;
using Installer.Helpers;
using Microsoft.Win32;
using System;
using System.Drawing;
using System.IO;
using Xunit;

namespace Installer.Tests
{
    /// <summary>
    /// Writes, reads back and removes applications in the machine's registry. Names have no
    /// capitals, since Mono lowercases key names.
    /// </summary>
    public class RegistryHelperTests : IDisposable
    {
        const string Manufacturer = "test maker";
        const string Uninstall64 = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        const string Uninstall32 = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall";
        const string UfhArp = @"SOFTWARE\Microsoft\Windows\CurrentVersion\UFH\ARP";

        /// <summary>
        /// A fresh GUID for each test instance, so each test has its own install, uninstaller and
        /// icons folders.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), "installer-tests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Set by Install. It stays null for tests that never write, so Dispose calls Remove only
        /// when something was written.
        /// </summary>
        string installedName;

        public RegistryHelperTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            if (installedName != null)
            {
                // A fresh model is read for removal, so it carries the same derived extensions and
                // custom association that Install wrote.
                RegistryHelper.Remove(Read(installedName));
            }
            // These deletes cover keys the tests make directly, which Remove leaves alone; false
            // keeps each delete quiet when the key is already absent.
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\" + Manufacturer, false);
            Registry.ClassesRoot.DeleteSubKeyTree(".sharetooldoc", false);
            Registry.ClassesRoot.DeleteSubKeyTree(".sharetoolproj", false);
            Registry.LocalMachine.DeleteSubKeyTree(Uninstall32 + @"\legacy32key", false);
            Registry.LocalMachine.DeleteSubKeyTree(Uninstall64 + @"\legacytool1", false);
            // CreateSubKey opens the key or makes it, so DeleteValue always has a key to work on;
            // false ignores values that are already gone.
            using (var arp = Registry.LocalMachine.CreateSubKey(UfhArp))
            {
                arp.DeleteValue("legacytoolarp32", false);
                arp.DeleteValue("legacytoolarp64", false);
            }
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Extensions are derived from the application name without spaces: "write tool" gives
        /// ".writetoolproj" for the custom association and ".writetooldoc" for the main one.
        /// legacyName feeds LegacyCustomApplicationName, which the legacy test uses to find earlier
        /// entries.
        /// </summary>
        static RegistryDataModel Read(string appName, string legacyName = null)
        {
            var custom = new InstallerCustomDataModel { ManufacturerName = Manufacturer, ApplicationName = appName, LegacyCustomApplicationName = legacyName };
            custom.CustomFileAssotiations.Add(new CustomFileAssotiationDataModel
            {
                CustomAssotiationName = "project",
                Extentions = new[] { "." + appName.Replace(" ", "") + "proj" },
                Icon = SystemIcons.Application
            });
            var data = RegistryHelper.GetRegistryDataModel(custom);
            // Set after the read, so both Write and Remove see the main extension.
            data.Extensions = new[] { "." + appName.Replace(" ", "") + "doc" };
            return data;
        }

        void Install(RegistryDataModel data)
        {
            data.InstalledVersion = new Version(2, 1, 0);
            data.InstallerVersion = new Version(1, 5);
            data.FrameworkVersion = new Version(4, 8);
            data.IsEmbeddedInstaller = true;
            data.InstallFolderPath = Path.Combine(folder, "app");
            data.UninstallerFolderPath = Path.Combine(folder, "uninstaller");
            data.IconsFolderPath = folder;
            data.EstimatedSize = 5242880;
            data.HelpLink = "http://localhost/help";
            data.URLInfoAbout = "http://localhost/about";
            data.URLUpdateInfo = "http://localhost/update";
            // Recorded before Write, so Dispose still removes a partial write if Write throws.
            installedName = data.ApplicationName;
            RegistryHelper.Write(data);
        }

        /// <summary>
        /// name defaults to the empty string, which reads the key's default value; a missing key
        /// gives null instead of throwing.
        /// </summary>
        static object ReadValue(RegistryKey root, string subKey, string name = "")
        {
            using (var key = root.OpenSubKey(subKey))
            {
                return key?.GetValue(name);
            }
        }

        [Fact]
        public void Write_RecordsUninstallEntryAssociationsPathAndProtocol()
        {
            Install(Read("write tool"));
            var exePath = Path.Combine(folder, "app", "write tool.exe");
            var entry = Uninstall64 + @"\write tool";

            Assert.Equal("write tool", ReadValue(Registry.LocalMachine, entry, "DisplayName"));
            Assert.Equal(Manufacturer, ReadValue(Registry.LocalMachine, entry, "Publisher"));
            Assert.Equal("2.1.0", ReadValue(Registry.LocalMachine, entry, "DisplayVersion"));
            // Install passes 5242880 bytes and the entry stores 5120, so the size is recorded in
            // kilobytes.
            Assert.Equal(5120, ReadValue(Registry.LocalMachine, entry, "EstimatedSize"));
            // The uninstall command quotes the path of Installer.exe in the uninstaller folder and
            // adds /modify.
            Assert.Equal("\"" + Path.Combine(folder, "uninstaller", "Installer.exe") + "\" /modify", ReadValue(Registry.LocalMachine, entry, "UninstallString"));

            // The ProgID joins the manufacturer and application names with spaces removed: "test
            // maker" and "write tool" give "testmaker.writetool". The custom association adds
            // ".project" to that.
            Assert.Equal("testmaker.writetool", ReadValue(Registry.ClassesRoot, ".writetooldoc"));
            Assert.Equal("\"" + exePath + "\" \"%1\"", ReadValue(Registry.ClassesRoot, @"testmaker.writetool\shell\open\command"));
            Assert.Equal("testmaker.writetool.project", ReadValue(Registry.ClassesRoot, ".writetoolproj"));
            // The icon is saved in IconsFolderPath as a file named after the association, with no
            // extension.
            var iconPath = Path.Combine(folder, "project");
            Assert.True(File.Exists(iconPath));
            Assert.Equal(iconPath, ReadValue(Registry.ClassesRoot, @"testmaker.writetool.project\DefaultIcon"));

            Assert.Equal(exePath, RegistryHelper.GetApplicationPath(Manufacturer, "write tool"));
            // The protocol key under HKCU is the application name without spaces; its empty "URL
            // Protocol" value marks it as a URL protocol.
            Assert.Equal("URL:write tool Protocol", ReadValue(Registry.CurrentUser, @"SOFTWARE\Classes\writetool"));
            Assert.Equal(string.Empty, ReadValue(Registry.CurrentUser, @"SOFTWARE\Classes\writetool", "URL Protocol"));
        }

        [Fact]
        public void GetRegistryDataModel_ReadsBackWhatWriteRecorded()
        {
            Install(Read("read tool"));

            var data = Read("read tool");

            Assert.True(data.IsInstalled);
            Assert.Equal(new Version(2, 1, 0), data.InstalledVersion);
            Assert.Equal(new Version(1, 5), data.InstallerVersion);
            Assert.Equal(new Version(4, 8), data.FrameworkVersion);
            Assert.True(data.IsEmbeddedInstaller);
            Assert.Equal(Path.Combine(folder, "app"), data.InstallFolderPath);
            // No legacy name was given and no legacy keys exist, so the list stays empty.
            Assert.Empty(data.Legacy.UninstallSubKeyNameList);
        }

        [Fact]
        public void GetRegistryDataModel_WhenNothingIsInstalled_FallsBackToProgramFiles()
        {
            var data = Read("missing tool");

            Assert.False(data.IsInstalled);
            Assert.Null(data.InstalledVersion);
            // FrameworkVersion falls back to 0.0 while InstalledVersion stays null, so callers
            // must test these two differently.
            Assert.Equal(new Version(), data.FrameworkVersion);
            Assert.False(data.IsEmbeddedInstaller);
            // Without an install, the folder defaults to Program
            // Files\<manufacturer>\<application>.
            Assert.Equal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Manufacturer, "missing tool"), data.InstallFolderPath);
            Assert.Empty(data.Legacy.UninstallSubKeyNameList);
            Assert.Empty(data.Legacy.UfhArpValueNameList);
        }

        [Fact]
        public void Remove_DeletesWhatWriteRecorded()
        {
            Install(Read("remove tool"));

            RegistryHelper.Remove(Read("remove tool"));

            Assert.Null(Registry.LocalMachine.OpenSubKey(Uninstall64 + @"\remove tool"));
            Assert.Null(Registry.ClassesRoot.OpenSubKey("testmaker.removetool"));
            Assert.Null(Registry.ClassesRoot.OpenSubKey(".removetooldoc"));
            Assert.Null(Registry.ClassesRoot.OpenSubKey("testmaker.removetool.project"));
            Assert.Null(Registry.ClassesRoot.OpenSubKey(".removetoolproj"));
            Assert.Null(Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Classes\removetool"));
            Assert.Equal(string.Empty, RegistryHelper.GetApplicationPath(Manufacturer, "remove tool"));
            Assert.False(Read("remove tool").IsInstalled);
        }

        [Fact]
        public void Remove_KeepsWhatOtherProgramsHoldInSharedExtensionKeys()
        {
            Install(Read("share tool"));
            // Another program's entries in the same extension keys, which Remove must leave in
            // place.
            using (var key = Registry.ClassesRoot.CreateSubKey(@".sharetooldoc\OpenWithProgids"))
            {
                key.SetValue("other.program", string.Empty);
            }
            using (var key = Registry.ClassesRoot.CreateSubKey(".sharetoolproj"))
            {
                key.SetValue(string.Empty, "other.program");
            }

            RegistryHelper.Remove(Read("share tool"));

            // Only this application's default value goes. The key itself stays, since it still
            // holds another program's OpenWithProgids entry.
            Assert.Null(ReadValue(Registry.ClassesRoot, ".sharetooldoc"));
            Assert.Equal(string.Empty, ReadValue(Registry.ClassesRoot, @".sharetooldoc\OpenWithProgids", "other.program"));
            // This default value already points at another program, so Remove must not touch it.
            Assert.Equal("other.program", ReadValue(Registry.ClassesRoot, ".sharetoolproj"));
        }

        [Fact]
        public void Remove_WithKeysAlreadyAbsent_DoesNothing()
        {
            // Nothing was installed, so every key is missing, and Remove must still not throw.
            Assert.Null(Record.Exception(() => RegistryHelper.Remove(Read("absent tool"))));
        }

        [Fact]
        public void LegacyEntries_AreFoundByNameAndArpValue_AndWriteRemovesThem()
        {
            // A 32-bit entry whose DisplayName matches the legacy name and whose Publisher matches
            // the manufacturer.
            using (var key = Registry.LocalMachine.CreateSubKey(Uninstall32 + @"\legacy32key"))
            {
                key.SetValue("Publisher", Manufacturer);
                key.SetValue("DisplayName", "old legacy tool");
            }
            // A 64-bit entry whose key name differs from the application name but whose
            // DisplayName matches it.
            using (var key = Registry.LocalMachine.CreateSubKey(Uninstall64 + @"\legacytool1"))
            {
                key.SetValue("Publisher", Manufacturer);
                key.SetValue("DisplayName", "legacy tool");
            }
            using (var key = Registry.LocalMachine.CreateSubKey(UfhArp))
            {
                // ARP values are string lists naming uninstall subkeys, and the read finds both
                // value names.
                key.SetValue("legacytoolarp32", new[] { "legacy32key" }, RegistryValueKind.MultiString);
                key.SetValue("legacytoolarp64", new[] { "legacytool1" }, RegistryValueKind.MultiString);
            }

            var data = Read("legacy tool", "old legacy tool");

            // Still not installed, because neither legacy key is named after the application.
            Assert.False(data.IsInstalled);
            // Compared ignoring case, since the found key names may come back in a different case.
            Assert.Equal(new[] { Uninstall32 + @"\legacy32key", Uninstall64 + @"\legacytool1" }, data.Legacy.UninstallSubKeyNameList, StringComparer.OrdinalIgnoreCase);
            Assert.Equal(new[] { "legacytoolarp32", "legacytoolarp64" }, data.Legacy.UfhArpValueNameList);

            // Write removes every legacy entry that the read found, as the asserts below check.
            Install(data);

            Assert.Null(Registry.LocalMachine.OpenSubKey(Uninstall32 + @"\legacy32key"));
            Assert.Null(Registry.LocalMachine.OpenSubKey(Uninstall64 + @"\legacytool1"));
            Assert.Null(ReadValue(Registry.LocalMachine, UfhArp, "legacytoolarp32"));
            Assert.Null(ReadValue(Registry.LocalMachine, UfhArp, "legacytoolarp64"));
            // A fresh read, with no legacy name, now finds the new install.
            Assert.True(Read("legacy tool").IsInstalled);
        }
    }
}
