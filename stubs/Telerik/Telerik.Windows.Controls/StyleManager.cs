// Stand-in for Telerik UI for WPF: the theme attached to a control. The stand-in controls keep the
// plain WPF look; the theme is recorded on the element.
using System.Windows;

namespace Telerik.Windows.Controls
{
    /// <summary>
    /// A named look for the Telerik controls.
    /// </summary>
    public abstract class Theme
    {
        protected Theme(string name)
        {
            this.Name = name;
        }

        public string Name { get; private set; }
    }

    /// <summary>
    /// The Windows 8 look.
    /// </summary>
    public class Windows8Theme : Theme
    {
        public Windows8Theme()
            : base("Windows8")
        {
        }
    }

    /// <summary>
    /// Attaches a <see cref="Theme"/> to an element.
    /// </summary>
    public static class StyleManager
    {
        public static readonly DependencyProperty ThemeProperty =
            DependencyProperty.RegisterAttached("Theme", typeof(Theme), typeof(StyleManager), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits));

        public static void SetTheme(DependencyObject element, Theme value)
        {
            element.SetValue(ThemeProperty, value);
        }
    }
}
