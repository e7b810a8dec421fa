using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace TowerDefense.Engine;

/// <summary>
/// Immediate-mode drawing on one SpriteBatch: shapes, the built-in pixel font, sprites and
/// widgets that answer clicks. Draw between Begin() and End() once per frame; Begin also reads the
/// mouse for that frame. Coordinates are shifted by Origin.
/// </summary>
public sealed class PixelCanvas : IDisposable
{
    private static readonly Color Ink = new(229, 220, 198);
    private static readonly Color Gold = new(201, 168, 112);
    private static readonly Color Danger = new(214, 132, 116);
    private static readonly Color Edge = new(55, 69, 69);
    private static readonly Color Surface = new(14, 18, 20);

    private readonly GraphicsDevice device;
    private readonly SpriteBatch batch;
    private readonly Texture2D pixel;
    private readonly Texture2D ellipse;
    private readonly Dictionary<int, Texture2D> fonts = [];
    private MouseState previous, current;
    private Point pressedAt;

    /// <summary>Art is loaded from artFolder when that folder exists; otherwise Art stays null.</summary>
    public PixelCanvas(GraphicsDevice device, string? artFolder = null)
    {
        this.device = device;
        batch = new SpriteBatch(device);
        pixel = new Texture2D(device, 1, 1);
        pixel.SetData([Color.White]);
        ellipse = SoftEllipse(device, 64, 32);
        if (artFolder is not null && Directory.Exists(artFolder)) Art = new ArtLibrary(device, artFolder);
    }

    public ArtLibrary? Art { get; }

    /// <summary>Added to every position drawn; Pointer and clicks are measured from it.</summary>
    public Point Origin { get; set; }

    /// <summary>While false, widgets still draw but report no clicks.</summary>
    public bool InputEnabled { get; set; } = true;

    /// <summary>The mouse in canvas coordinates (screen position minus Origin).</summary>
    public Point Pointer => current.Position - Origin;

    /// <summary>Reads the mouse for this frame and starts the batch.</summary>
    public void Begin()
    {
        previous = current;
        current = Mouse.GetState();
        if (current.LeftButton == ButtonState.Pressed && previous.LeftButton == ButtonState.Released) pressedAt = current.Position;
        batch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.LinearClamp);
    }

    public void End() => batch.End();

    public void Fill(int x, int y, int width, int height, Color color)
    {
        if (width > 0 && height > 0) batch.Draw(pixel, new Rectangle(x + Origin.X, y + Origin.Y, width, height), color);
    }

    /// <summary>A filled rectangle, the same as Fill.</summary>
    public void Rectangle(int x, int y, int width, int height, Color color) => Fill(x, y, width, height, color);

    public void Line(Vector2 from, Vector2 to, Color color, int thickness = 1)
    {
        var along = to - from;
        batch.Draw(pixel, from + Origin.ToVector2(), null, color, MathF.Atan2(along.Y, along.X), new Vector2(0, 0.5f), new Vector2(along.Length(), thickness), SpriteEffects.None, 0);
    }

    /// <summary>A dark backing with a one-pixel border; strong panels are opaque with a gold border.</summary>
    public void Panel(int x, int y, int width, int height, bool strong = false)
    {
        Fill(x, y, width, height, Surface * (strong ? 1f : 0.92f));
        Outline(x, y, width, height, strong ? Gold : Edge);
    }

    /// <summary>Stretches the art "ui/{name}.png" over the area; false when there is no such art.</summary>
    public bool Frame(string name, Rectangle area)
    {
        if (Art?.Sprite($"ui/{name}.png", area.Height) is not { } texture) return false;
        Draw(texture, area, null, SpriteEffects.None);
        return true;
    }

    /// <summary>A soft dark ellipse centred on the foot point.</summary>
    public void Shadow(Vector2 foot, float width, float height, float alpha = 0.4f) =>
        batch.Draw(ellipse, foot + Origin.ToVector2(), null, Color.Black * alpha, 0, new Vector2(ellipse.Width, ellipse.Height) / 2, new Vector2(width / ellipse.Width, height / ellipse.Height), SpriteEffects.None, 0);

    /// <summary>
    /// The texture standing on its foot point (bottom centre). Art faces left as drawn; faceRight
    /// mirrors it.
    /// </summary>
    public void Sprite(Texture2D texture, Vector2 foot, float scale = 1, Color? tint = null, bool faceRight = false) =>
        batch.Draw(texture, foot + Origin.ToVector2(), null, tint ?? Color.White, 0, new Vector2(texture.Width / 2f, texture.Height), scale, faceRight ? SpriteEffects.FlipHorizontally : SpriteEffects.None, 0);

    public void Draw(Texture2D texture, Rectangle destination, Rectangle? source, SpriteEffects effects) =>
        batch.Draw(texture, new Rectangle(destination.X + Origin.X, destination.Y + Origin.Y, destination.Width, destination.Height), source, Color.White, 0, Vector2.Zero, effects, 0);

    /// <summary>The texture centred on position, scaled and rotated (radians) about its centre.</summary>
    public void Draw(Texture2D texture, Vector2 position, Vector2 scale, float rotation) =>
        batch.Draw(texture, position + Origin.ToVector2(), null, Color.White, rotation, new Vector2(texture.Width, texture.Height) / 2, scale, SpriteEffects.None, 0);

    /// <summary>
    /// Pixel-font text, 6 * scale pixels a character and 10 * scale a line. '\n' starts a new line;
    /// width (in characters) wraps lines at spaces; each line is cut at maxChars. Interactive text
    /// dims while InputEnabled is false.
    /// </summary>
    public void Text(string? text, int x, int y, Color? color = null, int scale = 1, int maxChars = int.MaxValue, bool interactive = false, int width = int.MaxValue)
    {
        if (string.IsNullOrEmpty(text)) return;
        scale = Math.Max(1, scale);
        var tint = (color ?? Ink) * (interactive && !InputEnabled ? 0.5f : 1f);
        var font = Font(scale);
        var top = y;
        foreach (var line in Lines(text, Math.Max(1, width)))
        {
            var shown = line.Length > maxChars ? line[..Math.Max(0, maxChars)] : line;
            for (var i = 0; i < shown.Length; i++)
            {
                if (shown[i] == ' ') continue;
                var cell = new Rectangle(PixelFont.Index(shown[i]) * PixelFont.Advance * scale, 0, PixelFont.Advance * scale, PixelFont.GlyphHeight * scale);
                batch.Draw(font, new Vector2(x + i * PixelFont.Advance * scale + Origin.X, top + Origin.Y), cell, tint);
            }
            top += PixelFont.LineHeight * scale;
        }
    }

    /// <summary>One line of text kept inside width pixels: the scale shrinks (not below 1), then the text is cut.</summary>
    public void TextWithin(string? text, int x, int y, Color color, int scale, int width)
    {
        if (string.IsNullOrEmpty(text)) return;
        var fitted = Math.Max(1, scale);
        while (fitted > 1 && text.Length * PixelFont.Advance * fitted > width) fitted--;
        Text(text, x, y + (scale - fitted) * PixelFont.GlyphHeight / 2, color, fitted, width / (PixelFont.Advance * fitted));
    }

    /// <summary>A button; true when a click is released on it. A disabled button is dimmed and never clicks.</summary>
    public bool Button(string text, int x, int y, int width, int height, bool enabled = true, bool selected = false, bool danger = false)
    {
        var hover = enabled && InputEnabled && new Rectangle(x, y, width, height).Contains(Pointer);
        var fade = enabled ? 1f : 0.45f;
        Fill(x, y, width, height, (selected ? new Color(52, 46, 32) : hover ? new Color(44, 56, 58) : new Color(28, 36, 38)) * fade);
        Outline(x, y, width, height, (danger ? Danger : selected || hover ? Gold : Edge) * fade);
        Label(text, x, y, width, height, (danger ? Danger : selected ? Gold : Ink) * fade);
        return enabled && Clicked(new Rectangle(x, y, width, height));
    }

    /// <summary>A tab; the selected one is lit with a gold bar along its top.</summary>
    public bool Tab(string text, int x, int y, int width, int height, bool selected)
    {
        var hover = InputEnabled && new Rectangle(x, y, width, height).Contains(Pointer);
        Fill(x, y, width, height, selected ? new Color(36, 44, 44) : hover ? new Color(28, 36, 38) : Surface);
        Outline(x, y, width, height, Edge);
        if (selected) Fill(x, y, width, 3, Gold);
        Label(text, x, y, width, height, selected ? Gold : Ink * 0.8f);
        return Clicked(new Rectangle(x, y, width, height));
    }

    /// <summary>True when a click is released inside the area (canvas coordinates).</summary>
    public bool Hit(Rectangle area) => Clicked(area);

    public void Dispose()
    {
        Art?.Dispose();
        foreach (var font in fonts.Values) font.Dispose();
        ellipse.Dispose();
        pixel.Dispose();
        batch.Dispose();
    }

    /// <summary>The press and the release of the left button both fell inside the area.</summary>
    private bool Clicked(Rectangle area)
    {
        if (!InputEnabled || previous.LeftButton != ButtonState.Pressed || current.LeftButton != ButtonState.Released) return false;
        area.Offset(Origin);
        return area.Contains(current.Position) && area.Contains(pressedAt);
    }

    private void Outline(int x, int y, int width, int height, Color color)
    {
        Fill(x, y, width, 1, color);
        Fill(x, y + height - 1, width, 1, color);
        Fill(x, y + 1, 1, height - 2, color);
        Fill(x + width - 1, y + 1, 1, height - 2, color);
    }

    /// <summary>Text centred in a box, cut to fit its width.</summary>
    private void Label(string text, int x, int y, int width, int height, Color color)
    {
        var fits = Math.Max(0, (width - 8) / PixelFont.Advance);
        var length = Math.Min(text.Length, fits);
        Text(text, x + (width - length * PixelFont.Advance + 1) / 2, y + (height - PixelFont.GlyphHeight + 1) / 2, color, 1, fits);
    }

    private Texture2D Font(int scale)
    {
        if (!fonts.TryGetValue(scale, out var font)) fonts[scale] = font = PixelFont.Atlas(device, scale);
        return font;
    }

    /// <summary>Splits at '\n', then wraps each line at spaces so none is longer than width (a longer word is cut).</summary>
    private static IEnumerable<string> Lines(string text, int width)
    {
        foreach (var paragraph in text.Split('\n'))
        {
            var rest = paragraph;
            while (rest.Length > width)
            {
                var space = rest.LastIndexOf(' ', width);
                var end = space > 0 ? space : width;
                yield return rest[..end];
                rest = rest[end..].TrimStart(' ');
            }
            yield return rest;
        }
    }

    /// <summary>A white ellipse whose alpha fades from the centre to the rim, premultiplied.</summary>
    private static Texture2D SoftEllipse(GraphicsDevice device, int width, int height)
    {
        var pixels = new Color[width * height];
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
            {
                var dx = (x + 0.5f) / width * 2 - 1;
                var dy = (y + 0.5f) / height * 2 - 1;
                var strength = Math.Clamp(1 - MathF.Sqrt(dx * dx + dy * dy), 0, 1);
                pixels[y * width + x] = Color.White * MathF.Min(1, strength * 1.6f);
            }
        var texture = new Texture2D(device, width, height);
        texture.SetData(pixels);
        return texture;
    }
}
