using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Brimevel.Iconsee
{
    // Sprites drawn in code. Ring, Disc, Circle and Cross are real shapes; the pictograms have no
    // art yet and are blank placeholders, each its own sprite under its own name.
    internal static class IconDraw
    {
        private const int Size = 64;
        private static readonly Dictionary<string, Sprite> Made = new Dictionary<string, Sprite>();

        internal static Sprite Ring() => Draw("Ring", (x, y) => Between(Radius(x, y), 0.78f, 1f));
        internal static Sprite Disc() => Draw("Disc", (x, y) => Radius(x, y) <= 1f);
        // The point marker: a disc with a hole.
        internal static Sprite Circle() => Draw("Circle", (x, y) => Between(Radius(x, y), 0.45f, 1f));
        internal static Sprite Cross() => Draw("Cross", (x, y) => Mathf.Abs(Mathf.Abs(x) - Mathf.Abs(y)) < 0.2f && Mathf.Abs(x) < 0.85f);

        internal static Sprite Person() => Placeholder("Person");
        internal static Sprite Skull() => Placeholder("Skull");
        internal static Sprite Sword() => Placeholder("Sword");
        internal static Sprite Moon() => Placeholder("Moon");
        internal static Sprite Weight() => Placeholder("Weight");
        internal static Sprite Bang() => Placeholder("Bang");
        internal static Sprite Zzz() => Placeholder("Zzz");
        internal static Sprite ChefHat() => Placeholder("ChefHat");
        internal static Sprite Hammer() => Placeholder("Hammer");
        internal static Sprite Pickaxe() => Placeholder("Pickaxe");
        internal static Sprite Fish() => Placeholder("Fish");
        internal static Sprite AxeIcon() => Placeholder("AxeIcon");

        // Distance from the centre, 1 at the edge of the square.
        private static float Radius(float x, float y) => Mathf.Sqrt(x * x + y * y);
        private static bool Between(float v, float min, float max) => v >= min && v <= max;

        private static Sprite Placeholder(string name) => Draw(name, (x, y) => true);

        // Each sprite is made once; inside(x, y) takes coordinates from -1 to 1.
        private static Sprite Draw(string name, System.Func<float, float, bool> inside)
        {
            Sprite s;
            if (Made.TryGetValue(name, out s)) return s;
            Texture2D tex = new Texture2D(Size, Size, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            Color32[] px = new Color32[Size * Size];
            for (int y = 0; y < Size; y++)
                for (int x = 0; x < Size; x++)
                {
                    float fx = (x + 0.5f) / Size * 2f - 1f, fy = (y + 0.5f) / Size * 2f - 1f;
                    px[y * Size + x] = inside(fx, fy) ? new Color32(255, 255, 255, 255) : new Color32(255, 255, 255, 0);
                }
            tex.SetPixels32(px);
            tex.Apply();
            s = Sprite.Create(tex, new Rect(0f, 0f, Size, Size), new Vector2(0.5f, 0.5f), 100f);
            s.name = name;
            Made[name] = s;
            return s;
        }
    }

    // Optional icon art: NAME.png beside the plugin. Where there is none, callers fall back to
    // IconDraw, fitted to the same square badge.
    internal static class IconSet
    {
        private const int Badge = 64;
        private static readonly Dictionary<string, Sprite> Loaded = new Dictionary<string, Sprite>();
        private static readonly Dictionary<Sprite, Sprite> Fitted = new Dictionary<Sprite, Sprite>();

        internal static Sprite Get(string name)
        {
            Sprite s;
            if (Loaded.TryGetValue(name, out s)) return s;
            Loaded[name] = null;
            try
            {
                string path = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), name + ".png");
                if (!File.Exists(path)) return null;
                Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (!ImageConversion.LoadImage(tex, File.ReadAllBytes(path))) return null;
                s = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f), 100f);
                s.name = name;
                Loaded[name] = s;
            }
            catch (System.Exception e)
            {
                Plugin.ReportOnce("IconSet." + name, e);
            }
            return s;
        }

        // The sprite centred in a square of Badge pixels, scaled down to fit when larger.
        internal static Sprite Fit(Sprite sprite)
        {
            if (sprite == null) return null;
            Sprite s;
            if (Fitted.TryGetValue(sprite, out s)) return s;
            Rect r = sprite.rect;
            float scale = Mathf.Min(1f, Badge / Mathf.Max(r.width, r.height));
            Texture2D tex = new Texture2D(Badge, Badge, TextureFormat.RGBA32, false);
            Color32[] px = new Color32[Badge * Badge];
            float ox = (Badge - r.width * scale) * 0.5f, oy = (Badge - r.height * scale) * 0.5f;
            for (int y = 0; y < Badge; y++)
                for (int x = 0; x < Badge; x++)
                {
                    float sx = (x - ox) / scale, sy = (y - oy) / scale;
                    if (sx < 0f || sy < 0f || sx >= r.width || sy >= r.height) continue;
                    px[y * Badge + x] = sprite.texture.GetPixel((int)(r.x + sx), (int)(r.y + sy));
                }
            tex.SetPixels32(px);
            tex.Apply();
            s = Sprite.Create(tex, new Rect(0f, 0f, Badge, Badge), new Vector2(0.5f, 0.5f), 100f);
            s.name = sprite.name;
            Fitted[sprite] = s;
            return s;
        }
    }

    // Recoloured copies of a sprite, made once per sprite and colour.
    internal static class SpriteRecolor
    {
        private static readonly Dictionary<string, Sprite> Made = new Dictionary<string, Sprite>();

        // Every visible pixel takes the colour, keeping its shading and alpha.
        internal static Sprite Full(Sprite sprite, Color color) => Make(sprite, color, false);

        // Only the sword and shield take the colour; the red body of the player icon stays.
        internal static Sprite Armor(Sprite sprite, Color color) => Make(sprite, color, true);

        private static bool IsBody(Color32 p) => p.r > 60 && p.r > p.g * 1.6f && p.r > p.b * 1.6f;

        private static Sprite Make(Sprite sprite, Color color, bool armorOnly)
        {
            if (sprite == null || sprite.texture == null || !sprite.texture.isReadable) return null;
            string key = sprite.GetHashCode() + (armorOnly ? "a" : "f") + ColorUtility.ToHtmlStringRGB(color);
            Sprite s;
            if (Made.TryGetValue(key, out s)) return s;
            Rect r = sprite.rect;
            int w = (int)r.width, h = (int)r.height;
            Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            Color32[] px = new Color32[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    Color32 p = sprite.texture.GetPixel((int)r.x + x, (int)r.y + y);
                    if (p.a > 0 && !(armorOnly && IsBody(p)))
                    {
                        // Brightness of the original pixel shades the new colour.
                        float light = Mathf.Max(p.r, Mathf.Max(p.g, p.b)) / 255f;
                        p = new Color(color.r * light, color.g * light, color.b * light, p.a / 255f);
                    }
                    px[y * w + x] = p;
                }
            tex.SetPixels32(px);
            tex.Apply();
            s = Sprite.Create(tex, new Rect(0f, 0f, w, h), new Vector2(0.5f, 0.5f), sprite.pixelsPerUnit);
            s.name = sprite.name + "_" + ColorUtility.ToHtmlStringRGB(color);
            Made[key] = s;
            return s;
        }
    }
}
