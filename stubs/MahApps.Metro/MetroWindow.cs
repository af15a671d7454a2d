// Stand-in for the MahApps.Metro library, which the NuGet registry reachable here does not serve:
// MetroWindow is a plain WPF Window, without the library's styling.
namespace MahApps.Metro.Controls
{
    using System.Windows;

    public class MetroWindow : Window
    {
    }
}
