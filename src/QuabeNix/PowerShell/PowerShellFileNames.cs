using System.IO;
using System.Linq;

namespace QuabeNix._PowerShell
{
    public static class PowerShellFileNames
    {
        extension(System.Management.Automation.PowerShell)
        {
            /// <summary>
            /// The name of a scanner's script file in the current directory: the file part of its FileName, else its Name,
            /// with characters that Windows file names can't hold and ' (which ends the quoted path in the script) as _, and .ps1.
            /// </summary>
            public static string GenerateFileName(string fileName, string name)
            {
                var file = Path.GetFileName(fileName.AsString().Replace('\\', '/')).IfEmpty(name.AsString());
                file = new string(file.Select(item => item < ' ' || "\"<>|:*?\\/'".Contains(item) ? '_' : item).ToArray());
                return file.EndsWith(".ps1", System.StringComparison.OrdinalIgnoreCase) ? file : file + ".ps1";
            }
        }
    }
}
