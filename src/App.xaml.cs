using System.Security.Cryptography;
using System.Windows;
using System.Windows.Threading;

namespace FlexNetWatcher
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    { }
}
