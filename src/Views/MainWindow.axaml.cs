/*
 * Code-behind that builds the main window by loading its XAML markup.
 */
using Avalonia.Controls;

namespace RealProtocolSelector.Views
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }
    }
}
