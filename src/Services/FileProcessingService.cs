/*
 * Cleans a drawing by running it through AutoCAD's console on a copy and, on success, putting the
 * result beside the original, which is kept as a .bak file. ProcessFileAsync drives the flow. It
 * builds a per-call temp folder from ProcessingConfig, copies the input there, has
 * ScriptGenerationService write a script and runs accoreconsole.exe. Success is judged only by
 * whether the result drawing appears. If it does not, one recovery pass runs Acad.exe with a
 * recover script and then repeats the console run. A static set of active temp folders, guarded by
 * a lock and shared by all instances, lets stale-folder cleanup spare sessions still in progress,
 * and the class also keeps the timeout and concurrency limit in the current user's registry and
 * can switch two AutoCAD profile settings off and back on.
 */
using System;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Threading.Tasks;
using Microsoft.Win32;
using System.Collections.Generic;

namespace DrawFix.Services
{
    public class FileProcessingService
    {
        /// <summary>
        /// Release year of the first AutoCAD install found, or null when none is found; null makes
        /// IsAutoCADAvailable false, so every processing call fails early.
        /// </summary>
        private string _autoCADYear;
        private string _acorePath;
        private string _acadPath;
        private readonly ScriptGenerationService _scriptService = new();
        /// <summary>
        /// Wait limit in milliseconds for both the console and the Acad.exe runs; 120000 is two
        /// minutes, and the constructor replaces it with any valid saved value.
        /// </summary>
        private int _timeoutMs = 120000;
        private const string RegistryPath = @"Software\Garmezo\DrawFix";
        private const string TimeoutKey = "ProcessingTimeout";

        // ─── Per-file temp folder tracking ───────────────────────────────────
        private static readonly HashSet<string> _activeTempFolders = new();
        /// <summary>
        /// Guards _activeTempFolders, which is static and so shared by every instance and every
        /// concurrent ProcessFileAsync call in this process; a folder stays in the set from its
        /// creation until CleanupTempFiles.
        /// </summary>
        private static readonly object _foldersLock = new();

        /// <summary>
        /// Each new instance probes the install folders and reads the saved timeout again.
        /// </summary>
        public FileProcessingService()
        {
            InitializeAutoCAD();
            LoadTimeout();
        }

        /// <summary>
        /// Both executable paths are set only when a year is found, so otherwise they stay null
        /// together with _autoCADYear.
        /// </summary>
        private void InitializeAutoCAD()
        {
            _autoCADYear = FindAutoCADYear();
            if (_autoCADYear != null)
            {
                _acorePath = $@"C:\Program Files\Autodesk\AutoCAD {_autoCADYear}\accoreconsole.exe";
                _acadPath  = $@"C:\Program Files\Autodesk\AutoCAD {_autoCADYear}\Acad.exe";
            }
        }

        private string FindAutoCADYear()
        {
            int currentYear = DateTime.Now.Year;
            // Checks 2020 up to the year after the current one in ascending order and returns the
            // lowest year whose install folder exists, so with several releases installed the
            // oldest is used; only the folder is tested, not the executables in it.
            foreach (int year in Enumerable.Range(2020, currentYear - 2020 + 2))
            {
                if (Directory.Exists($@"C:\Program Files\Autodesk\AutoCAD {year}"))
                    return year.ToString();
            }
            return null;
        }

        private void LoadTimeout()
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(RegistryPath);
                var value = key?.GetValue(TimeoutKey);
                // The value is read as text and parsed, so both a string and a DWORD entry work; a
                // missing key, text that does not parse or any registry error keeps the current
                // value. Example: a stored 300 gives 300000 ms.
                if (value != null && int.TryParse(value.ToString(), out int seconds))
                    _timeoutMs = seconds * 1000;
            }
            catch { }
        }

        public void SetTimeout(int seconds)
        {
            // The new limit applies in memory even if saving fails; it is stored in seconds, the
            // unit LoadTimeout reads back.
            _timeoutMs = seconds * 1000;
            try
            {
                using var key = Registry.CurrentUser.CreateSubKey(RegistryPath);
                key.SetValue(TimeoutKey, seconds);
            }
            catch { }
        }
        /// <summary>
        /// Only the install folder was checked, so a missing executable shows up later as a start
        /// failure in the run methods.
        /// </summary>
        public bool IsAutoCADAvailable => _autoCADYear != null && _acorePath != null;

        /// <summary>
        /// Returns true only when the result drawing was produced and moved into place; failures
        /// are reported through progress, not thrown. silentMode picks a hidden console run or a
        /// visible command window.
        /// </summary>
        public async Task<bool> ProcessFileAsync(string inputFile,
            IProgress<string> progress = null, bool silentMode = true)
        {
            if (!IsAutoCADAvailable)
            {
                ReportProgress(progress, "✗ Error: AutoCAD not found");
                return false;
            }

            // Each call gets its own timestamped temp folder
            var config         = new ProcessingConfig();
            // Taken before any file is moved; it names the .dwg and .bak written next to the
            // input.
            var sourceFileName = Path.GetFileNameWithoutExtension(inputFile);
            var resultFile     = config.ResultFile;

            try
            {
                try
                {
                    Directory.CreateDirectory(config.TempFolder);
                    // Registering right after creation, and before CleanupOldSessionFolders runs,
                    // keeps that cleanup from treating this folder as orphaned and deleting it.
                    lock (_foldersLock) { _activeTempFolders.Add(config.TempFolder); }
                }
                catch (Exception setupException)
                {
                    // Add is reached only after the directory exists, so this early return leaves
                    // nothing to unregister.
                    ReportProgress(progress, "✗ Error: Cannot create temp directory — " + setupException.Message);
                    return false;
                }

                // Remove orphaned session folders, but never touch active ones
                CleanupOldSessionFolders(config);

                ReportProgress(progress, "Copying file to temporary folder...");
                // Processing works on a copy, so the original stays untouched until FinalizeFile
                // renames it.
                File.Copy(inputFile, config.TempSourceFile, overwrite: true);
                ReportProgress(progress, GetTimestamp());
                ReportProgress(progress, "Processing file...");

                _scriptService.CreatePrimaryScript(config, resultFile);
                ReportProgress(progress, "Process started, waiting for completion...");

                // The console's own success flag is not used; only the presence of the result file
                // decides the outcome, here and after recovery.
                await RunAcoreConsole(config.FirstFixScript, progress, silentMode, config);

                if (File.Exists(resultFile))
                    return await FinalizeFile(inputFile, sourceFileName, resultFile, config, progress, "✓ Processing complete.");

                // Recovery path
                ReportProgress(progress, "✗ Result not created. Running recovery...");
                // The recover script opens the temp source copy with RECOVER and saves over it, so
                // the retry below processes the recovered drawing. The primary script is written
                // again before the retry, with the same result path.
                KillCerDialog();
                _scriptService.CreateRecoverScript(config);
                // RunAcad's result is not checked, so the retry runs even if Acad.exe failed or
                // timed out.
                await RunAcad(config.RecoverScript, progress);
                ReportProgress(progress, "Retrying after recovery...");
                _scriptService.CreatePrimaryScript(config, resultFile);
                await RunAcoreConsole(config.FirstFixScript, progress, silentMode, config);

                if (File.Exists(resultFile))
                    return await FinalizeFile(inputFile, sourceFileName, resultFile, config,
                        progress, "✓ Processing complete (with recovery).");

                ReportProgress(progress, "✗ Error: Result file not created.");
                KillCerDialog();
                // Failure paths also delete the session folder and leave the input file as it was.
                CleanupTempFiles(config);
                return false;
            }
            catch (Exception ex)
            {
                ReportProgress(progress, "✗ Error: " + ex.Message);
                KillCerDialog();
                CleanupTempFiles(config);
                return false;
            }
        }

        /// <summary>
        /// Any old .bak is removed, the input is renamed to .bak and the result is copied to the
        /// .dwg name. Example: for plan.dwg the folder ends with plan.bak holding the original and
        /// a new plan.dwg. An exception from any step reaches ProcessFileAsync's catch.
        /// </summary>
        private async Task<bool> FinalizeFile(string inputFile, string sourceFileName, string resultFile,
            ProcessingConfig config, IProgress<string> progress, string successMessage)
        {
            ReportProgress(progress, successMessage);
            var parentFolder = Path.GetDirectoryName(inputFile);
            var bakPath      = Path.Combine(parentFolder, sourceFileName + ".bak");
            var dwgPath      = Path.Combine(parentFolder, sourceFileName + ".dwg");
            if (File.Exists(bakPath)) File.Delete(bakPath);
            File.Move(inputFile, bakPath);
            // The copy does not overwrite. For a .dwg input this works because the rename has just
            // freed that name; for an input with another extension, an existing .dwg of the same
            // name makes the copy throw.
            File.Copy(resultFile, dwgPath);
            ReportProgress(progress, "✓ Saved: " + dwgPath);
            ReportProgress(progress, "✓ Backup: " + bakPath);
            KillCerDialog();
            CleanupTempFiles(config);
            await Task.Delay(200);
            return true;
        }

        /// <summary>
        /// Runs accoreconsole.exe on the temp source copy with the given script (/i names the
        /// drawing, /s the script), inside the session folder. It returns true only for exit code
        /// 0; a failed start, a timeout or an exception returns false after a progress message.
        /// </summary>
        private async Task<bool> RunAcoreConsole(string scriptPath, IProgress<string> progress,
            bool silentMode, ProcessingConfig config)
        {
            try
            {
                ProcessStartInfo startInfo;
                if (silentMode)
                {
                    startInfo = new ProcessStartInfo
                    {
                        FileName               = _acorePath,
                        Arguments              = $"/i \"{config.TempSourceFile}\" /s \"{scriptPath}\"",
                        UseShellExecute        = false,
                        RedirectStandardOutput = false,
                        RedirectStandardError  = false,
                        CreateNoWindow         = true,
                        WorkingDirectory       = config.TempFolder
                    };
                }
                else
                {
                    // With /k the window stays open after the console ends, so cmd.exe exits only
                    // when the user closes it or the timeout kills it, and the exit code checked
                    // below is cmd.exe's. The extra quotes around the whole command are needed
                    // because cmd removes the first and last quote of the /k text.
                    startInfo = new ProcessStartInfo
                    {
                        FileName         = "cmd.exe",
                        Arguments        = $"/k \"\"{_acorePath}\" /i \"{config.TempSourceFile}\" /s \"{scriptPath}\"\"",
                        UseShellExecute  = true,
                        CreateNoWindow   = false,
                        WorkingDirectory = config.TempFolder
                    };
                }

                using var process = Process.Start(startInfo);
                if (process == null)
                {
                    ReportProgress(progress, "✗ Error: Failed to start accoreconsole.exe");
                    return false;
                }

                // WaitForExit blocks, so it runs on a thread-pool thread and the caller's thread
                // stays free while waiting up to _timeoutMs.
                if (!await Task.Run(() => process.WaitForExit(_timeoutMs)))
                {
                    // The whole tree is killed, so in visible mode the console that cmd.exe started
                    // ends with it.
                    process.Kill(entireProcessTree: true);
                    ReportProgress(progress, "✗ Error: Process timeout");
                    return false;
                }
                await Task.Delay(500);

                ReportProgress(progress, $"{GetTimestamp()} Console exited (code: {process.ExitCode})");
                return process.ExitCode == 0;
            }
            catch (Exception ex)
            {
                ReportProgress(progress, "✗ Error: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Starts Acad.exe hidden with /nologo and the script passed through /b, and waits up to
        /// the same timeout. Unlike RunAcoreConsole, it returns true for any exit code and on
        /// timeout kills only the process itself, not its children.
        /// </summary>
        private async Task<bool> RunAcad(string scriptPath, IProgress<string> progress)
        {
            try
            {
                var startInfo = new ProcessStartInfo
                {
                    FileName               = _acadPath,
                    Arguments              = "/nologo /b \"" + scriptPath + "\"",
                    UseShellExecute        = false,
                    RedirectStandardOutput = false,
                    RedirectStandardError  = false,
                    CreateNoWindow         = true
                };

                using var process = Process.Start(startInfo);
                if (process == null)
                {
                    ReportProgress(progress, "✗ Error: Failed to start Acad.exe");
                    return false;
                }

                if (!await Task.Run(() => process.WaitForExit(_timeoutMs)))
                {
                    process.Kill();
                    ReportProgress(progress, "✗ Error: Acad.exe timeout");
                    return false;
                }
                await Task.Delay(500);

                ReportProgress(progress, $"{GetTimestamp()} Acad.exe exited (code: {process.ExitCode})");
                return true;
            }
            catch (Exception ex)
            {
                ReportProgress(progress, "✗ Error: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Kills every running process with that name, not only the ones this service started.
        /// </summary>
        private static void KillCerDialog() => KillByName("cer_dialog");

        // cleans only this session's folder
        private static void CleanupTempFiles(ProcessingConfig config)
        {
            // The folder is unregistered before deleting, so it loses protection even if the
            // delete fails; a folder left behind that way is removed by a later
            // CleanupOldSessionFolders.
            lock (_foldersLock) { _activeTempFolders.Remove(config.TempFolder); }
            if (!Directory.Exists(config.TempFolder)) return;
            try { Directory.Delete(config.TempFolder, recursive: true); } catch { }
        }

        // deletes timestamp folders that are not owned by any active processing session
        private static void CleanupOldSessionFolders(ProcessingConfig config)
        {
            if (!Directory.Exists(config.BaseTempFolder)) return;
            string[] active;
            // The active set is copied under the lock and the lock is released before the slow
            // deletes. Each subfolder of the base folder that is not in the copy is deleted,
            // compared case-insensitively; folders that fail to delete are skipped.
            lock (_foldersLock) { active = _activeTempFolders.ToArray(); }
            foreach (var dir in Directory.GetDirectories(config.BaseTempFolder))
            {
                if (!Array.Exists(active, a => string.Equals(a, dir, StringComparison.OrdinalIgnoreCase)))
                    try { Directory.Delete(dir, recursive: true); } catch { }
            }
        }

        // deletes all session folders under the base temp folder
        public static void CleanupTempFilesStatic()
        {
            // Unlike CleanupOldSessionFolders it ignores the active set, so calling it while a
            // file is being processed deletes that session's folder too. Building a
            // ProcessingConfig here can also write the default temp folder to the registry.
            var config = new ProcessingConfig();
            if (!Directory.Exists(config.BaseTempFolder)) return;
            foreach (var dir in Directory.GetDirectories(config.BaseTempFolder))
            {
                try { Directory.Delete(dir, recursive: true); } catch { }
            }
        }

        public static void KillProcessesStatic()
        {
            // accoreconsole is matched by name, so console instances started by other programs are
            // ended as well.
            KillByName("cer_dialog");
            KillByName("accoreconsole");
        }

        private static void KillByName(string name)
        {
            try
            {
                // The try wraps the whole loop, so one failing Kill skips the remaining processes
                // of that name.
                foreach (var p in Process.GetProcessesByName(name))
                    p.Kill();
            }
            catch { }
        }

        public static int GetMaxConcurrentFiles()
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(RegistryPath);
                var value = key?.GetValue("MaxConcurrentFiles");
                // A stored value of 1 or more is capped at 20, so 50 gives 20 and 3 gives 3; zero,
                // a negative number or text that does not parse gives 5. The default is written
                // only when no value exists, so an invalid stored value is left as it is.
                if (value != null && int.TryParse(value.ToString(), out int limit) && limit >= 1)
                    return Math.Min(limit, 20);
            }
            catch { }
            try
            {
                using var key = Registry.CurrentUser.CreateSubKey(RegistryPath);
                if (key.GetValue("MaxConcurrentFiles") == null)
                    key.SetValue("MaxConcurrentFiles", 5);
            }
            catch { }
            return 5;
        }

        /// <summary>
        /// Registry paths where this instance changed a value from 1 to 0, so RestoreAutomaticPub
        /// sets back exactly those. They belong to the instance, so the same instance must make
        /// both calls.
        /// </summary>
        private readonly List<string> _changedAutoPubPaths  = new List<string>();
        private readonly List<string> _changedFileDialogPaths = new List<string>();

        /// <summary>
        /// Walks every release and product key under the current user's AutoCAD branch. It turns
        /// AUTOMATICPUB off in each profile's General key and FileDialog off in
        /// FixedProfile\General Configuration, and records each change. The records are cleared
        /// first, so restore before calling again or the earlier changes can no longer be undone.
        /// </summary>
        public void DisableAutomaticPub()
        {
            _changedAutoPubPaths.Clear();
            _changedFileDialogPaths.Clear();
            // Any registry error silently ends the whole walk; changes made before it stay
            // recorded and can still be restored.
            try
            {
                using var baseKey = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Autodesk\AutoCAD");
                if (baseKey == null) return;
                foreach (var name in baseKey.GetSubKeyNames())
                {
                    using var levelKey = baseKey.OpenSubKey(name);
                    if (levelKey == null) continue;
                    foreach (var sub in levelKey.GetSubKeyNames())
                    {
                        using var profilesKey = levelKey.OpenSubKey(sub + @"\Profiles");
                        if (profilesKey != null)
                        {
                            foreach (var p in profilesKey.GetSubKeyNames())
                            {
                                var generalPath = $@"SOFTWARE\Autodesk\AutoCAD\{name}\{sub}\Profiles\{p}\General";
                                using var general = Registry.CurrentUser.OpenSubKey(generalPath, writable: true);
                                if (general == null) continue;
                                var val = general.GetValue("AUTOMATICPUB");
                                // Only DWORD values equal to 1 are changed, because GetValue
                                // returns those as int; values that are 0, missing or of another
                                // type are left alone and not recorded.
                                if (val is int raw && raw == 1)
                                {
                                    general.SetValue("AUTOMATICPUB", 0, RegistryValueKind.DWord);
                                    _changedAutoPubPaths.Add(generalPath);
                                }
                            }
                        }

                        var fixedPath = $@"SOFTWARE\Autodesk\AutoCAD\{name}\{sub}\FixedProfile\General Configuration";
                        using var fixedGeneral = Registry.CurrentUser.OpenSubKey(fixedPath, writable: true);
                        if (fixedGeneral != null)
                        {
                            var val = fixedGeneral.GetValue("FileDialog");
                            if (val is int raw && raw == 1)
                            {
                                fixedGeneral.SetValue("FileDialog", 0, RegistryValueKind.DWord);
                                _changedFileDialogPaths.Add(fixedPath);
                            }
                        }
                    }
                }
            }
            catch { }
        }

        public void RestoreAutomaticPub()
        {
            // Only recorded paths are set back to 1, so settings that were already 0 before
            // DisableAutomaticPub stay 0; a key deleted in between is skipped by the null check.
            foreach (var path in _changedAutoPubPaths)
            {
                try
                {
                    using var key = Registry.CurrentUser.OpenSubKey(path, writable: true);
                    key?.SetValue("AUTOMATICPUB", 1, RegistryValueKind.DWord);
                }
                catch { }
            }
            _changedAutoPubPaths.Clear();

            foreach (var path in _changedFileDialogPaths)
            {
                try
                {
                    using var key = Registry.CurrentUser.OpenSubKey(path, writable: true);
                    key?.SetValue("FileDialog", 1, RegistryValueKind.DWord);
                }
                catch { }
            }
            _changedFileDialogPaths.Clear();
        }

        public void Cleanup() { }

        private string GetTimestamp() => $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}]";

        /// <summary>
        /// With a null progress the message is dropped.
        /// </summary>
        private void ReportProgress(IProgress<string> progress, string message)
            => progress?.Report(message);
    }
}
