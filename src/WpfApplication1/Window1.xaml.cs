using System.Windows;
using System.Windows.Controls;

namespace WpfApplication1
{
    /// <summary>
    /// Interaction logic for Window1.xaml
    /// </summary>
    public partial class Window1 : Window
    {
        /// <summary>
        /// Loads the layout from Window1.xaml, including the OK and Cancel buttons.
        /// </summary>
        public Window1()
        {
            InitializeComponent();
        }
    }
}
