using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace TowerDefense.Engine;

/// <summary>
/// PNG art read from a folder, resized once and cached. Paths are relative to the folder
/// ("troops/archer.png"); a missing file gives null, and that answer is cached too. Pixels are
/// premultiplied by alpha, as the canvas blends them.
/// </summary>
public sealed class ArtLibrary(GraphicsDevice device, string folder) : IDisposable
{
    private readonly Dictionary<string, Texture2D?> textures = [];
    private readonly Dictionary<string, Color[]?> fields = [];

    /// <summary>The image scaled to the given height in pixels, keeping its proportions.</summary>
    public Texture2D? Sprite(string path, int height) => Cached($"sprite:{path}:{height}", () =>
    {
        if (Load(path) is not { } image) return null;
        var width = Math.Max(1, (int)MathF.Round(image.Width * height / (float)image.Height));
        return Upload(width, height, Resize(image, width, height));
    });

    /// <summary>The image stretched to a square tile of size by size pixels.</summary>
    public Texture2D? Field(string path, int size) =>
        Cached($"field:{path}:{size}", () => ReadField(path, size) is { } pixels ? Upload(size, size, pixels) : null);

    /// <summary>The pixels of the image stretched to size by size, row by row.</summary>
    public Color[]? ReadField(string path, int size)
    {
        var key = $"{path}:{size}";
        if (!fields.TryGetValue(key, out var pixels))
            fields[key] = pixels = Load(path) is { } image ? Resize(image, size, size) : null;
        return pixels;
    }

    /// <summary>A texture built once from generated pixels and kept under its key.</summary>
    public Texture2D Composite(string key, Func<(int Width, int Height, Color[] Pixels)> build) => Cached($"composite:{key}", () =>
    {
        var (width, height, pixels) = build();
        return Upload(width, height, pixels);
    })!;

    public void Dispose()
    {
        foreach (var texture in textures.Values) texture?.Dispose();
        textures.Clear();
    }

    private Texture2D? Cached(string key, Func<Texture2D?> create)
    {
        if (!textures.TryGetValue(key, out var texture)) textures[key] = texture = create();
        return texture;
    }

    private (int Width, int Height, Color[] Pixels)? Load(string path)
    {
        var file = Path.Combine(folder, path);
        if (!File.Exists(file)) return null;
        using var texture = Texture2D.FromFile(device, file, DefaultColorProcessors.PremultiplyAlpha);
        var pixels = new Color[texture.Width * texture.Height];
        texture.GetData(pixels);
        return (texture.Width, texture.Height, pixels);
    }

    private Texture2D Upload(int width, int height, Color[] pixels)
    {
        var texture = new Texture2D(device, width, height);
        texture.SetData(pixels);
        return texture;
    }

    /// <summary>
    /// Box filter: each target pixel averages the source pixels it covers, or takes the nearest one
    /// when enlarging.
    /// </summary>
    private static Color[] Resize((int Width, int Height, Color[] Pixels) image, int width, int height)
    {
        var result = new Color[width * height];
        for (var y = 0; y < height; y++)
        {
            int top = y * image.Height / height, bottom = Math.Max(top + 1, (y + 1) * image.Height / height);
            for (var x = 0; x < width; x++)
            {
                int left = x * image.Width / width, right = Math.Max(left + 1, (x + 1) * image.Width / width);
                int r = 0, g = 0, b = 0, a = 0;
                for (var sy = top; sy < bottom; sy++)
                    for (var sx = left; sx < right; sx++)
                    {
                        var c = image.Pixels[sy * image.Width + sx];
                        r += c.R; g += c.G; b += c.B; a += c.A;
                    }
                var count = (bottom - top) * (right - left);
                result[y * width + x] = new Color(r / count, g / count, b / count, a / count);
            }
        }
        return result;
    }
}
