using UnityEngine;

namespace Quariza.Fixedheim
{
    // Rasterizes a shape + solid fill colour into a Sprite at runtime. The result is transparent
    // outside the shape and, optionally, embossed and cut with darker grooves.
    //
    // Anti-aliasing: rather than sampling each pixel once (giving a hard, aliased staircase on every
    // diagonal edge), each output pixel accumulates SuperSample * SuperSample = 4x4 = 16 sub-samples, so a
    // boundary pixel's alpha reads as the *fraction* of that pixel the shape actually covers. That alpha is
    // blended by Unity as an ordinary alpha blend over whatever sits behind the icon, so the edge comes out
    // smoothly feathered instead of jagged.
    internal static class IconShapeGenerator
    {
        // Fill colour of the generated icons.
        public static readonly Color32 SlateColor = new Color32(148, 140, 122, 255);

        /// <summary>
        /// Shape coordinates are in pixel units of this square. Row 0 is the bottom of a Unity
        /// texture, so the lid (high y) ends up at the top of the icon.
        /// </summary>
        private const int Size = 128;

        // Each output pixel averages SuperSample * SuperSample sub-samples, so a boundary pixel's alpha
        // is the fraction of it the shape covers. The cost grows with the square of this value; 1 turns
        // the supersampling off entirely.
        private const int SuperSample = 4;

        private delegate bool ShapeTest(Vector2 point);

        /// <summary>
        /// The sprite is built once and reused by every TrashCan() call.
        /// </summary>
        private static Sprite _trashCan;

        // A rubbish bin seen from the front: a body that widens toward the top, a wider lid band on
        // top of it and a small handle on the lid.
        private static bool TrashCanShape(Vector2 p)
        {
            float x = p.x, y = p.y;

            // Lid band spans x 22..106 and y 92..102, wider than the body's widest point of
            // 30..98.
            if (y >= 92f && y <= 102f && Mathf.Abs(x - 64f) <= 42f)
            {
                return true;
            }

            // Handle spans x 51..77 and sits directly on top of the lid band.
            if (y >= 102f && y <= 113f && Mathf.Abs(x - 64f) <= 13f)
            {
                return true;
            }

            if (y >= 14f && y <= 91f)
            {
                // The body's half-width grows linearly from 27 at y=14 (x 37..91) to 34 at y=91 (x
                // 30..98), which gives the tapered front.
                float t = (y - 14f) / 77f;
                float halfWidth = Mathf.Lerp(27f, 34f, t);
                return Mathf.Abs(x - 64f) <= halfWidth;
            }

            return false;
        }

        // Three vertical ribs on the body and a line just below the lid.
        private static bool TrashCanGroove(Vector2 p)
        {
            float x = p.x, y = p.y;

            if (y >= 28f && y <= 78f)
            {
                float dx = Mathf.Abs(x - 64f);
                // Centre rib is 5 units wide (x 61.5..66.5).
                if (dx <= 2.5f)
                {
                    return true;
                }

                // Side ribs sit 15 units either side of the centre, at x 49 and x 79, each 5 units
                // wide.
                if (Mathf.Abs(dx - 15f) <= 2.5f)
                {
                    return true;
                }
            }

            // Line y 88..90.5 is just under the lid and 1 unit narrower per side than the body at
            // that height.
            if (y >= 88f && y <= 90.5f && Mathf.Abs(x - 64f) <= 33f)
            {
                return true;
            }

            return false;
        }

        public static Sprite TrashCan()
        {
            // Unity's overloaded null check also treats a destroyed sprite as null, so a destroyed
            // cache entry is rebuilt here.
            if (_trashCan == null)
            {
                _trashCan = Rasterize(
                    TrashCanShape, "Quariza.Fixedheim.Generated.TrashCan",
                    SlateColor,
                    emboss: true, groove: TrashCanGroove);
            }

            return _trashCan;
        }

        private static float SampleCoverage(float[,] coverage, int x, int y)
        {
            // Pixels outside the texture read as empty, so the outermost shape pixels still see a
            // slope and get lit like any other edge.
            if (x < 0 || x >= Size || y < 0 || y >= Size)
            {
                return 0f;
            }

            return coverage[x, y];
        }

        // Treats the rasterized shape as a height field and lights it with a fixed top-left light:
        // lit slopes come out brighter and the opposite faces darker, which gives the icon a slight
        // 3D relief. Groove pixels are darkened in proportion to how much of them the groove covers.
        private static Sprite Rasterize(
            ShapeTest shape,
            string name,
            Color32 baseColor,
            bool emboss,
            ShapeTest groove = null)
        {
            float[,] coverage = new float[Size, Size];
            float sub = 1f / SuperSample;
            for (int py = 0; py < Size; py++)
            {
                for (int px = 0; px < Size; px++)
                {
                    int hits = 0;

                    for (int sy = 0; sy < SuperSample; sy++)
                    {
                        for (int sx = 0; sx < SuperSample; sx++)
                        {
                            // With sub = 0.25, the sample points sit at offsets 0.125, 0.375,
                            // 0.625 and 0.875 inside the pixel, so they never land on the pixel
                            // boundary.
                            float x = px + (sx + 0.5f) * sub;
                            float y = py + (sy + 0.5f) * sub;
                            if (shape(new Vector2(x, y)))
                            {
                                hits++;
                            }
                        }
                    }

                    // For example, 6 of 16 hits gives coverage 0.375, which becomes alpha 96.
                    coverage[px, py] = hits / (float)(SuperSample * SuperSample);
                }
            }

            // Same fractional coverage as the outer shape, but for the groove test: at a groove's edges a
            // pixel is blended in proportion to how much of it the groove covers, rather than snapped
            // fully dark the instant any sample touched it. That gives the dark line a feathered edge too.
            float[,] grooveCoverage = null;
            if (groove != null)
            {
                grooveCoverage = new float[Size, Size];
                for (int py = 0; py < Size; py++)
                {
                    for (int px = 0; px < Size; px++)
                    {
                        // Pixels outside the shape skip the groove test. Their groove coverage
                        // stays 0 and is never read, because the colour pass exits early when
                        // coverage is 0.
                        if (coverage[px, py] <= 0f)
                        {
                            continue;
                        }

                        int hits = 0;
                        for (int sy = 0; sy < SuperSample; sy++)
                        {
                            for (int sx = 0; sx < SuperSample; sx++)
                            {
                                float x = px + (sx + 0.5f) * sub;
                                float y = py + (sy + 0.5f) * sub;
                                if (groove(new Vector2(x, y)))
                                {
                                    hits++;
                                }
                            }
                        }

                        grooveCoverage[px, py] = hits / (float)(SuperSample * SuperSample);
                    }
                }
            }

            Color32[] pixels = new Color32[Size * Size];
            // The light comes from the left (-x), from above (+y) and from in front of the icon
            // (+z).
            Vector3 lightDir = new Vector3(-0.45f, 0.60f, 0.65f).normalized;

            for (int py = 0; py < Size; py++)
            {
                for (int px = 0; px < Size; px++)
                {
                    float cov = coverage[px, py];
                    byte alpha = (byte)Mathf.RoundToInt(cov * 255f);

                    // Fully transparent pixels still carry the fill RGB. Bilinear filtering at the
                    // outline therefore blends toward the fill colour rather than toward black.
                    if (!emboss || cov <= 0f)
                    {
                        pixels[py * Size + px] = new Color32(baseColor.r, baseColor.g, baseColor.b, alpha);
                        continue;
                    }

                    float hL = SampleCoverage(coverage, px - 1, py);
                    float hR = SampleCoverage(coverage, px + 1, py);
                    float hD = SampleCoverage(coverage, px, py - 1);
                    float hU = SampleCoverage(coverage, px, py + 1);

                    // Coverage differences act as height slopes, magnified by 3.5. A flat interior
                    // gets normal (0,0,1), so lit is about 0.82 + 0.66 * 0.5 ≈ 1.15, slightly
                    // brighter than the base colour.
                    Vector3 normal = new Vector3(-(hR - hL) * 3.5f, -(hU - hD) * 3.5f, 1f).normalized;
                    float lit = 0.82f + Vector3.Dot(normal, lightDir) * 0.5f;
                    // The clamp keeps steep outline faces from going near black or washing out.
                    lit = Mathf.Clamp(lit, 0.45f, 1.50f);

                    if (groove != null)
                    {
                        float grooveCov = grooveCoverage[px, py];
                        // Full groove coverage multiplies brightness by 0.58; partial coverage
                        // darkens proportionally.
                        lit *= 1f - 0.42f * grooveCov;
                    }

                    // lit can reach 1.5, so channels above 170 would pass 255 without the clamp.
                    byte r = (byte)Mathf.Clamp(Mathf.RoundToInt(baseColor.r * lit), 0, 255);
                    byte g = (byte)Mathf.Clamp(Mathf.RoundToInt(baseColor.g * lit), 0, 255);
                    byte b = (byte)Mathf.Clamp(Mathf.RoundToInt(baseColor.b * lit), 0, 255);

                    pixels[py * Size + px] = new Color32(r, g, b, alpha);
                }
            }

            // The texture is created with mipmaps. Apply() uploads the pixels and builds the mip
            // chain, so it must come after SetPixels32.
            Texture2D texture = new Texture2D(Size, Size, TextureFormat.RGBA32, true);
            texture.SetPixels32(pixels);
            texture.Apply();
            texture.name = name;

            texture.filterMode = FilterMode.Bilinear;
            texture.wrapMode = TextureWrapMode.Clamp;

            // The pivot is at the centre and the scale is 100 pixels per unit, so the sprite
            // measures 1.28 units across.
            Sprite sprite = Sprite.Create(
                texture,
                new Rect(0f, 0f, Size, Size),
                new Vector2(0.5f, 0.5f),
                100f);
            sprite.name = name;

            return sprite;
        }
    }
}
