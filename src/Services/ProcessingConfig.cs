/*
 * Computes the file locations for one processing session. A base temp folder is read from the
 * current user's registry, and a default is written there when none is stored. A session subfolder
 * under it is named from the time of construction. The fixed file names inside that subfolder are
 * the paths the script and processing code hand to AutoCAD.
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace DrawFix.Services
{
    public class ProcessingConfig
    {
        private const string RegistryPath    = @"Software\Garmezo\DrawFix";
        private const string TempFolderKey   = "TempFolder";
        public  const string DefaultTempFolder = @"%TEMP%\Fix";

        /// <summary>Base temp directory loaded from (or created in) the registry.</summary>
        public string BaseTempFolder { get; }

        /// <summary>
        /// Per-session subfolder: BaseTempFolder\yyyyMMddHHmmssfff.
        /// Created once at construction.
        /// </summary>
        public string TempFolder { get; }

        public string TempSourceFile => Path.Combine(TempFolder, "DwgClean_source.dwg");
        public string IntermediateDxf => Path.Combine(TempFolder, "DwgClean.dxf");
        public string FirstFixScript => Path.Combine(TempFolder, "FirstFix.scr");
        public string RecoverScript => Path.Combine(TempFolder, "Recover.scr");
        public string ResultFile => Path.Combine(TempFolder, "result.dwg");

        public ProcessingConfig()
        {
            BaseTempFolder = LoadOrCreateBaseTempFolder();
            // The name has 17 digits, down to milliseconds; only the path is built here, and
            // callers create the directory.
            TempFolder     = Path.Combine(BaseTempFolder, DateTime.Now.ToString("yyyyMMddHHmmssfff"));
        }

        // ─── Registry ─────────────────────────────────────────────────────────

        private string LoadOrCreateBaseTempFolder()
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(RegistryPath);
                // GetValue already expands an expand-string value, and trailing backslashes are
                // trimmed. A blank value or one that is not a string falls through to the default.
                if (key?.GetValue(TempFolderKey) is string saved && !string.IsNullOrWhiteSpace(saved))
                    return Environment.ExpandEnvironmentVariables(saved).TrimEnd('\\');
            }
            catch { }

            try
            {
                using var key = Registry.CurrentUser.CreateSubKey(RegistryPath);
                key.SetValue(TempFolderKey, DefaultTempFolder, RegistryValueKind.ExpandString);
            }
            catch { }

            return Environment.ExpandEnvironmentVariables(DefaultTempFolder);
        }
    }
}
