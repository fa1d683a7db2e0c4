/*
 * Holds one application's installation state as plain properties: GetRegistryDataModel fills it
 * from the registry, the caller adjusts it, and Write or Remove consume it. GetInstalledExePath
 * derives the executable path from InstallFolderPath and ApplicationName, e.g. "/tmp/app" and
 * "write tool" give "/tmp/app/write tool.exe"; Path.Combine throws if InstallFolderPath is null.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;

namespace Installer.DataModels
{
    /// <summary>
    /// The installation state that RegistryHelper reads, writes and removes.
    /// </summary>
    public class RegistryDataModel
    {
        public string ManufacturerName { get; set; }
        public string ApplicationName { get; set; }
        public bool IsInstalled { get; set; }
        public Version InstalledVersion { get; set; }
        public Version InstallerVersion { get; set; }
        public Version FrameworkVersion { get; set; }
        public bool IsEmbeddedInstaller { get; set; }
        public string InstallFolderPath { get; set; }
        public RegistryKey UninstallKey { get; set; }
        /// <summary>
        /// Earlier installs' uninstall subkeys and ARP value names; the tests show Write deleting
        /// each entry listed here.
        /// </summary>
        public RegistryLegacyDataModel Legacy { get; set; }
        public List<CustomFileAssotiationDataModel> CustomFileAssotiations { get; set; }
        public string IconsFolderPath { get; set; }
        public string UninstallerFolderPath { get; set; }
        /// <summary>
        /// Extensions for the main ProgID; the tests set this after reading and before Write or
        /// Remove.
        /// </summary>
        public string[] Extensions { get; set; }

        /// <summary>
        /// In bytes.
        /// </summary>
        public long EstimatedSize { get; set; }
        public string HelpLink { get; set; }
        public string URLInfoAbout { get; set; }
        public string URLUpdateInfo { get; set; }

        /// <summary>
        /// The application's executable in the install folder.
        /// </summary>
        public string GetInstalledExePath() => Path.Combine(InstallFolderPath, ApplicationName + ".exe");
    }
}
