using System.Windows;

namespace HEICConverter.App;

public partial class App : Application
{
}
