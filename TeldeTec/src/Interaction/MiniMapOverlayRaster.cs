/*
 * Rasterizes peer markers as anti-aliased notched arrowheads into an RGBA byte buffer. Render
 * clears the buffer, places each marker's normalized position inside a disk around the image
 * center and hands it to DrawPlane, which splits the shape into two triangles. DrawTriangle
 * estimates each pixel's coverage on a 3x3 sample grid, and BlendPixel composites the color over
 * what is already there. A counter passed by reference through these calls records how many pixels
 * first gain nonzero alpha, and Render returns that count.
 */
using System;

namespace TeldeTec.Interaction;

public readonly record struct MiniMapOverlayMarker(
    System.Numerics.Vector2 NormalizedPosition,
    float RotationDegrees,
    MiniMapOverlayColor Color,
    float Scale = 1f);

/// <summary>Pure RGBA peer-marker plane rasterizer.</summary>
public static class MiniMapPeerOverlayRaster
{
    public const int DefaultTextureSize = 192;
    private const int ReferenceTextureSize = 96;
    private const int AntiAliasSamples = 3;

    public static int Render(Span<byte> rgba, int width, int height, ReadOnlySpan<MiniMapOverlayMarker> markers)
    {
        // The buffer needs four bytes per pixel; a longer span is accepted, and only its first
        // width*height*4 bytes are touched.
        if (width <= 0 || height <= 0 || rgba.Length < width * height * 4)
        {
            throw new ArgumentOutOfRangeException(nameof(rgba));
        }

        rgba[..(width * height * 4)].Clear();
        var visibleCount = 0;
        // Markers reach at most 40% of the smaller side from the center, and shape size follows
        // that side relative to 96 px, so a 192-px texture doubles it.
        var maximumRadius = MathF.Min(width, height) * 0.4f;
        var scaleBasis = MathF.Min(width, height) / ReferenceTextureSize;
        for (var i = 0; i < markers.Length; i++)
        {
            var marker = markers[i];
            var normalized = marker.NormalizedPosition;
            var magnitude = normalized.Length();
            // Non-finite positions are skipped, and positions outside the unit disk are pulled
            // onto its rim.
            if (!float.IsFinite(magnitude))
            {
                continue;
            }

            if (magnitude > 1f && magnitude > float.Epsilon)
            {
                normalized /= magnitude;
            }

            // Example: at 192x192 the center is 95.5 and the radius 76.8, so an X of 0.5 puts the
            // marker center at 133.9.
            var centerX = (width - 1) * 0.5f + normalized.X * maximumRadius;
            var centerY = (height - 1) * 0.5f + normalized.Y * maximumRadius;
            // A non-finite scale falls back to 1, and the result is held to 0.45–1.65 before the
            // texture factor applies.
            var scale = Math.Clamp(float.IsFinite(marker.Scale) ? marker.Scale : 1f, 0.45f, 1.65f) * scaleBasis;
            DrawPlane(rgba, width, height, centerX, centerY, marker.RotationDegrees, scale, marker.Color, ref visibleCount);
        }

        return visibleCount;
    }

    private static void DrawPlane(Span<byte> pixels, int width, int height, float centerX, float centerY,
        float rotationDegrees, float scale, MiniMapOverlayColor color, ref int written)
    {
        var radians = rotationDegrees * MathF.PI / 180f;
        var cos = MathF.Cos(radians);
        var sin = MathF.Sin(radians);
        // The four outline points are the nose, the left wing tip, the inner notch and the right
        // wing tip. Each is scaled, rotated and then moved to the marker center, and the two
        // triangles share the nose-to-notch edge.
        var nose = Rotate(new System.Numerics.Vector2(0, 6.4f) * scale, cos, sin) + new System.Numerics.Vector2(centerX, centerY);
        var left = Rotate(new System.Numerics.Vector2(-5f, -4.8f) * scale, cos, sin) + new System.Numerics.Vector2(centerX, centerY);
        var center = Rotate(new System.Numerics.Vector2(0, -1.4f) * scale, cos, sin) + new System.Numerics.Vector2(centerX, centerY);
        var right = Rotate(new System.Numerics.Vector2(5f, -4.8f) * scale, cos, sin) + new System.Numerics.Vector2(centerX, centerY);
        DrawTriangle(pixels, width, height, nose, left, center, color, ref written);
        DrawTriangle(pixels, width, height, nose, center, right, color, ref written);
    }

    private static System.Numerics.Vector2 Rotate(System.Numerics.Vector2 value, float cos, float sin)
    {
        return new System.Numerics.Vector2(value.X * cos - value.Y * sin, value.X * sin + value.Y * cos);
    }

    private static void DrawTriangle(Span<byte> pixels, int width, int height, System.Numerics.Vector2 a,
        System.Numerics.Vector2 b, System.Numerics.Vector2 c, MiniMapOverlayColor color, ref int written)
    {
        // The bounding box is clamped to the image, so parts of a triangle that fall off the
        // canvas are never written.
        var left = Math.Clamp((int)MathF.Floor(MathF.Min(a.X, MathF.Min(b.X, c.X))), 0, width - 1);
        var right = Math.Clamp((int)MathF.Ceiling(MathF.Max(a.X, MathF.Max(b.X, c.X))), 0, width - 1);
        var top = Math.Clamp((int)MathF.Floor(MathF.Min(a.Y, MathF.Min(b.Y, c.Y))), 0, height - 1);
        var bottom = Math.Clamp((int)MathF.Ceiling(MathF.Max(a.Y, MathF.Max(b.Y, c.Y))), 0, height - 1);
        for (var y = top; y <= bottom; y++)
        {
            for (var x = left; x <= right; x++)
            {
                var covered = 0;
                for (var subY = 0; subY < AntiAliasSamples; subY++)
                {
                    for (var subX = 0; subX < AntiAliasSamples; subX++)
                    {
                        // Samples sit at 1/6, 1/2 and 5/6 of the pixel on each axis, giving a
                        // coverage count from 0 to 9.
                        var sample = new System.Numerics.Vector2(x + (subX + 0.5f) / AntiAliasSamples,
                            y + (subY + 0.5f) / AntiAliasSamples);
                        if (InsideTriangle(sample, a, b, c))
                        {
                            covered++;
                        }
                    }
                }

                if (covered == 0)
                {
                    continue;
                }

                var offset = (y * width + x) * 4;
                // Alpha scales with coverage and is rounded: with A of 255, full coverage gives
                // 255 and 4 of 9 samples give 113.
                var sourceAlpha = (color.A * covered + 4) / (AntiAliasSamples * AntiAliasSamples);
                BlendPixel(pixels, offset, color, sourceAlpha, ref written);
            }
        }
    }

    private static bool InsideTriangle(System.Numerics.Vector2 point, System.Numerics.Vector2 a,
        System.Numerics.Vector2 b, System.Numerics.Vector2 c)
    {
        var cross1 = Cross(b - a, point - a);
        var cross2 = Cross(c - b, point - b);
        var cross3 = Cross(a - c, point - c);
        // If all three edge cross products share a sign, the point is inside whatever the winding;
        // zero also counts, so points on an edge are inside.
        return (cross1 >= 0 && cross2 >= 0 && cross3 >= 0) || (cross1 <= 0 && cross2 <= 0 && cross3 <= 0);
    }

    private static void BlendPixel(Span<byte> pixels, int offset, MiniMapOverlayColor color, int sourceAlpha, ref int written)
    {
        if (sourceAlpha <= 0)
        {
            return;
        }

        var destinationAlpha = pixels[offset + 3];
        // A pixel is counted only when it first gains alpha; a sourceAlpha above 0 makes the
        // output alpha nonzero, so later blends on that pixel do not count it again.
        if (destinationAlpha == 0)
        {
            written++;
        }

        var inverseAlpha = 255 - sourceAlpha;
        // Straight-alpha over compositing with rounding: 128 over 255 gives 128 + 127 = 255.
        var outputAlpha = sourceAlpha + (destinationAlpha * inverseAlpha + 127) / 255;
        if (outputAlpha <= 0)
        {
            return;
        }

        pixels[offset] = BlendChannel(color.R, pixels[offset], sourceAlpha, destinationAlpha, inverseAlpha, outputAlpha);
        pixels[offset + 1] = BlendChannel(color.G, pixels[offset + 1], sourceAlpha, destinationAlpha, inverseAlpha, outputAlpha);
        pixels[offset + 2] = BlendChannel(color.B, pixels[offset + 2], sourceAlpha, destinationAlpha, inverseAlpha, outputAlpha);
        pixels[offset + 3] = (byte)outputAlpha;
    }

    private static byte BlendChannel(byte source, byte destination, int sourceAlpha, int destinationAlpha, int inverseAlpha, int outputAlpha)
    {
        // Weights the destination by its alpha times the uncovered share, then divides by the
        // output alpha with rounding; on an empty pixel this returns the source channel unchanged.
        return (byte)Math.Clamp((source * sourceAlpha + (destination * destinationAlpha * inverseAlpha + 127) / 255
            + outputAlpha / 2) / outputAlpha, 0, 255);
    }

    private static float Cross(System.Numerics.Vector2 left, System.Numerics.Vector2 right)
    {
        return left.X * right.Y - left.Y * right.X;
    }
}
