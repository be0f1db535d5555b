namespace Driver_Dashboard {

    /// <summary>
    /// App
    /// </summary>
    public partial class App : System.Windows.Application {
    }
}
