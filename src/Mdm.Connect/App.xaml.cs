namespace Mdm.Dock;

public partial class App : System.Windows.Application;
