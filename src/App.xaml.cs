using System.Windows;

namespace BralaRo
{
    /// <summary>
    /// Interaction logic for App.xaml. Inizializzazione APP WINDOWS da WPF.
    /// </summary>
    public partial class App : Application
    {

    }

}
