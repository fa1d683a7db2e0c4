using System.Drawing;

namespace Installer.DataModels
{
    /// <summary>
    /// A file association with its own ProgID and icon, beside the application's main one.
    /// </summary>
    public class CustomFileAssotiationDataModel
    {
        public string CustomAssotiationName { get; set; }
        public string[] Extentions { get; set; }
        public Icon Icon { get; set; }
    }
}
