// Stand-in for the MahApps.Metro library: a button with a title.
namespace MahApps.Metro.Controls
{
    using System.Windows.Controls;

    /// <summary>
    /// A button whose title is shown as its content.
    /// </summary>
    public class Tile : Button
    {
        public string Title
        {
            get
            {
                return Content as string;
            }
            set
            {
                Content = value;
            }
        }

        public int TiltFactor { get; set; }
    }
}
