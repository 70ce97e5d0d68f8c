/*
 * Loads and saves the application's user settings under one key in the current user's registry
 * hive. The constructor fills the controls from stored values and keeps each control's default
 * wherever a value is missing, malformed or out of range. The save button validates the text boxes
 * before writing everything back, while the dark-mode checkbox takes effect and is stored at once
 * through App. GetSilentMode reads the same key statically, so the silent flag can be read without
 * creating the page.
 */
namespace DrawFix.Pages;

using Microsoft.Win32;

using System.Windows;
using System.Windows.Controls;

public partial class SettingsPage : UserControl
{
    /// <summary>
    /// All values live under this path in HKEY_CURRENT_USER. Booleans are stored as strings and
    /// numbers as DWORDs.
    /// </summary>
    private const string RegistryPath              = "Software\\Garmezo\\DrawFix";
    private const string DarkModeKey               = "DarkMode";
    private const string SilentModeKey             = "SilentMode";
    private const string SilentToggleVisibilityKey = "SilentToggle";
    private const string TimeoutKey                = "ProcessingTimeout";
    private const string MaxConcurrentKey          = "MaxConcurrentFiles";

    private const int MaxConcurrentDefault = 5;
    private const int MaxConcurrentMin     = 1;
    private const int MaxConcurrentMax     = 20;

    public SettingsPage()
    {
        InitializeComponent();
        LoadSettings();
    }

    private void LoadSettings()
    {
        try
        {
            // OpenSubKey returns null when the key has never been created, which the else branch
            // handles. Any registry exception ends loading and hides the silent option.
            using var key = Registry.CurrentUser.OpenSubKey(RegistryPath);
            if (key != null)
            {
                // bool.TryParse accepts "True" and "False" in any letter case, which matches what
                // bool.ToString writes on save.
                if (key.GetValue(DarkModeKey) is string darkModeValue &&
                    bool.TryParse(darkModeValue, out bool isDarkMode))
                {
                    DarkModeCheckBox.IsChecked = isDarkMode;
                    DarkModeCheckBox.Content = isDarkMode ? "Switch To Light Theme" : "Switch To Dark Theme";
                }

                var timeoutValue = key.GetValue(TimeoutKey);
                // The timeout is shown without a range check; the 60–1200 bound is applied only
                // when saving.
                if (timeoutValue != null && int.TryParse(timeoutValue.ToString(), out int timeout))
                {
                    TimeoutTextBox.Text = timeout.ToString();
                }

                var maxConcurrentValue = key.GetValue(MaxConcurrentKey);
                // A stored count outside 1–20 is ignored, which leaves the box's default text in
                // place.
                if (maxConcurrentValue != null &&
                    int.TryParse(maxConcurrentValue.ToString(), out int maxConcurrent) &&
                    maxConcurrent >= MaxConcurrentMin && maxConcurrent <= MaxConcurrentMax)
                {
                    MaxConcurrentTextBox.Text = maxConcurrent.ToString();
                }

                // The silent checkbox is shown only when SilentToggle is stored as true. In every
                // other case it stays collapsed and its stored value is not loaded.
                if (key.GetValue(SilentToggleVisibilityKey) is string visibilityValue &&
                    bool.TryParse(visibilityValue, out bool shouldShow) &&
                    shouldShow)
                {
                    SilentModeCheckBox.Visibility = Visibility.Visible;
                    if (key.GetValue(SilentModeKey) is string silentModeValue &&
                        bool.TryParse(silentModeValue, out bool isSilent))
                    {
                        SilentModeCheckBox.IsChecked = isSilent;
                    }
                }
                else
                {
                    SilentModeCheckBox.Visibility = Visibility.Collapsed;
                }
            }
            else
            {
                SilentModeCheckBox.Visibility = Visibility.Collapsed;
            }
        }
        catch
        {
            SilentModeCheckBox.Visibility = Visibility.Collapsed;
        }
    }

    private void DarkModeCheckBox_Checked(object sender, RoutedEventArgs e)
    {
        DarkModeCheckBox.Content = "Switch To Light Theme";
        App.ApplyTheme(true);
        App.SaveDarkModeToRegistry(true);
    }

    private void DarkModeCheckBox_Unchecked(object sender, RoutedEventArgs e)
    {
        DarkModeCheckBox.Content = "Switch To Dark Theme";
        App.ApplyTheme(false);
        App.SaveDarkModeToRegistry(false);
    }

    /// <summary>
    /// Follows the same rules as loading. The stored silent flag counts only when the toggle is
    /// enabled and both values parse; otherwise the result is true, including when the registry
    /// can't be read.
    /// </summary>
    public static bool GetSilentMode()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RegistryPath);
            if (key != null)
            {
                if (key.GetValue(SilentToggleVisibilityKey) is string visibilityValue &&
                    bool.TryParse(visibilityValue, out bool shouldShow) &&
                    shouldShow)
                {
                    if (key.GetValue(SilentModeKey) is string silentModeValue &&
                        bool.TryParse(silentModeValue, out bool isSilent))
                    {
                        return isSilent;
                    }
                }
            }
        }
        catch { }

        return true; // Default to silent mode
    }

    private void MaxConcurrentUp_Click(object sender, RoutedEventArgs e)
    {
        // Non-numeric text leaves the box unchanged. The value stops at 20 going up and at 1 going
        // down.
        if (int.TryParse(MaxConcurrentTextBox.Text, out int val) && val < MaxConcurrentMax)
            MaxConcurrentTextBox.Text = (val + 1).ToString();
    }

    private void MaxConcurrentDown_Click(object sender, RoutedEventArgs e)
    {
        if (int.TryParse(MaxConcurrentTextBox.Text, out int val) && val > MaxConcurrentMin)
            MaxConcurrentTextBox.Text = (val - 1).ToString();
    }

    private void SaveSettingsButton_Click(object sender, RoutedEventArgs e)
    {
        // An invalid timeout stops the save with a warning, and nothing is written.
        if (!int.TryParse(TimeoutTextBox.Text, out int timeout) || timeout < 60 || timeout > 1200)
        {
            MessageBox.Show("Processing timeout must be a number between 60 and 1200 seconds.",
                          "Invalid Input", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Unlike the timeout, a bad concurrency count does not block saving; it is reset to 5 in
        // the box and stored as 5.
        if (!int.TryParse(MaxConcurrentTextBox.Text, out int maxConcurrent) ||
            maxConcurrent < MaxConcurrentMin || maxConcurrent > MaxConcurrentMax)
        {
            MaxConcurrentTextBox.Text = MaxConcurrentDefault.ToString();
            maxConcurrent = MaxConcurrentDefault;
        }

        try
        {
            // CreateSubKey opens the key or creates it, so saving also works before any settings
            // exist. Any failure shows an error and skips the success message.
            using var key = Registry.CurrentUser.CreateSubKey(RegistryPath);
            bool isDarkMode = DarkModeCheckBox.IsChecked ?? false;
            // An indeterminate silent checkbox is saved as true, matching GetSilentMode's default,
            // and the value is written even while the checkbox is hidden.
            bool isSilent = SilentModeCheckBox.IsChecked ?? true;

            key.SetValue(DarkModeKey,         isDarkMode.ToString(),   RegistryValueKind.String);
            key.SetValue(SilentModeKey,       isSilent.ToString(),     RegistryValueKind.String);
            key.SetValue(TimeoutKey,          timeout,                 RegistryValueKind.DWord);
            key.SetValue(MaxConcurrentKey,    maxConcurrent,           RegistryValueKind.DWord);
        }
        catch
        {
            MessageBox.Show("Failed to save settings to registry.",
                          "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        MessageBox.Show($"Settings saved successfully!\nDark Mode: {(DarkModeCheckBox.IsChecked ?? false ? "Enabled" : "Disabled")}\nTimeout: {timeout} seconds",
                      "Settings Saved", MessageBoxButton.OK, MessageBoxImage.Information);
    }
}
