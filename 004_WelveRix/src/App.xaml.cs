using System.Windows;

namespace WelveRix
{
    public partial class App : Application
    {
    }
}
