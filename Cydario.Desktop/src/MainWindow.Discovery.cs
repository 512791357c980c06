namespace Cydario.Desktop
{
public partial class MainWindow
{
}
}
