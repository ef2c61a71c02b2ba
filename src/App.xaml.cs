using System.Windows;
using System.Security.Principal;
using System.Windows.Controls;

namespace S4HD_Installer
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
    }

}
