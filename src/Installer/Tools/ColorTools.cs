/*
 * Turns a #RRGGBB or #AARRGGBB hex string into a WPF Color, or null when it is not one.
 */
using System.Globalization;
using System.Windows.Media;

namespace RangerInstaller.Installer.Tools
{
    public static class ColorTools
    {
        /// <summary>
        /// Reads #RRGGBB or #AARRGGBB; null when the text is empty or unreadable.
        /// </summary>
        public static Color? Parse(string colorString)
        {
            if (string.IsNullOrEmpty(colorString) || colorString[0] != '#' ||
                (colorString.Length != 7 && colorString.Length != 9) ||
                !uint.TryParse(colorString.Substring(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var value))
            {
                return null;
            }
            // Six digits get full alpha: #336699 parses to 0x336699, which the OR turns into
            // 0xFF336699, so A is 255.
            if (colorString.Length == 7)
                value |= 0xFF000000;
            // Each shift brings one byte to the bottom: alpha from bits 24 to 31, then red, green
            // and blue.
            return Color.FromArgb((byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value);
        }
    }
}
