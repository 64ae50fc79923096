using System.Windows;

namespace BigAssistant
{
    public partial class App : Application
    {
    }
}
