/*
 * Lets the user pick a DWG file and lists the external references that XrefService reads from it.
 * The service is created once per page and queried on each click. The click handler checks that
 * AutoCAD is available before showing the dialog, so a missing install is reported without any
 * file prompt.
 */
using System.Windows;
using System.Windows.Controls;
using DrawFix.Services;

namespace DrawFix.Pages
{
    public partial class XrefPage : UserControl
    {
        private readonly XrefService _xrefService = new();

        public XrefPage()
        {
            InitializeComponent();
        }

        private async void SelectFileButton_Click(object sender, RoutedEventArgs e)
        {
            if (!_xrefService.IsAutoCADAvailable)
            {
                StatusText.Text = "AutoCAD not found.";
                return;
            }

            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "DWG Files (*.dwg)|*.dwg|All Files (*.*)|*.*",
                Title = "Select DWG file"
            };
            if (dialog.ShowDialog() != true) return;

            // The button stays disabled while the read is awaited, so a second click cannot start
            // an overlapping read that adds to the same list.
            SelectFileButton.IsEnabled = false;
            XrefList.Items.Clear();
            StatusText.Text = "Reading xrefs of " + dialog.FileName + "...";
            var xrefs = await _xrefService.GetXrefsAsync(dialog.FileName);
            StatusText.Text = $"{dialog.FileName}: {xrefs.Count} xref(s)";
            // A placeholder line keeps an empty result visible in the list, instead of an empty
            // box.
            if (xrefs.Count == 0) XrefList.Items.Add("(no xrefs found)");
            foreach (var xref in xrefs) XrefList.Items.Add(xref);
            SelectFileButton.IsEnabled = true;
        }
    }
}
