/*
 * Checks RegistryHelper.IsNetFrameworkInstalled by writing a Release value under the framework
 * setup key in HKLM and comparing it with minimum versions. Each test writes its own value, and
 * Dispose deletes the key tree after each test, so no test relies on another test's key or on what
 * the machine already had.
 */
using Installer.Helpers;
using Microsoft.Win32;
using System;
using Xunit;

namespace Installer.Tests
{
    /// <summary>
    /// Mono's registry has no .NET Framework setup key, so these tests own it.
    /// </summary>
    public class FrameworkTests : IDisposable
    {
        const string FullKeyName = @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full";

        public void Dispose()
        {
            // false keeps the delete quiet when the key is already gone, as it is after the
            // missing-key test.
            Registry.LocalMachine.DeleteSubKeyTree(FullKeyName, false);
        }

        static void SetRelease(int release)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(FullKeyName))
            {
                key.SetValue("Release", release, RegistryValueKind.DWord);
            }
        }

        [Fact]
        public void IsNetFrameworkInstalled_ComparesReleaseWithVersionMinimum()
        {
            // The asserts pin 461808 as the lowest Release that counts as 4.7.2: it passes 4.7.2
            // but not 4.8, while one below, 461807, fails 4.7.2 yet passes 4.7.1.
            SetRelease(461808);
            Assert.True(RegistryHelper.IsNetFrameworkInstalled(new Version(4, 7, 2)));
            Assert.False(RegistryHelper.IsNetFrameworkInstalled(new Version(4, 8)));

            SetRelease(461807);
            Assert.False(RegistryHelper.IsNetFrameworkInstalled(new Version(4, 7, 2)));
            Assert.True(RegistryHelper.IsNetFrameworkInstalled(new Version(4, 7, 1)));
        }

        [Fact]
        public void IsNetFrameworkInstalled_WithoutKey_IsFalse()
        {
            // Removed here so the check runs with no setup key at all, which must count as not
            // installed.
            Registry.LocalMachine.DeleteSubKeyTree(FullKeyName, false);

            Assert.False(RegistryHelper.IsNetFrameworkInstalled(new Version(4, 5)));
        }
    }
}
