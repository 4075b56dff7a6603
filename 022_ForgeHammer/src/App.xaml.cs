namespace Forge.Hammer;

/// <summary>
/// Entry point for the Hammer desktop application.
/// </summary>
public partial class App : System.Windows.Application;
