using System.Windows;
using System.Windows.Controls;

namespace WpfApplication1
{
    /// <summary>
    /// Interaction logic for Page1.xaml
    /// </summary>
    public partial class Page1 : Page
    {
        /// <summary>
        /// Loads the page layout defined in Page1.xaml.
        /// </summary>
        public Page1()
        {
            InitializeComponent();
        }
    }
}
