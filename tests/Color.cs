// Test stand-in for WPF's System.Windows.Media.Color, which PasswordStrengthProvider returns.
namespace System.Windows.Media
{
    public struct Color
    {
        public byte A, R, G, B;
        public static Color FromArgb(byte a, byte r, byte g, byte b) => new Color { A = a, R = r, G = g, B = b };
    }
}
