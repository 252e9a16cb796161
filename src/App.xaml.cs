using System.Windows;

namespace Catculator
{
    public partial class App : Application
    {
    }
}
