using System.IO;
using System.Linq;

namespace QuabeNix._PowerShell
{
    public static class PowerShellFileNames
    {
        extension(System.Management.Automation.PowerShell)
        {
            /// <summary>The name of a scanner's script file: its FileName, else its Name made a file name, with .ps1.</summary>
            public static string GenerateFileName(string fileName, string name)
            {
                var file = Path.GetFileName(fileName.AsString().Replace('\\', '/'));
                if (file.IsEmpty())
                {
                    file = new string(name.AsString().Select(item => Path.GetInvalidFileNameChars().Contains(item) || item == '\\' ? '_' : item).ToArray());
                }
                return file.EndsWith(".ps1", System.StringComparison.OrdinalIgnoreCase) ? file : file + ".ps1";
            }
        }
    }
}
