using System.Windows;

namespace CALLABEX
{
    /// <summary>
    /// CALLABEXUser's start: opens Window1 (StartupUri in App.xaml).
    /// </summary>
    public partial class App : Application
    {
    }
}
