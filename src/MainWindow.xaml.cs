/*
 * The code-behind only loads the XAML; App assigns the shell as DataContext.
 */
using System.Windows;

namespace SolnoMex;

public partial class MainWindow : Window
{
    public MainWindow() => InitializeComponent();
}
