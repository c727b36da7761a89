/*
 * Makes new menu icons out of an existing sprite. Copy first blits the sprite's region into a
 * texture whose pixels can be read. The method then either flips it, or clears part or all of it
 * and redraws simple shapes: a circular arrow, an outlined slope with an arrow, or a bump under a
 * wave. Shape colours are averaged from the source's lower and upper bands of rows before those
 * rows are wiped. Every shape is antialiased by testing 4×4 sample points per pixel against a
 * point-in-shape test. ToSprite then wraps the texture with a name suffix and the source's pixels
 * per unit.
 */
using UnityEngine;

namespace BetterHoe.Pieces;

internal static class IconMaker
{
    public static Sprite FlipVertically(Sprite source)
    {
        // The flip happens inside the blit, through a negative vertical scale, so no pixel loop is
        // needed.
        return ToSprite(Copy(source, true), source, "_flipped");
    }

    public static Sprite ResetArrow(Sprite source)
    {
        var texture = Copy(source, false);
        var width = texture.width;
        var height = texture.height;
        var pixels = texture.GetPixels();

        // Unity's pixel rows run bottom to top, so rows from dirtTop up are the upper band. For a
        // 64-pixel icon, round(28.8) gives 29, so rows 29 to 63 are cleared and redrawn and rows 0
        // to 28 keep the source.
        var dirtTop = Mathf.RoundToInt(height * 0.45f);

        // Clear the upper band of rows, keeping the average colour of what was there.
        var dirt = Color.clear;
        var dirtSamples = 0f;
        for (var y = dirtTop; y < height; y++)
            for (var x = 0; x < width; x++)
            {
                var pixel = pixels[y * width + x];
                // Weighting by alpha stops transparent pixels from pulling the colour. The
                // fallback on the next step avoids dividing by zero when the band is fully
                // transparent.
                dirt += pixel * pixel.a;
                dirtSamples += pixel.a;
                pixels[y * width + x] = Color.clear;
            }
        dirt = dirtSamples > 0 ? dirt / dirtSamples : new Color(0.85f, 0.75f, 0.55f);
        // The weighted sum also averaged alpha, so alpha is forced to 1 here and coverage alone
        // sets each pixel's opacity later.
        dirt.a = 1;

        // A circular arrow in that colour.
        var centre = new Vector2(width * 0.5f, height * 0.73f);
        // For a 64-pixel icon, the radius is 9.6 and the stroke is 3.52 wide, centred at 73% of
        // the height inside the cleared band.
        var radius = width * 0.15f;
        var thickness = width * 0.055f;

        // 330° is where the arc drawn from 60° to 330° ends, so the head sits at the arc's open
        // end.
        var angleOfTail = 5.7595863f; // 330 degrees, in radians.
        var tail = centre + new Vector2(Mathf.Cos(angleOfTail), Mathf.Sin(angleOfTail)) * radius;
        // forward is the tangent in the direction of increasing angle, so the tip points the way
        // the arc runs. outward is the radial direction, so the head's base spans headSize on each
        // side of the stroke.
        var forward = new Vector2(-Mathf.Sin(angleOfTail), Mathf.Cos(angleOfTail));
        var outward = new Vector2(Mathf.Cos(angleOfTail), Mathf.Sin(angleOfTail));
        var headSize = thickness * 1.6f;
        var headTip = tail + forward * headSize * 1.2f;
        var headLeft = tail + outward * headSize;
        var headRight = tail - outward * headSize;

        for (var y = dirtTop; y < height; y++)
            for (var x = 0; x < width; x++)
            {
                // Sixteen samples per pixel, for smooth edges.
                var covered = 0;
                // Samples sit at 0.125, 0.375, 0.625 and 0.875 of the pixel on each axis.
                for (var sy = 0; sy < 4; sy++)
                    for (var sx = 0; sx < 4; sx++)
                    {
                        var p = new Vector2(x + (sx + 0.5f) / 4,
                            y + (sy + 0.5f) / 4);
                        if (InArc(p, centre, radius, thickness, 60, 330) ||
                            InTriangle(p, headTip, headLeft, headRight))
                            covered++;
                    }

                // Pixels with no coverage were already cleared above. Covered ones are overwritten
                // rather than blended, since nothing else is left in this band.
                if (covered > 0)
                {
                    var mark = dirt;
                    // For example, 12 of 16 samples covered gives an alpha of 0.75.
                    mark.a = covered / 16f;
                    pixels[y * width + x] = mark;
                }
            }

        texture.SetPixels(pixels);
        // Apply sends the edited pixels to the texture; without it the sprite would show the
        // unedited copy.
        texture.Apply();
        return ToSprite(texture, source, "_reset");
    }

    public static Sprite Ramp(Sprite source)
    {
        var texture = Copy(source, false);
        var width = texture.width;
        var height = texture.height;
        var pixels = texture.GetPixels();

        var dirtTop = Mathf.RoundToInt(height * 0.45f);
        // Both colours are read before the whole texture is cleared on the next steps. The line
        // colour comes from rows 0 up to dirtTop, and the mark colour from dirtTop to the top.
        var lineColour = Average(pixels, width, 0, dirtTop, new Color(0.45f, 0.35f, 0.15f));
        var markColour = Average(pixels, width, dirtTop, height, new Color(0.85f, 0.75f, 0.55f));
        var darkOutline = Color.Lerp(lineColour, Color.black, 0.35f);
        darkOutline.a = 1;

        // Unlike ResetArrow, nothing of the source image is kept.
        for (var i = 0; i < pixels.Length; i++) pixels[i] = Color.clear;

        // An outlined slope.
        var low = new Vector2(width * 0.1f, height * 0.18f);
        // The slope is a right triangle with its right angle at foot, rising from 10% to 90% of
        // the width and from 18% to 58% of the height.
        var foot = new Vector2(width * 0.9f, height * 0.18f);
        var high = new Vector2(width * 0.9f, height * 0.58f);
        var outline = width * 0.03f;
        // A full dark triangle is drawn, then the lighter interior inset by outline, which leaves
        // a dark border that wide.
        Fill(pixels, width, height, p => InTriangle(p, low, foot, high), darkOutline);
        Fill(pixels, width, height, p => InTriangle(p, low, foot, high) && Inset(p, low, foot, high, outline),
            lineColour);

        // An arrow pointing up the slope, just above it.
        var along = (high - low).normalized;
        // Rotating along by 90° counterclockwise gives a normal pointing up and to the left, away
        // from the slope, so the arrow floats above the hypotenuse.
        var normal = new Vector2(-along.y, along.x);
        var from = low + along * width * 0.22f + normal * height * 0.14f;
        var to = low + along * width * 0.72f + normal * height * 0.14f;
        var shaft = width * 0.045f;
        var head = width * 0.1f;
        // The head extends head beyond to, and its base reaches 0.75 × head on each side of the
        // shaft.
        var tip = to + along * head;
        Fill(pixels, width, height,
            p => NearSegment(p, from, to, shaft / 2) ||
                 InTriangle(p, tip, to + normal * head * 0.75f, to - normal * head * 0.75f),
            markColour);

        texture.SetPixels(pixels);
        texture.Apply();
        return ToSprite(texture, source, "_ramp");
    }

    public static Sprite Smooth(Sprite source)
    {
        var texture = Copy(source, false);
        var width = texture.width;
        var height = texture.height;
        var pixels = texture.GetPixels();

        var dirtTop = Mathf.RoundToInt(height * 0.45f);
        var lineColour = Average(pixels, width, 0, dirtTop, new Color(0.45f, 0.35f, 0.15f));
        var markColour = Average(pixels, width, dirtTop, height, new Color(0.85f, 0.75f, 0.55f));
        var darkOutline = Color.Lerp(lineColour, Color.black, 0.35f);
        darkOutline.a = 1;

        for (var i = 0; i < pixels.Length; i++) pixels[i] = Color.clear;

        var baseY = height * 0.18f;

        // A bump: level ground with a smooth hill rising out of it.
        float HeightAt(float x)
        {
            // A Gaussian bump centred at mid-width peaks at 55% of the height (18% + 37%). At x =
            // 0.1 × width, t = −0.4 and exp(−4) ≈ 0.018, so the edges are almost flat.
            var t = x / width - 0.5f;
            return baseY + height * 0.37f * Mathf.Exp(-(t * t) / (0.2f * 0.2f));
        }

        var outline = width * 0.03f;
        // The dark shape is the area between baseY and the curve from 10% to 90% of the width. The
        // second fill insets that area by outline on the left, right and bottom, and by outline
        // measured vertically under the curve.
        Fill(pixels, width, height, p => p.x >= width * 0.1f && p.x <= width * 0.9f && p.y >= baseY && p.y <= HeightAt(p.x),
            darkOutline);
        Fill(pixels, width, height,
            p => p.x >= width * 0.1f + outline && p.x <= width * 0.9f - outline && p.y >= baseY + outline &&
                 p.y <= HeightAt(p.x) - outline, lineColour);

        // The wave.
        var waveY = height * 0.78f;
        // The wave spans 56% of the width at 78% of the height, with an amplitude of 5% of the
        // height.
        var amplitude = height * 0.05f;
        var thickness = width * 0.045f;
        Fill(pixels, width, height, p =>
        {
            if (p.x < width * 0.22f || p.x > width * 0.78f) return false;
            // The angle runs from 0 at 22% of the width to 3π at 78%, which gives one and a half
            // periods.
            var angle = (p.x - width * 0.22f) / (width * 0.56f) * Mathf.PI * 3;
            // Thickness is measured vertically from the curve, not perpendicular to it.
            return Mathf.Abs(p.y - (waveY + amplitude * Mathf.Sin(angle))) <= thickness / 2;
        }, markColour);

        texture.SetPixels(pixels);
        texture.Apply();
        return ToSprite(texture, source, "_smooth");
    }

    /// <summary>The average colour of the mostly opaque pixels in a band of rows.</summary>
    private static Color Average(Color[] pixels, int width, int fromRow, int toRow, Color fallback)
    {
        var total = Color.clear;
        var weight = 0f;
        for (var y = fromRow; y < toRow; y++)
            for (var x = 0; x < width; x++)
            {
                var pixel = pixels[y * width + x];
                // Only pixels more than half opaque count. toRow is exclusive, and the
                // alpha-weighted sum falls back when no pixel qualifies.
                if (pixel.a <= 0.5f) continue;
                total += pixel * pixel.a;
                weight += pixel.a;
            }

        var result = weight > 0 ? total / weight : fallback;
        result.a = 1;
        return result;
    }

    /// <summary>Colours every pixel (at least partly) inside it. Antialiased.</summary>
    private static void Fill(Color[] pixels, int width, int height, System.Func<Vector2, bool> inside, Color color)
    {
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
            {
                var covered = 0;
                for (var sy = 0; sy < 4; sy++)
                    for (var sx = 0; sx < 4; sx++)
                        if (inside(new Vector2(x + (sx + 0.5f) / 4, y + (sy + 0.5f) / 4)))
                            covered++;

                // Only pixels hit by at least one sample are touched, so shapes layer on top of
                // earlier fills.
                if (covered <= 0) continue;

                var amount = covered / 16f;
                var existing = pixels[y * width + x];
                var target = color;
                target.a = 1;
                // Colour is blended toward the opaque target by coverage. Alpha takes the larger
                // of the old alpha and the coverage, so drawing over a pixel never makes it more
                // transparent. For example, half coverage over a clear pixel gives half the target
                // colour at alpha 0.5.
                var blended = Color.Lerp(existing, target, amount);
                blended.a = Mathf.Max(existing.a, amount);
                pixels[y * width + x] = blended;
            }
    }

    /// <summary>True when a point is not within <paramref name="margin" /> of the triangle's edges, so
    /// carving it out and drawing the result on top makes an outline as thick as that.</summary>
    private static bool Inset(Vector2 p, Vector2 a, Vector2 b, Vector2 c, float margin)
    {
        // Only the infinite lines through the edges are tested, so callers pair this with
        // InTriangle.
        return DistanceToLine(p, a, b) >= margin && DistanceToLine(p, b, c) >= margin &&
               DistanceToLine(p, c, a) >= margin;
    }

    private static float DistanceToLine(Vector2 p, Vector2 a, Vector2 b)
    {
        var along = (b - a).normalized;
        var toPoint = p - a;
        // The 2D cross product with a unit direction gives the perpendicular distance to the
        // infinite line through a and b.
        return Mathf.Abs(toPoint.x * along.y - toPoint.y * along.x);
    }

    private static bool NearSegment(Vector2 p, Vector2 a, Vector2 b, float radius)
    {
        var along = b - a;
        // Clamping the projection to 0..1 keeps the nearest point on the segment, so points beyond
        // either end are measured to that end.
        var t = Mathf.Clamp01(Vector2.Dot(p - a, along) / along.sqrMagnitude);
        return (p - (a + along * t)).magnitude <= radius;
    }

    private static bool InArc(Vector2 p, Vector2 centre, float radius, float thickness, float fromDegrees,
        float toDegrees)
    {
        var offset = p - centre;
        // The point must lie within half the thickness of the circle of the given radius.
        if (Mathf.Abs(offset.magnitude - radius) > thickness / 2) return false;
        var angle = Mathf.Atan2(offset.y, offset.x) * Mathf.Rad2Deg;
        // Atan2 returns −180 to 180, so the result is shifted to 0 to 360. A range must therefore
        // not wrap past 0°.
        if (angle < 0) angle += 360;
        return angle >= fromDegrees && angle <= toDegrees;
    }

    private static bool InTriangle(Vector2 p, Vector2 a, Vector2 b, Vector2 c)
    {
        static float Side(Vector2 p1, Vector2 p2, Vector2 p3)
        {
            // The sign says which side of the line p2–p3 the point p1 is on. A point is inside
            // when no two signs disagree, which works for either winding and counts edge points as
            // inside.
            return (p1.x - p3.x) * (p2.y - p3.y) - (p2.x - p3.x) * (p1.y - p3.y);
        }

        var d1 = Side(p, a, b);
        var d2 = Side(p, b, c);
        var d3 = Side(p, c, a);
        var hasNegative = d1 < 0 || d2 < 0 || d3 < 0;
        var hasPositive = d1 > 0 || d2 > 0 || d3 > 0;
        return !(hasNegative && hasPositive);
    }

    private static Texture2D Copy(Sprite source, bool flip)
    {
        var texture = source.texture;
        var rect = source.textureRect;
        var width = Mathf.RoundToInt(rect.width);
        var height = Mathf.RoundToInt(rect.height);
        // The scale and offset pick the sprite's rect in UV space. With flip, the y scale is
        // negative and the offset starts at the rect's top edge. For example, a rect at y 0 with
        // height 64 in a 128-high texture gives scale.y −0.5 and offset.y 0.5.
        var scale = new Vector2(rect.width / texture.width, (flip ? -1 : 1) * rect.height / texture.height);
        var offset = new Vector2(rect.x / texture.width,
            (rect.y + (flip ? rect.height : 0)) / texture.height);

        // The copy goes through a temporary render texture and ReadPixels, rather than GetPixels
        // on the source texture.
        var render = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32,
            RenderTextureReadWrite.sRGB);
        // The previous active target is saved and restored at the end, so the caller's rendering
        // state is left as it was.
        var previous = RenderTexture.active;
        Graphics.Blit(texture, render, scale, offset);
        RenderTexture.active = render;

        var copy = new Texture2D(width, height, TextureFormat.RGBA32, false);
        // ReadPixels reads from RenderTexture.active, so it must come after render is made active.
        copy.ReadPixels(new Rect(0, 0, width, height), 0, 0);
        copy.Apply();

        RenderTexture.active = previous;
        // The temporary texture is handed back to Unity's pool, which the earlier GetTemporary
        // requires.
        RenderTexture.ReleaseTemporary(render);
        return copy;
    }

    private static Sprite ToSprite(Texture2D texture, Sprite source, string suffix)
    {
        texture.name = source.name + suffix;
        // The sprite covers the whole texture, is pivoted at its centre and keeps the source's
        // pixels per unit, so the icon draws at the source's size.
        var result = Sprite.Create(texture,
            new Rect(0, 0, texture.width, texture.height),
            new Vector2(0.5f, 0.5f),
            source.pixelsPerUnit);
        result.name = texture.name;
        return result;
    }
}
