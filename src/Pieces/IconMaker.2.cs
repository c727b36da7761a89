using System;
using UnityEngine;

namespace BetterHoe.Pieces
{
    // Derives the new pieces' icons from vanilla ones by redrawing them pixel by pixel.
    internal static class IconMaker
    {
        /// <summary>
        /// Mirrors the icon top to bottom.
        /// </summary>
        public static Sprite FlipVertically(Sprite source) => ToSprite(Copy(source, flip: true), source, "_flipped");

        // A ramp in the lower part's colour with an arrow running up its slope in the upper part's colour.
        public static Sprite Ramp(Sprite source)
        {
            var texture = Copy(source, flip: false);
            var width = texture.width;
            var height = texture.height;
            var pixels = texture.GetPixels();
            // Rows start at the bottom. Rows below 45% of the height are the lower part; for a
            // height of 64, that is 29 rows (28.8 rounded).
            var bandEnd = Mathf.RoundToInt(height * 0.45f);
            // The fallbacks apply when no pixel in that part is more than half opaque.
            var groundColour = Average(pixels, width, 0, bandEnd, new Color(0.45f, 0.35f, 0.15f));
            var arrowColour = Average(pixels, width, bandEnd, height, new Color(0.85f, 0.75f, 0.55f));
            var outlineColour = Color.Lerp(groundColour, Color.black, 0.35f);
            outlineColour.a = 1f;
            // Colours are sampled before this point because it clears the whole icon.
            for (var i = 0; i < pixels.Length; i++)
                pixels[i] = Color.clear;

            var low = new Vector2(width * 0.1f, height * 0.18f);
            var foot = new Vector2(width * 0.9f, height * 0.18f);
            var high = new Vector2(width * 0.9f, height * 0.58f);
            var outline = width * 0.03f;
            // The triangle is filled dark first, then refilled inset by the outline width, leaving
            // a dark rim; for a width of 64, the rim is about 1.9 px.
            Fill(pixels, width, height, p => InTriangle(p, low, foot, high), outlineColour);
            Fill(pixels, width, height, p => InTriangle(p, low, foot, high) && Inset(p, low, foot, high, outline), groundColour);

            var slope = (high - low).normalized;
            // The slope turned 90 degrees counterclockwise, so the normal points above the ramp's
            // surface.
            var normal = new Vector2(-slope.y, slope.x);
            // The arrow runs parallel to the slope, lifted off it by 14% of the height.
            var from = low + slope * width * 0.22f + normal * height * 0.14f;
            var to = low + slope * width * 0.72f + normal * height * 0.14f;
            var shaft = width * 0.045f;
            var head = width * 0.1f;
            // The head extends past the shaft's end by its own length.
            var tip = to + slope * head;
            Fill(pixels, width, height, p => NearSegment(p, from, to, shaft / 2f) || InTriangle(p, tip, to + normal * head * 0.75f, to - normal * head * 0.75f), arrowColour);

            texture.SetPixels(pixels);
            texture.Apply();
            return ToSprite(texture, source, "_ramp");
        }

        // Replaces the upper part of the icon with a circular arrow in that part's average colour.
        public static Sprite ResetArrow(Sprite source)
        {
            var texture = Copy(source, flip: false);
            var width = texture.width;
            var height = texture.height;
            var pixels = texture.GetPixels();
            var bandEnd = Mathf.RoundToInt(height * 0.45f);

            var arrowColour = Color.clear;
            var opaquePixels = 0f;
            // Averages the whole upper part, weighted by alpha, with faint pixels included, and
            // clears each pixel as it goes.
            for (var row = bandEnd; row < height; row++)
                for (var column = 0; column < width; column++)
                {
                    var colour = pixels[row * width + column];
                    arrowColour += colour * colour.a;
                    opaquePixels += colour.a;
                    pixels[row * width + column] = Color.clear;
                }
            arrowColour = opaquePixels > 0f ? arrowColour / opaquePixels : new Color(0.85f, 0.75f, 0.55f);
            arrowColour.a = 1f;

            // The arc runs from 60 to 330 degrees; the head sits at its end (330 degrees).
            const float TipAngle = 5.7595863f;
            var circleCenter = new Vector2(width * 0.5f, height * 0.73f);
            var radius = width * 0.15f;
            var band = width * 0.055f;
            var tip = circleCenter + new Vector2(Mathf.Cos(TipAngle), Mathf.Sin(TipAngle)) * radius;
            // The tangent at the tip, in the direction of increasing angle, so the head points the
            // way the arc runs.
            var tipDirection = new Vector2(-Mathf.Sin(TipAngle), Mathf.Cos(TipAngle));
            // The radial direction; the head's base spreads along it on both sides of the arc.
            var headDirection = new Vector2(Mathf.Cos(TipAngle), Mathf.Sin(TipAngle));
            var headLength = band * 1.6f;
            var head1 = tip + tipDirection * headLength * 1.2f;
            var head2 = tip + headDirection * headLength;
            var head3 = tip - headDirection * headLength;

            // Only the upper part is redrawn; the lower rows keep the source pixels.
            for (var row = bandEnd; row < height; row++)
                for (var column = 0; column < width; column++)
                {
                    const int Subsamples = 4;
                    var inside = 0;
                    for (var subY = 0; subY < Subsamples; subY++)
                        for (var subX = 0; subX < Subsamples; subX++)
                        {
                            var position = new Vector2(column + ((subX + 0.5f) / Subsamples), row + ((subY + 0.5f) / Subsamples));
                            if (InArc(position, circleCenter, radius, band, 60, 330) || InTriangle(position, head1, head2, head3))
                                inside++;
                        }
                    if (inside == 0)
                        continue;
                    var colour = arrowColour;
                    // Alpha is the covered share of the 16 subsamples; 12 hits give 0.75.
                    colour.a = inside / (float)(Subsamples * Subsamples);
                    pixels[row * width + column] = colour;
                }

            texture.SetPixels(pixels);
            texture.Apply();
            return ToSprite(texture, source, "_reset");
        }

        // Averages the mostly opaque pixels of the given rows.
        private static Color Average(Color[] pixels, int width, int fromRow, int toRow, Color fallback)
        {
            var total = Color.clear;
            var weight = 0f;
            for (var row = fromRow; row < toRow; row++)
                for (var column = 0; column < width; column++)
                {
                    var colour = pixels[(row * width) + column];
                    // Pixels at or below half opacity are skipped, so soft edges do not pull the
                    // colour.
                    if (colour.a <= 0.5f)
                        continue;
                    total += colour * colour.a;
                    weight += colour.a;
                }
            var result = weight > 0 ? total / weight : fallback;
            result.a = 1;
            return result;
        }

        // Blends the colour over every pixel the shape covers, anti-aliased with 4x4 subsamples.
        private static void Fill(Color[] pixels, int width, int height, Func<Vector2, bool> inside, Color colour)
        {
            const int Subsamples = 4;
            for (var row = 0; row < height; row++)
                for (var column = 0; column < width; column++)
                {
                    var hits = 0;
                    for (var subY = 0; subY < Subsamples; subY++)
                        for (var subX = 0; subX < Subsamples; subX++)
                            if (inside(new Vector2(column + ((subX + 0.5f) / Subsamples), row + ((subY + 0.5f) / Subsamples))))
                                hits++;
                    if (hits == 0)
                        continue;
                    // For example, 4 of 16 hits give a coverage of 0.25.
                    var coverage = hits / (float)(Subsamples * Subsamples);
                    var existing = pixels[(row * width) + column];
                    var opaque = colour;
                    opaque.a = 1f;
                    var blended = Color.Lerp(existing, opaque, coverage);
                    // Alpha keeps the larger value, so a later shape never makes a pixel more
                    // transparent.
                    blended.a = Mathf.Max(existing.a, coverage);
                    pixels[(row * width) + column] = blended;
                }
        }

        /// <summary>
        /// Distances are measured to the infinite edge lines, so this only holds meaning for points
        /// already inside the triangle.
        /// </summary>
        private static bool Inset(Vector2 p, Vector2 a, Vector2 b, Vector2 c, float margin) =>
            DistanceToLine(p, a, b) >= margin && DistanceToLine(p, b, c) >= margin && DistanceToLine(p, c, a) >= margin;

        private static float DistanceToLine(Vector2 p, Vector2 a, Vector2 b)
        {
            var direction = (b - a).normalized;
            var offset = p - a;
            // Cross product with a unit direction gives the perpendicular distance. If a equals b,
            // the direction is zero and the result is always 0.
            return Mathf.Abs(offset.x * direction.y - offset.y * direction.x);
        }

        private static bool NearSegment(Vector2 p, Vector2 a, Vector2 b, float radius)
        {
            var segment = b - a;
            // Clamping t measures the distance to the segment, not to its whole line.
            var t = Mathf.Clamp01(Vector2.Dot(p - a, segment) / segment.sqrMagnitude);
            return (p - (a + segment * t)).magnitude <= radius;
        }

        private static bool InArc(Vector2 p, Vector2 centre, float radius, float thickness, float fromDegrees, float toDegrees)
        {
            var offset = p - centre;
            // The ring is as thick as the given thickness, centred on the radius.
            if (Mathf.Abs(offset.magnitude - radius) > thickness / 2f)
                return false;
            var angle = Mathf.Atan2(offset.y, offset.x) * Mathf.Rad2Deg;
            // Atan2 returns -180 to 180; mapped to 0 to 360. A range must have fromDegrees no
            // larger than toDegrees, and a range across 0 degrees matches nothing.
            if (angle < 0f)
                angle += 360f;
            return angle >= fromDegrees && angle <= toDegrees;
        }

        private static bool InTriangle(Vector2 p, Vector2 a, Vector2 b, Vector2 c)
        {
            float Side(Vector2 p1, Vector2 p2, Vector2 p3) => (p1.x - p3.x) * (p2.y - p3.y) - (p2.x - p3.x) * (p1.y - p3.y);

            var side1 = Side(p, a, b);
            var side2 = Side(p, b, c);
            var side3 = Side(p, c, a);
            var hasNegative = side1 < 0f || side2 < 0f || side3 < 0f;
            var hasPositive = side1 > 0f || side2 > 0f || side3 > 0f;
            // Inside, or on an edge, when the signs do not disagree; works for either winding.
            return !(hasNegative && hasPositive);
        }

        // Reads the sprite's area of its (possibly unreadable) texture into a new readable texture.
        private static Texture2D Copy(Sprite source, bool flip)
        {
            var texture = source.texture;
            var rect = source.textureRect;
            var width = Mathf.RoundToInt(rect.width);
            var height = Mathf.RoundToInt(rect.height);
            // A negative y scale, with the offset moved up by the rect's height, reads the rows in
            // reverse, which flips the image.
            var scale = new Vector2(rect.width / texture.width, (flip ? -1f : 1f) * rect.height / texture.height);
            var offset = new Vector2(rect.x / texture.width, (rect.y + (flip ? rect.height : 0f)) / texture.height);
            var target = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            var previous = RenderTexture.active;
            Graphics.Blit(texture, target, scale, offset);
            RenderTexture.active = target;
            var result = new Texture2D(width, height, TextureFormat.RGBA32, false);
            result.ReadPixels(new Rect(0, 0, width, height), 0, 0);
            result.Apply();
            // Restores whatever render texture was active before.
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(target);
            return result;
        }

        private static Sprite ToSprite(Texture2D texture, Sprite source, string suffix)
        {
            texture.name = source.name + suffix;
            // The pivot is centred and pixelsPerUnit matches the source, so the new icon sizes
            // like the original.
            var sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f), source.pixelsPerUnit);
            sprite.name = texture.name;
            return sprite;
        }
    }
}
