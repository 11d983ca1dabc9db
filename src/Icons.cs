using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;

namespace OpenRouterGui;

// Icons embedded as PNG resources ("icons/<name>.png"), painted in one
// colour through their alpha channel and scaled to the requested pixel
// size. Both the loaded sources and the rendered results are cached.
internal static class Icons
{
    private static readonly object Gate = new();
    private static readonly Dictionary<string, Bitmap> Sources = new();
    private static readonly Dictionary<string, Bitmap> Cache = new();

    // A size given at 96 DPI, scaled to the given DPI and never below 8.
    public static int Px(int basePx, int dpi) => Math.Max(8, (int)Math.Round(basePx * dpi / 96.0));

    public static bool Exists(string name) => LoadSource(name) != null;

    // The resource's bitmap, or null when it is missing or unreadable; a
    // miss is cached too.
    private static Bitmap LoadSource(string name)
    {
        lock (Gate)
        {
            if (Sources.TryGetValue(name, out Bitmap cached))
                return cached;
            Bitmap source = null;
            try
            {
                using Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("icons/" + name + ".png");
                if (stream != null)
                {
                    using var decoded = new Bitmap(stream);
                    // The copy detaches the bitmap from the stream, which is disposed after the
                    // using block.
                    source = new Bitmap(decoded);
                }
            }
            catch (Exception error)
            {
                Log.Write("icon " + name + " failed: " + error.Message);
            }
            // A null is cached as well, so a missing icon is looked up only once.
            Sources[name] = source;
            return source;
        }
    }

    // The icon in the given colour at sizePx x sizePx, or null when there
    // is no such icon or the size is not positive.
    public static Bitmap Get(string name, Color color, int sizePx)
    {
        if (string.IsNullOrEmpty(name) || sizePx <= 0)
            return null;
        // The colour is part of the key, so each colour and size pair is rendered once and kept.
        string key = name + "|" + color.ToArgb().ToString("x8") + "|" + sizePx.ToString();
        lock (Gate)
        {
            if (Cache.TryGetValue(key, out Bitmap cached))
                return cached;
            Bitmap source = LoadSource(name);
            if (source == null)
                return null;

            var result = new Bitmap(sizePx, sizePx, PixelFormat.Format32bppPArgb);
            using (Graphics g = Graphics.FromImage(result))
            using (var attributes = new ImageAttributes())
            {
                // Every pixel takes the colour; only the alpha comes from the source.
                var matrix = new ColorMatrix(new[]
                {
                    new float[5],
                    new float[5],
                    new float[5],
                    new[] { 0f, 0f, 0f, color.A / 255f, 0f },
                    new[] { color.R / 255f, color.G / 255f, color.B / 255f, 0f, 1f },
                });
                attributes.SetColorMatrix(matrix, ColorMatrixFlag.Default, ColorAdjustType.Bitmap);
                // Edge pixels are mirrored rather than blended with transparency, avoiding faint
                // borders when scaling.
                attributes.SetWrapMode(WrapMode.TileFlipXY);
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                g.SmoothingMode = SmoothingMode.HighQuality;
                g.CompositingQuality = CompositingQuality.HighQuality;
                g.DrawImage(source, new Rectangle(0, 0, sizePx, sizePx), 0, 0, source.Width, source.Height,
                    GraphicsUnit.Pixel, attributes);
            }
            // Cached bitmaps are shared between callers, so callers must not dispose them.
            Cache[key] = result;
            return result;
        }
    }
}

// The program's identity as one JSON line: name, version, description and
// the menu icon as base64.
internal static class Identify
{
    public static string IconBase64()
    {
        using Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("menuicon.png");
        // A missing resource yields an empty icon field rather than an error.
        if (stream == null)
            return "";
        using var copy = new MemoryStream();
        stream.CopyTo(copy);
        return Convert.ToBase64String(copy.ToArray());
    }

    public static string Document() => Json.WriteCompact(new JsonObject
    {
        { "name", AppInfo.Name },
        { "version", AppInfo.Version },
        { "description", AppInfo.Description },
        { "icon", IconBase64() },
    });

    public static void Write(TextWriter w) => w.Write(Document() + "\n");
}
