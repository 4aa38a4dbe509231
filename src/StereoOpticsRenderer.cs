using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace ImpactBlackout;

/// <summary>
/// Procedural optics shown on the haze layer. The scotoma is a dark, ragged blind patch just off
/// the centre of view, with a faint shimmering rim, as brain trauma leaves it.
/// </summary>
internal static class StereoOpticsRenderer
{
    private const int Size = 128;

    public static Texture2D CreateScotoma()
    {
        var texture = new Texture2D(Size, Size, TextureFormat.RGBA32, false);
        try
        {
            texture.name = "ImpactBlackout.Scotoma"; texture.hideFlags = HideFlags.DontUnloadUnusedAsset;
            texture.filterMode = FilterMode.Bilinear; texture.wrapMode = TextureWrapMode.Clamp;
            var pixels = new Il2CppStructArray<Color32>(Size * Size);
            for (int y = 0; y < Size; y++) for (int x = 0; x < Size; x++)
            {
                // The patch sits .18 right of and .1 above the centre; its edge wanders with a
                // low-frequency ripple so it does not read as a clean disc.
                float nx = (2 * x + 1f) / Size - 1f, ny = (2 * y + 1f) / Size - 1f;
                float dx = nx - .18f, dy = ny - .1f;
                float ripple = .06f * MathF.Sin(MathF.Atan2(dy, dx) * 5 + 1.3f) + .03f * MathF.Sin(dx * 19 + dy * 11);
                float radius = MathF.Sqrt(dx * dx + dy * dy) + ripple;
                // Opaque inside .22, gone by .38; the rim between shimmers brighter.
                float core = 1f - MotorRecovery.Smooth((radius - .22f) / .16f);
                float rim = MathF.Max(0f, 1f - MathF.Abs(radius - .3f) / .06f) * (.5f + .5f * MathF.Sin(nx * 41 + ny * 37));
                byte shade = (byte)MathF.Round(10 + 120 * rim * (1f - core));
                pixels[y * Size + x] = new(shade, shade, shade, (byte)MathF.Round(255 * Math.Clamp(core + .35f * rim, 0, 1)));
            }
            texture.SetPixels32(pixels); texture.Apply(false, true); return texture;
        }
        catch { UnityLifetime.Destroy(texture); throw; }
    }
}
