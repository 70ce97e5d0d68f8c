/*
 * Code-behind for the About page; it only loads the content defined in XAML.
 */
using System.Windows.Controls;

namespace DrawFix.Pages
{
    public partial class AboutPage : UserControl
    {
        public AboutPage()
        {
            InitializeComponent();
        }
    }
}
