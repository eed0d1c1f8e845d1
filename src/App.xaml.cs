using System.Windows;

namespace CyriNia;

public partial class App : Application
{
}
