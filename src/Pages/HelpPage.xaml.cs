/*
 * Code-behind for a help view that only loads its XAML.
 */
using System.Windows.Controls;

namespace DrawFix.Pages
{
    public partial class HelpPage : UserControl
    {
        public HelpPage()
        {
            InitializeComponent();
        }
    }
}
