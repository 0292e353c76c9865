using System.Windows;

namespace NorbeDor.WaspSensorsFound
{
    public partial class App : Application
    {
    }
}
