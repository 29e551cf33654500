// Stand-in for the MahApps.Metro library: KidsGuard imports this namespace and uses none of it.
namespace MahApps.Metro.Controls.Dialogs
{
    /// <summary>
    /// Holds the namespace that the window imports.
    /// </summary>
    public static class DialogsPlaceholder
    {
    }
}
