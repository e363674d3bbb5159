/*
 * Turns a mod name into a stable placeholder colour and initials. The name's hash modulo 360 picks
 * a hue, which is converted to a hex colour at saturation 0.55 and lightness 0.45.
 */
using System;
using System.Globalization;

namespace CydeLia.Launcher.Helpers;

public static class ModPageVisual
{
    public static string GetColor(string name)
    {
        return HslToHex(Hash(name) % 360, 0.55, 0.45);
    }

    public static string GetInitials(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return "??";

        string[] words = name.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        // Two or more words give the first letter of each of the first two, so "better combat"
        // gives "BC". A single word gives its first two letters, so "forest" gives "FO", or one
        // letter if that is all it has.
        if (words.Length >= 2)
            return $"{char.ToUpperInvariant(words[0][0])}{char.ToUpperInvariant(words[1][0])}";

        string first = words[0];
        return (first.Length >= 2 ? first[..2] : first).ToUpperInvariant();
    }

    private static uint Hash(string value)
    {
        // FNV-1a, so a mod keeps its colour between launches and between machines.
        uint hash = 2166136261;
        foreach (char c in value)
        {
            hash ^= c;
            hash *= 16777619;
        }
        return hash;
    }

    private static string HslToHex(double h, double s, double l)
    {
        // Standard HSL-to-RGB conversion. With s 0.55 and l 0.45, the chroma c is 0.495 and the
        // offset m is 0.2025.
        double c = (1 - Math.Abs((2 * l) - 1)) * s;
        double x = c * (1 - Math.Abs((h / 60 % 2) - 1));
        double m = l - (c / 2);
        var (r, g, b) = h switch
        {
            < 60 => (c, x, 0d),
            < 120 => (x, c, 0d),
            < 180 => (0d, c, x),
            < 240 => (0d, x, c),
            < 300 => (x, 0d, c),
            _ => (c, 0d, x),
        };

        int red = (int)Math.Round((r + m) * 255);
        int green = (int)Math.Round((g + m) * 255);
        int blue = (int)Math.Round((b + m) * 255);
        return string.Create(CultureInfo.InvariantCulture, $"#{red:x2}{green:x2}{blue:x2}");
    }
}
