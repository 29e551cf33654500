// Stand-in for the MahApps.Metro library: a plain WPF window.
namespace MahApps.Metro.Controls
{
    using System.Windows;

    /// <summary>
    /// The styled window; here a plain window.
    /// </summary>
    public class MetroWindow : Window
    {
    }
}
