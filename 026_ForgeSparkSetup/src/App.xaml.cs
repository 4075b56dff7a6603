using System.Windows;

namespace Forge.Spark.Setup;

public partial class App : Application
{
}
