using System.Windows;

namespace BrickWizard
{
    public partial class App : Application
    {
    }
}
