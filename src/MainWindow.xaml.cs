/*
 * Hosts the sidebar navigation: each sidebar button swaps a page into ContentArea and highlights
 * itself through SetActiveButton. The window's last bounds are saved to the registry when it
 * closes and restored when it loads, under the same key App uses for its theme and usage values.
 * The header doubles as a drag handle, and custom buttons minimize, maximize or close the window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DrawFix.Pages;
using Microsoft.Win32;

namespace DrawFix;

/// <summary>
/// Main window with header, sidebar navigation, and content area.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Window bounds live beside App's DarkMode and Usage values under this key, stored as one
    /// "left,top,width,height" string.
    /// </summary>
    private const string RegistryPath = @"Software\Garmezo\DrawFix";
    private const string PositionKey = "Position";

    // Cached page instances
    private readonly CleanPage _cleanPage = new();
    /// <summary>
    /// The Clean and Xref pages are created once and reused, so their state survives switching away
    /// and back. History, Help, About and Settings are rebuilt on every click.
    /// </summary>
    private readonly XrefPage _xrefPage = new();

    public MainWindow()
    {
        InitializeComponent();
        Loaded += MainWindow_Loaded;
        Closing += MainWindow_Closing;
    }

    private void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // Bounds are restored before the first page is shown. If nothing valid is stored, the XAML
        // defaults stay.
        RestoreWindowPosition();
        // Set initial content
        ContentArea.Content = _cleanPage;
        SetActiveButton(CleanButton);
    }

    private void RestoreWindowPosition()
    {
        try
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(RegistryPath);
            string? posValue = key?.GetValue(PositionKey) as string;
            if (posValue is not null)
            {
                string[] parts = posValue.Split(',');
                // All four numbers must parse or nothing is applied, so a damaged value never
                // leaves the window half-moved.
                if (parts.Length == 4 &&
                    double.TryParse(parts[0], System.Globalization.CultureInfo.InvariantCulture, out double left) &&
                    double.TryParse(parts[1], System.Globalization.CultureInfo.InvariantCulture, out double top) &&
                    double.TryParse(parts[2], System.Globalization.CultureInfo.InvariantCulture, out double width) &&
                    double.TryParse(parts[3], System.Globalization.CultureInfo.InvariantCulture, out double height))
                {
                    Left = left;
                    Top = top;
                    Width = width;
                    Height = height;
                    WindowState = WindowState.Normal;
                }
            }
        }
        catch { }
    }

    private void MainWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        SaveWindowPosition();
    }

    private void SaveWindowPosition()
    {
        try
        {
            // Invariant formatting keeps the decimal point a '.', so a culture using ',' for
            // decimals cannot add extra parts to the split. For example, 100.5,20,800,600 still
            // splits into four parts.
            string posValue = FormattableString.Invariant($"{Left},{Top},{Width},{Height}");
            using RegistryKey? key = Registry.CurrentUser.CreateSubKey(RegistryPath);
            key?.SetValue(PositionKey, posValue, RegistryValueKind.String);
        }
        catch { }
    }

    private void SetActiveButton(Button activeButton)
    {
        // Reset all buttons to ButtonInactive
        var buttons = new[] { CleanButton, HistoryButton, XrefButton, HelpButton, AboutButton, SettingsButton };
        foreach (var btn in buttons)
        {
            // A resource reference, not a fixed brush, lets App.ApplyTheme recolour these buttons
            // when it replaces the brushes in Current.Resources.
            btn.SetResourceReference(Control.BackgroundProperty, "ButtonInactiveBrush");
        }

        // Set active button color
        activeButton.SetResourceReference(Control.BackgroundProperty, "ButtonHoverBrush");
    }

    private void CleanButton_Click(object sender, RoutedEventArgs e)
    {
        ContentArea.Content = _cleanPage;
        SetActiveButton(CleanButton);
    }

    private void HistoryButton_Click(object sender, RoutedEventArgs e)
    {
        ContentArea.Content = new HistoryPage();
        SetActiveButton(HistoryButton);
    }

    private void XrefButton_Click(object sender, RoutedEventArgs e)
    {
        ContentArea.Content = _xrefPage;
        SetActiveButton(XrefButton);
    }

    private void HelpButton_Click(object sender, RoutedEventArgs e)
    {
        ContentArea.Content = new HelpPage();
        SetActiveButton(HelpButton);
    }

    private void AboutButton_Click(object sender, RoutedEventArgs e)
    {
        ContentArea.Content = new AboutPage();
        SetActiveButton(AboutButton);
    }

    private void SettingsButton_Click(object sender, RoutedEventArgs e)
    {
        ContentArea.Content = new SettingsPage();
        SetActiveButton(SettingsButton);
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove only works while the left button is held, which this MouseLeftButtonDown
        // handler ensures.
        DragMove();
    }

    private void MinimizeButton_Click(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }

    private void MaximizeButton_Click(object sender, RoutedEventArgs e)
    {
        // Toggles the window: maximized goes back to Normal, and Normal or Minimized goes to
        // Maximized.
        WindowState = WindowState == WindowState.Maximized
            ? WindowState.Normal
            : WindowState.Maximized;
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
