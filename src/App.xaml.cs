namespace AiObrada;

public partial class App : System.Windows.Application
{
}
