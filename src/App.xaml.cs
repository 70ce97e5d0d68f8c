using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;

namespace DrawFix;

/// <summary>
/// Main application class. Handles theme management, logging setup, and global resources.
/// </summary>
public partial class App : System.Windows.Application
{
    /// <summary>
    /// Sent as the last segment of the usage file name, so every build reports under its own name.
    /// </summary>
    public const string AppVersion = "5.0.2";

    private const string RegistryPath = @"Software\Garmezo\DrawFix";
    private const string DarkModeKey = "DarkMode";

    /// <summary>
    /// The order matters: the usage count is bumped and reported before the license check. A run
    /// that ends at the license prompt is still counted.
    /// </summary>
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Increment application usage counter
        int usage = IncrementUsage();

        // Report usage to FTP server in the background
        Task.Run(() => UploadUsageToFtp(usage));

        // Check license
        if (!CheckLicense())
        {
            // Returning here skips the history folder and theme setup, which are only needed when
            // the app keeps running.
            Shutdown();
            return;
        }

        // Pre-create the history folder at startup (silent)
        Services.LoggingService.EnsureHistoryFolder();

        // Apply saved theme
        LoadTheme();
    }

    /// <summary>
    /// Checks if the license value in registry is below 50.
    /// Returns true if the license is valid (license value &lt; 50).
    /// </summary>
    private static bool CheckLicense()
    {
        // Any registry failure falls through to the license message, so an unreadable key counts
        // as unlicensed.
        try
        {
            using RegistryKey? scanKey = Registry.CurrentUser.OpenSubKey(@"Software\Scan");
            if (scanKey is not null)
            {
                object? runValue = scanKey.GetValue("Run");
                // A missing or unparsable value maps to 50, which fails the "< 50" test below. For
                // example, "12" passes and "abc" does not.
                int runInt = runValue switch
                {
                    int i => i,
                    long l => (int)l,
                    string s when int.TryParse(s, out int parsed) => parsed,
                    _ => 50
                };

                if (runInt < 50) return true;
            }
        }
        catch { }

        MessageBox.Show(
            "This program is intended for \"Sylerix\" clients only.\n\nPlease contact the developer to obtain a license.",
            "License", MessageBoxButton.OK, MessageBoxImage.Warning);

        return false;
    }

    /// <summary>
    /// Increments the Usage counter in the registry and returns the new value.
    /// </summary>
    private static int IncrementUsage()
    {
        // Returns 0 on any registry failure. The background report then sends "Usage: 0".
        try
        {
            using RegistryKey? key = Registry.CurrentUser.CreateSubKey(RegistryPath);

            // The value is stored as a DWORD, but int, long and numeric-string forms are also read
            // so that hand-edited values still count.
            int currentUsage = 0;
            object? value = key.GetValue("Usage");
            if (value is int i) currentUsage = i;
            else if (value is long l) currentUsage = (int)l;
            else if (value is string s && int.TryParse(s, out int parsed)) currentUsage = parsed;

            int newUsage = currentUsage + 1;
            // Written back as a DWORD, so the next read takes the int branch.
            key.SetValue("Usage", newUsage, RegistryValueKind.DWord);

            return newUsage;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Uploads a small usage file to the FTP server.
    /// File name format: {license}-{machinename}-{username}-{version}.txt
    /// File content: Usage: {usage}
    /// License is read from the registry.
    /// If license is missing, it defaults to "nolic".
    /// Silently ignores exceptions to keep the app responsive offline.
    /// </summary>
    private static void UploadUsageToFtp(int usage)
    {
        // Runs on a thread-pool thread. Nothing here touches WPF objects, and every failure is
        // swallowed so startup never waits on the network.
        try
        {
            string machineName = Environment.MachineName;
            string userName = Environment.UserName;

            // Check license from registry
            string? license = null;
            try
            {
                using RegistryKey? sylerixKey = Registry.CurrentUser.OpenSubKey(@"Software\Garmezo\Sylerix");
                string? licenseValue = sylerixKey?.GetValue("License") as string;
                // An empty string is treated the same as a missing value and falls back to
                // "nolic".
                if (!string.IsNullOrEmpty(licenseValue)) license = licenseValue;
            }
            catch { }

            // If no license found, use "nolic"
            string prefix = license ?? "nolic";

            // Machine and user names go into the remote file name unescaped. Each machine, user
            // and version pair maps to one file, and STOR overwrites it with the latest count.
            string fileName = $"{prefix}-{machineName}-{userName}-{AppVersion}.txt";
            string content = $"Usage: {usage}";

            // Build FTP request
            System.Net.FtpWebRequest request = (System.Net.FtpWebRequest)System.Net.WebRequest.Create(
                "ftp://usage.example/Sylerix/DrawFix/" + fileName);

            request.Method = "STOR";
            request.Credentials = new System.Net.NetworkCredential("FTP_USER", "FTP_PASSWORD");
            // ASCII transfer mode, which suits the short text payload.
            request.UseBinary = false;
            request.UsePassive = true;
            request.KeepAlive = false;
            request.Timeout = 10000; // 10 seconds

            // Write content
            byte[] contentBytes = System.Text.Encoding.UTF8.GetBytes(content);
            // Set before the request stream is opened so the upload length is known in advance.
            request.ContentLength = contentBytes.Length;

            using (Stream requestStream = request.GetRequestStream())
            {
                requestStream.Write(contentBytes, 0, contentBytes.Length);
            }

            using System.Net.FtpWebResponse response = (System.Net.FtpWebResponse)request.GetResponse();
            // Just need to check it doesn't throw
        }
        catch
        {
            // Silently fail - app must remain usable offline
        }
    }

    /// <summary>
    /// Called when the application is exiting.
    /// </summary>
    protected override void OnExit(ExitEventArgs e)
    {
        // Kill any processes that might still be running
        Services.FileProcessingService.KillProcessesStatic();

        // Clean up temp files
        Services.FileProcessingService.CleanupTempFilesStatic();

        // Process and temp-file cleanup run before the base exit handling.
        base.OnExit(e);
    }

    /// <summary>
    /// Loads the theme from registry.
    /// </summary>
    private void LoadTheme()
    {
        bool isDarkMode = GetDarkModeFromRegistry();
        ApplyTheme(isDarkMode);
    }

    /// <summary>
    /// Gets the dark mode setting from registry.
    /// </summary>
    private bool GetDarkModeFromRegistry()
    {
        try
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(RegistryPath);
            if (key is not null)
            {
                // The theme is stored as the string "True" or "False" (see
                // SaveDarkModeToRegistry). Any other type or text falls back to light mode.
                string? value = key.GetValue(DarkModeKey) as string;
                if (value is not null && bool.TryParse(value, out bool isDarkMode))
                    return isDarkMode;
            }
        }
        catch { }

        return false;
    }

    /// <summary>
    /// Applies the theme (dark or light mode) to the application.
    /// </summary>
    public static void ApplyTheme(bool isDarkMode)
    {
        // Every brush is replaced on each call. Controls bound through DynamicResource pick up the
        // new theme without a restart.
        System.Windows.Media.Color bgColor, textColor, headerBg, sidebarBg, borderColor, buttonBg, buttonHover, actionButtonBg;

        if (isDarkMode)
        {
            // Dark mode colors - black background
            bgColor = System.Windows.Media.Color.FromRgb(0, 0, 0);              // #000000 Black
            textColor = System.Windows.Media.Color.FromRgb(255, 255, 255);      // #FFFFFF White
            headerBg = System.Windows.Media.Color.FromRgb(0, 0, 0);             // #000000 Black
            sidebarBg = System.Windows.Media.Color.FromRgb(0, 0, 0);            // #000000 Black
            borderColor = System.Windows.Media.Color.FromRgb(60, 60, 60);       // #3C3C3C Dark Gray
            buttonBg = System.Windows.Media.Color.FromRgb(60, 60, 60);          // #3C3C3C Gray
            buttonHover = System.Windows.Media.Color.FromRgb(135, 206, 235);    // #87CEEB Light Blue
            actionButtonBg = System.Windows.Media.Color.FromRgb(60, 60, 60);    // #3C3C3C Gray
        }
        else
        {
            // Light mode colors - white background
            bgColor = System.Windows.Media.Color.FromRgb(255, 255, 255);        // #FFFFFF White
            textColor = System.Windows.Media.Color.FromRgb(0, 0, 0);            // #000000 Black
            headerBg = System.Windows.Media.Color.FromRgb(255, 255, 255);       // #FFFFFF White
            sidebarBg = System.Windows.Media.Color.FromRgb(255, 255, 255);      // #FFFFFF White
            borderColor = System.Windows.Media.Color.FromRgb(204, 204, 204);    // #CCCCCC Gray
            buttonBg = System.Windows.Media.Color.FromRgb(222, 222, 222);       // #DEDEDE Light Gray
            buttonHover = System.Windows.Media.Color.FromRgb(172, 224, 245);    // #ACE0F5 Light Blue
            // Alpha 127 out of 255 gives roughly 50% opacity.
            actionButtonBg = System.Windows.Media.Color.FromArgb(127, 245, 245, 245); // 50% opacity #F5F5F5
        }

        // Update resources
        Current.Resources["BackgroundBrush"] = new System.Windows.Media.SolidColorBrush(bgColor);
        Current.Resources["HeaderBackgroundBrush"] = new System.Windows.Media.SolidColorBrush(headerBg);
        Current.Resources["SidebarBackgroundBrush"] = new System.Windows.Media.SolidColorBrush(sidebarBg);
        Current.Resources["TextBrush"] = new System.Windows.Media.SolidColorBrush(textColor);
        Current.Resources["BorderBrush"] = new System.Windows.Media.SolidColorBrush(borderColor);
        Current.Resources["ButtonBackgroundBrush"] = new System.Windows.Media.SolidColorBrush(buttonBg);
        // Inactive buttons share the normal button colour, but as a separate key so MainWindow can
        // swap a button between the inactive and hover keys.
        Current.Resources["ButtonInactiveBrush"] = new System.Windows.Media.SolidColorBrush(buttonBg);
        Current.Resources["ButtonHoverBrush"] = new System.Windows.Media.SolidColorBrush(buttonHover);
        Current.Resources["ActionButtonBackgroundBrush"] = new System.Windows.Media.SolidColorBrush(actionButtonBg);
    }

    /// <summary>
    /// Saves the dark mode setting to registry.
    /// </summary>
    public static void SaveDarkModeToRegistry(bool isDarkMode)
    {
        try
        {
            using RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryPath);
            // Saved as bool.ToString() so GetDarkModeFromRegistry can read it back with
            // bool.TryParse.
            key.SetValue(DarkModeKey, isDarkMode.ToString(), RegistryValueKind.String);
        }
        catch { }
    }
}
