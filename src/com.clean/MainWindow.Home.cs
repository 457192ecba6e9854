namespace ValvoLor;

public partial class MainWindow
{
}
