/*
 * Runs one install cycle against the machine's registry for a sample application: it reads the
 * current state, fills in install details under a temporary folder, writes them, reads them back,
 * then removes them and deletes the folder. RegistryHelper.GetRegistryDataModel turns the
 * manufacturer, application name and extra file associations into a RegistryDataModel, and the
 * caller sets the install fields on that model before Write or Remove. Each step prints what a
 * fresh read returns, so the output shows the state before Write, after Write and after Remove.
 */
using Installer.DataModels;
using Installer.Helpers;
using System;
using System.Drawing;
using System.IO;

namespace Example
{
    /// <summary>
    /// An installer's part for a sample application: reads its state, registers it, reads it back
    /// and unregisters it.
    /// </summary>
    static class Program
    {
        static void Main()
        {
            var custom = new InstallerCustomDataModel { ManufacturerName = "sample maker", ApplicationName = "sample viewer" };
            custom.CustomFileAssotiations.Add(new CustomFileAssotiationDataModel
            {
                CustomAssotiationName = "sampleproject",
                Extentions = new[] { ".sampleproj" },
                Icon = SystemIcons.Application
            });

            var data = RegistryHelper.GetRegistryDataModel(custom);
            Console.WriteLine("Installed: " + data.IsInstalled);

            var root = Path.Combine(Path.GetTempPath(), "sample viewer");
            data.InstalledVersion = new Version(1, 2, 0);
            data.InstallerVersion = new Version(1, 0);
            data.FrameworkVersion = new Version(4, 8);
            data.InstallFolderPath = Path.Combine(root, "app");
            data.UninstallerFolderPath = Path.Combine(root, "uninstaller");
            // Created before Write, because the tests show Write saving each custom association's
            // icon as a file in this folder, named after the association.
            data.IconsFolderPath = Directory.CreateDirectory(Path.Combine(root, "icons")).FullName;
            data.Extensions = new[] { ".sampledoc" };
            // In bytes, 10485760 is 10 MiB. The tests expect the uninstall entry to store the size
            // in kilobytes, so this value is recorded as 10240.
            data.EstimatedSize = 10485760;
            data.HelpLink = "http://localhost/help";
            data.URLInfoAbout = "http://localhost/about";
            data.URLUpdateInfo = "http://localhost/update";
            RegistryHelper.Write(data);

            var written = RegistryHelper.GetRegistryDataModel(custom);
            Console.WriteLine("After Write: installed " + written.IsInstalled + ", version " + written.InstalledVersion + ", install folder " + written.InstallFolderPath);
            Console.WriteLine("Application path: " + RegistryHelper.GetApplicationPath(custom.ManufacturerName, custom.ApplicationName));

            // The re-read model is the one passed to Remove, so it gets the same extensions that
            // Write registered, letting Remove find and delete those associations too.
            written.Extensions = data.Extensions;
            RegistryHelper.Remove(written);
            Console.WriteLine("After Remove: installed " + RegistryHelper.GetRegistryDataModel(custom).IsInstalled);
            // Deleted only after Remove, since the icons folder holds the files that Write saved;
            // true removes the whole tree.
            Directory.Delete(root, true);
        }
    }
}
