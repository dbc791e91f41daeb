/*
 * The main window: InitializeComponent loads its XAML, and App supplies MainVM as DataContext.
 */
using System.Windows;

namespace BririVik;

public partial class MainWindow : Window
{
    public MainWindow() => InitializeComponent();
}
