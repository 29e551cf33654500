// Stand-in for the MahApps.Metro library: a plain toggle button.
namespace MahApps.Metro.Controls
{
    using System.Windows.Controls.Primitives;

    /// <summary>
    /// An on/off switch; here a plain toggle button.
    /// </summary>
    public class HorizontalToggleSwitch : ToggleButton
    {
    }
}
