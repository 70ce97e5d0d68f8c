/*
 * Lists the external-reference paths a drawing names. It runs accoreconsole.exe on the drawing
 * with a generated AutoLISP script that writes the paths to a text file in a new session folder,
 * then reads that file back. The constructor picks the console path, and GetXrefsAsync writes the
 * script, runs the console and parses the output. The folder is removed afterwards in every case.
 */
using System;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace DrawFix.Services
{
    /// <summary>
    /// Runs a temporary accoreconsole script to list all xref file names in a DWG.
    /// Uses open, write-line, close, tblnext and logand.
    /// No 'load' — fully self-contained.
    /// </summary>
    public class XrefService
    {
        private readonly string _acorePath;
        /// <summary>
        /// Thirty seconds per console run, separate from the registry timeout used by
        /// FileProcessingService.
        /// </summary>
        private const int TimeoutMs = 30000;

        public XrefService()
        {
            int currentYear = DateTime.Now.Year;
            // Same year range as FileProcessingService, but here the executable itself must exist,
            // and the lowest matching year wins.
            foreach (int year in Enumerable.Range(2020, currentYear - 2020 + 2))
            {
                string candidate = $@"C:\Program Files\Autodesk\AutoCAD {year}\accoreconsole.exe";
                if (File.Exists(candidate)) { _acorePath = candidate; return; }
            }
        }

        public bool IsAutoCADAvailable => _acorePath != null;

        public async Task<List<string>> GetXrefsAsync(string dwgFile)
        {
            // An empty list, never null, comes back when no console is installed, the output file
            // is missing or anything throws, so those cases look the same as a drawing without
            // xrefs.
            if (_acorePath == null) return new List<string>();

            var config = new ProcessingConfig();
            try
            {
                Directory.CreateDirectory(config.TempFolder);

                string xrefListPath = Path.Combine(config.TempFolder, "xref_list.txt");
                string scriptPath   = Path.Combine(config.TempFolder, "ListXrefs.scr");

                WriteScript(scriptPath, xrefListPath);
                // The drawing is opened where it is, not copied. The console's exit code and any
                // timeout are not checked; only the output file matters.
                await RunAcoreConsole(dwgFile, scriptPath, config.TempFolder);

                if (!File.Exists(xrefListPath)) return new List<string>();

                // Each line is trimmed and blank lines are dropped, while duplicates and the
                // written order are kept.
                return File.ReadAllLines(xrefListPath, System.Text.Encoding.Default)
                    .Select(l => l.Trim())
                    .Where(l => l.Length > 0)
                    .ToList();
            }
            catch { return new List<string>(); }
            finally { try { Directory.Delete(config.TempFolder, true); } catch { } }
        }

        private static void WriteScript(string scriptPath, string xrefListPath)
        {
            // Backslashes are doubled because AutoLISP strings treat a backslash as an escape
            // character.
            string escPath = xrefListPath.Replace("\\", "\\\\");
            // tblnext with 'T' = rewind and return first entry.
            // Returns NIL when table is exhausted — stops the loop.
            string script =
                "(defun DrawFix:ListXrefs (outPath / f bt flags fname)\n" +
                "  (setq f (open outPath \"w\"))\n" +
                "  (if f\n" +
                "    (progn\n" +
                "      (setq bt (tblnext \"BLOCK\" T))\n" +
                "      (while bt\n" +
                "        (setq flags (cdr (assoc 70 bt)))\n" +
                "        (if (and flags (> (logand flags 12) 0))\n" +
                "          (progn\n" +
                "            (setq fname (cdr (assoc 1 bt)))\n" +
                "            (if (and fname (/= fname \"\"))\n" +
                "              (write-line fname f))))\n" +
                "        (setq bt (tblnext \"BLOCK\")))\n" +
                "      (close f))))\n" +
                "(DrawFix:ListXrefs \"" + escPath + "\")\n" +
                "QUIT\nY";

            // The script keeps BLOCK entries whose group 70 flags have either bit of 12 set and
            // writes their non-empty group 1 value, one per line, then ends with QUIT answered by
            // Y.
            File.WriteAllText(scriptPath, script, System.Text.Encoding.Default);
        }

        private async Task RunAcoreConsole(string dwgFile, string scriptPath, string workDir)
        {
            var psi = new ProcessStartInfo
            {
                FileName         = _acorePath,
                Arguments        = $"/i \"{dwgFile}\" /s \"{scriptPath}\"",
                UseShellExecute  = false,
                RedirectStandardOutput = false,
                RedirectStandardError  = false,
                CreateNoWindow   = true,
                WorkingDirectory = workDir
            };

            using var process = Process.Start(psi);
            if (process == null) return;
            // On timeout the process is killed and the method returns normally, leaving
            // GetXrefsAsync to find no output or only part of it.
            if (!await Task.Run(() => process.WaitForExit(TimeoutMs)))
            {
                try { process.Kill(); } catch { }
            }
        }
    }
}
