/*
 * Pairs a display name with a WPF Brush; ToString returns the name, so list controls show it
 * without a template.
 */
using System.Windows.Media;

namespace Telvonex.UI.Components.TestAppCore.ViewModels
{
    class BrushViewModel
    {
        public BrushViewModel(string name, Brush brush)
        {
            this.Name = name;
            this.Brush = brush;
        }

        public string Name { get; }

        public Brush Brush { get; }

        public override string ToString()
        {
            return this.Name;
        }
    }
}
