/*
 * Describes one diagnostics row: a name, a status, free-text information, and a display brush
 * whose colour is chosen from the status.
 */
namespace Plugin.EvbeNor.App.Models
{
    using System.Windows.Media;

    using Plugin.EvbeNor.App.Enums;

    public class DiagnosticsItem
    {
        private readonly System.Windows.Media.Color _red = System.Windows.Media.Color.FromRgb(237, 88, 1);

        private readonly System.Windows.Media.Color _green = System.Windows.Media.Color.FromRgb(112, 185, 108);

        private readonly System.Windows.Media.Color _yellow = System.Windows.Media.Color.FromRgb(255, 168, 0);

        public string Name { get; set; }

        public DiagnosticsStatus Status { get; set; }

        /// <summary>
        /// Success maps to green, Error to red, and every other status to yellow; each read creates
        /// a new brush from the stored RGB colour.
        /// </summary>
        public System.Windows.Media.SolidColorBrush StatusColorBrush => Status switch
        {
            DiagnosticsStatus.Success => new SolidColorBrush(_green),
            DiagnosticsStatus.Error => new SolidColorBrush(_red),
            _ => new SolidColorBrush(_yellow),
        };

        public string Information { get; set; }
    }
}
