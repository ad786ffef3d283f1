/*
 * Code-behind for a WPF window; it only loads its XAML-defined content.
 */
namespace AutoUpdater{
     public partial class MainWindow : System.Windows.Window {
          public MainWindow() {
               InitializeComponent();
          }
     }
}
