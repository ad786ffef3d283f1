namespace AutoUpdater{
     public partial class App : System.Windows.Application {
     }
}
