/*
 * Explicit values keep each settings file kind's stored number stable.
 */
namespace solvinor.PdfWriter
{
    public enum PdfSettingsFileType
    {
        Settings = 0, 
        User = 1, 
        RunOnce = 2, 
        Global = 3, 
        Defaults = 4
    }
}
