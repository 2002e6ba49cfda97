/*
 * Code-behind that builds the parameter card by loading its XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
namespace RealProtocolSelector.Views
{
    public partial class ParamView : UserControl
    {
        public ParamView()
        {
            InitializeComponent();
        }
    }
}
