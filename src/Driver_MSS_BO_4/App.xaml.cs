using System.Windows;

namespace Driver_MSS_BO_4
{
    /// <summary>
    /// Lógica interna para App.xaml
    /// </summary>
    public partial class App : Application
    {
    }
}
