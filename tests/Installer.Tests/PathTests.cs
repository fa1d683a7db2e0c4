/*
 * Checks the path values that RegistryHelper keeps under HKLM\SOFTWARE\<manufacturer>: the
 * application path and a plugin path for each host application. Each test sets a value, reads it
 * back and removes it. A removed or blank value reads as an empty string, not null. Dispose
 * deletes the whole manufacturer key after each test, so values never carry over from one test to
 * the next.
 */
using Installer.Helpers;
using Microsoft.Win32;
using System;
using Xunit;

namespace Installer.Tests
{
    public class PathTests : IDisposable
    {
        const string Manufacturer = "test maker";

        public void Dispose()
        {
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\" + Manufacturer, false);
        }

        [Fact]
        public void ApplicationPath_IsReadWithoutQuotes_AndRemoved()
        {
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\test maker\path tool"))
            {
                // Stored with surrounding quotes, as a command line would hold it; the read must
                // return the path without them.
                key.SetValue("ApplicationPath", "\"/opt/path tool/path tool.exe\"");
            }

            Assert.Equal("/opt/path tool/path tool.exe", RegistryHelper.GetApplicationPath(Manufacturer, "path tool"));

            // After removal the read gives string.Empty, so callers test for an empty string
            // rather than null.
            RegistryHelper.RemoveApplicationPath(Manufacturer, "path tool");

            Assert.Equal(string.Empty, RegistryHelper.GetApplicationPath(Manufacturer, "path tool"));
        }

        [Fact]
        public void CustomPluginPath_IsSetReadAndRemoved()
        {
            RegistryHelper.SetCustomPluginPath(Manufacturer, "plugin tool", "image editor", "/opt/plugins/tool.plugin");

            Assert.Equal("/opt/plugins/tool.plugin", RegistryHelper.GetCustomPluginPath(Manufacturer, "plugin tool", "image editor"));

            RegistryHelper.RemoveCustomPluginPath(Manufacturer, "plugin tool", "image editor");

            Assert.Equal(string.Empty, RegistryHelper.GetCustomPluginPath(Manufacturer, "plugin tool", "image editor"));
        }

        [Fact]
        public void CustomPluginPath_OfWhitespace_CountsAsAbsent()
        {
            // Two spaces are written, yet the read returns string.Empty, so a whitespace-only
            // value counts as absent.
            RegistryHelper.SetCustomPluginPath(Manufacturer, "plugin tool", "image editor", "  ");

            Assert.Equal(string.Empty, RegistryHelper.GetCustomPluginPath(Manufacturer, "plugin tool", "image editor"));
        }
    }
}
