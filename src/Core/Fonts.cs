/*
 * Shared WPF font families. The first three resolve fonts embedded under Assets/Fonts through the
 * pack URI base, each falling back to the families listed after its commas; Mono names installed
 * system fonts only.
 */
using System.Windows.Media;
using FontFamily = System.Windows.Media.FontFamily;

namespace NordeTra
{
    public static class Fonts
    {
        // pack:// is the only addressing form every view and theme dictionary share.
        private static readonly Uri Base = new("pack://application:,,,/");
        public static readonly FontFamily Inter = new(Base, "./Assets/Fonts/#Inter, Segoe UI");
        public static readonly FontFamily InterMedium = new(Base, "./Assets/Fonts/#Inter Medium, ./Assets/Fonts/#Inter, Segoe UI");
        public static readonly FontFamily Serif = new(Base, "./Assets/Fonts/#Instrument Serif, Georgia");
        public static readonly FontFamily Mono = new("Cascadia Mono, Consolas");
    }
}
