using System.Windows.Media;

namespace Telreria.TechClient
{
    public static class ColorExtensions
    {
        /// <summary>
        /// A WPF brush of the same color, alpha included.
        /// </summary>
        public static SolidColorBrush ToBrush(this System.Drawing.Color color)
        {
            return new SolidColorBrush(Color.FromArgb(color.A, color.R, color.G, color.B));
        }
    }
}
