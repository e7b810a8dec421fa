using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace TowerDefense.Engine;

/// <summary>
/// The built-in 5x7 pixel font. Each glyph is seven rows of five bits, written as seven hex bytes
/// (bit 4 is the leftmost column). Lowercase letters are drawn as uppercase; unknown characters as
/// '?'.
/// </summary>
internal static class PixelFont
{
    public const int GlyphWidth = 5, GlyphHeight = 7, Advance = 6, LineHeight = 10;

    private const string Characters = " !\"#$%&'()*+,-./0123456789:;<=>?@ABCDEFGHIJKLMNOPQRSTUVWXYZ[\\]^_`{|}~";

    private static readonly string[] Rows =
    [
        "00000000000000", "04040404040004", "0A0A0A00000000", "0A0A1F0A1F0A0A", // space ! " #
        "040F140E051E04", "18190204081303", "0C12140815120D", "0C040800000000", // $ % & '
        "02040808080402", "08040202020408", "0004150E150400", "0004041F040400", // ( ) * +
        "000000000C0408", "0000001F000000", "00000000000C0C", "00010204081000", // , - . /
        "0E11131519110E", "040C040404040E", "0E11010204081F", "1F02040201110E", // 0 1 2 3
        "02060A121F0202", "1F101E0101110E", "0608101E11110E", "1F010204080808", // 4 5 6 7
        "0E11110E11110E", "0E11110F01020C", "000C0C000C0C00", "000C0C000C0408", // 8 9 : ;
        "02040810080402", "00001F001F0000", "08040201020408", "0E110102040004", // < = > ?
        "0E11010D15150E", "0E1111111F1111", "1E11111E11111E", "0E11101010110E", // @ A B C
        "1C12111111121C", "1F10101E10101F", "1F10101E101010", "0E11101711110F", // D E F G
        "1111111F111111", "0E04040404040E", "0702020202120C", "11121418141211", // H I J K
        "1010101010101F", "111B1515111111", "11111915131111", "0E11111111110E", // L M N O
        "1E11111E101010", "0E11111115120D", "1E11111E141211", "0F10100E01011E", // P Q R S
        "1F040404040404", "1111111111110E", "11111111110A04", "1111111515150A", // T U V W
        "11110A040A1111", "1111110A040404", "1F01020408101F", "0E08080808080E", // X Y Z [
        "00100804020100", "0E02020202020E", "040A1100000000", "0000000000001F", // \ ] ^ _
        "08040200000000", "02040408040402", "04040404040404", "08040402040408", // ` { | }
        "00000815020000", // ~
    ];

    /// <summary>The column of a character's glyph in the atlas.</summary>
    public static int Index(char c)
    {
        var index = Characters.IndexOf(char.ToUpperInvariant(c));
        return index >= 0 ? index : Characters.IndexOf('?');
    }

    /// <summary>All glyphs in one row, each in a cell Advance * scale wide, blown up by scale.</summary>
    public static Texture2D Atlas(GraphicsDevice device, int scale)
    {
        int width = Characters.Length * Advance * scale, height = GlyphHeight * scale;
        var pixels = new Color[width * height];
        for (var glyph = 0; glyph < Characters.Length; glyph++)
            for (var row = 0; row < GlyphHeight; row++)
            {
                var bits = Convert.ToInt32(Rows[glyph].Substring(row * 2, 2), 16);
                for (var column = 0; column < GlyphWidth; column++)
                {
                    if ((bits & (0x10 >> column)) == 0) continue;
                    for (var dy = 0; dy < scale; dy++)
                        for (var dx = 0; dx < scale; dx++)
                            pixels[(row * scale + dy) * width + (glyph * Advance + column) * scale + dx] = Color.White;
                }
            }
        var texture = new Texture2D(device, width, height);
        texture.SetData(pixels);
        return texture;
    }
}
