// Stand-in for the MaterialDesignThemes and MaterialDesignColors packages: the theme holds its settings, adds no brushes.
using System.Windows;

namespace MaterialDesignColors
{
    // The code picks colours by number only.
    public enum PrimaryColor { }
    public enum SecondaryColor { }
}

namespace MaterialDesignThemes.Wpf
{
    using MaterialDesignColors;

    public enum BaseTheme { Light, Dark }

    public class BundledTheme : ResourceDictionary
    {
        public BaseTheme BaseTheme { get; set; }
        public PrimaryColor PrimaryColor { get; set; }
        public SecondaryColor SecondaryColor { get; set; }
    }
}
