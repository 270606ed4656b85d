using System.Security;
using System.Security.Permissions;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization.Formatters;
using Microsoft.Win32;
using System.ComponentModel.Design.Serialization;
using System.Drawing.Design;

namespace solvinor.PdfWriter
{
    /// <summary>
    /// The values are explicit, so reordering the members leaves their numbers unchanged.
    /// </summary>
    public enum PdfSettingsFileType
    {
        Settings = 0, 
        User = 1, 
        RunOnce = 2, 
        Global = 3, 
        Defaults = 4
    }
}
