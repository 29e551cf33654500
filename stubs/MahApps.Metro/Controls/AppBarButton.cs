// Stand-in for the MahApps.Metro library: a plain button.
namespace MahApps.Metro.Controls
{
    using System.Windows.Controls;

    /// <summary>
    /// A tool-bar button; here a plain button.
    /// </summary>
    public class AppBarButton : Button
    {
    }
}
