using System;

namespace Installer.Helpers
{
    public static class ApplicationHelper
    {
        /// <summary>
        /// The version that the text holds, e.g. "2.1.0" gives 2.1.0. Null, empty or other text
        /// gives 0.0.
        /// </summary>
        public static Version GetVersion(string value)
        {
            return Version.TryParse(value, out var version) ? version : new Version();
        }
    }
}
