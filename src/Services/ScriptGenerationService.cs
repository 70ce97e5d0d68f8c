/*
 * Writes the AutoCAD script files into a session folder. The primary script cleans up and audits
 * the drawing, then saves it under the result path. The recover script repairs the temp source
 * copy in place and quits.
 */
using System.IO;

namespace DrawFix.Services
{
    public class ScriptGenerationService
    {
        public void CreatePrimaryScript(ProcessingConfig config, string resultFilePath)
        {
            // SAVE on its own line takes the quoted result path on the next line as its answer.
            // TILEMODE is saved, set to 1 for the audit and the save, and then restored.
            var script = @"
(repeat 4  (command ""-PURGE"" ""A"" ""*"" ""N""))
(princ ""First script started..."")
(command ""-PURGE"" ""R"" ""*"" ""N"")
(setq OldTileMode (getvar ""TILEMODE""))
(setvar ""TILEMODE"" 1)
(command ""AUDIT"" ""Y"")
SAVE
""" + resultFilePath + @"""
(command ""._TILEMODE"" OldTileMode)
(setvar ""FILEDIA"" 1)
(princ ""First script completed."")
";
            File.WriteAllText(config.FirstFixScript, script, System.Text.Encoding.Default);
        }

        public void CreateRecoverScript(ProcessingConfig config)
        {
            string sourcePath = config.TempSourceFile;

            var script =
                $"(princ \"\\n AutoCAD RECOVER Script ...\")\n" +
                $"._RECOVER\n" +
                $"\"{sourcePath}\"\n" +
                $"QSAVE\n" +
                $"SAVE\n" +
                $"\"{sourcePath}\"\n" +
                $"(princ \"AutoCAD Recover Script Completed.\")\n" +
                $"QUIT\n" +
                $"Y\n";

            File.WriteAllText(config.RecoverScript, script, System.Text.Encoding.Default);
        }
    }
}
