/*
 * Window whose code-behind does nothing beyond loading its XAML.
 */
using System.Windows;

namespace BasicScheduling.Desktop.Views;

public partial class DataTableWindow : System.Windows.Window
{
    public DataTableWindow()
    {
        InitializeComponent();
    }
}
