/*
 * Builds six textured quads under the eye camera, then changes only their colour, texture offset,
 * rotation and whether each is switched on. Bind checks the camera, picks a layer, a distance and
 * a shader, makes any missing textures and builds the planes in paint order. If one material lacks
 * the colour or texture property, the later planes are not built and the earlier ones are cleared.
 * Each plane caches its last colour and offset, so unchanged values are not sent to the material
 * again. Unbind frees the planes but keeps the textures for the next bind, and Dispose frees the
 * textures as well.
 */
using System;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using UnityEngine;
using UnityEngine.Rendering;

namespace ImpactBlackout;

// What appears on the eye camera: quads parented to it, drawn after the world.
//
// Everything is laid in once, when the camera binds. After that it only changes
// the tint, the offset in a texture and whether a plane is switched on.
//
// Each plane's object starts out switched off and is only switched on by Apply
// once it has something to show.
internal sealed class Overlay
{
    /// <summary>
    /// Number of blood mark textures; Splash ignores any variant outside 0 to 3.
    /// </summary>
    internal const int Splashes = 4;

    /// <summary>
    /// Quad sizes are set for this distance; when the planes sit further out, scale grows them so
    /// they fill the same part of the view.
    /// </summary>
    private const float BaseDistance = 0.25f;
    private const float Open = 4.6f;
    private const float Tight = 2.5f;
    /// <summary>
    /// Visor and Tight are quad widths at BaseDistance, before scale is applied.
    /// </summary>
    private const float Visor = 0.78f;

    private readonly Plane edge = new();
    private readonly Plane bloodA = new();
    private readonly Plane bloodB = new();
    private readonly Plane half = new();
    private readonly Plane ring = new();
    private readonly Plane fill = new();

    private readonly Texture2D[] splashes = new Texture2D[Splashes];
    private Texture2D mask, corners, hemi;

    private Camera bound;
    private int colorId, textureId;
    /// <summary>
    /// Ratio of the chosen distance to BaseDistance, set in Bind before any plane is built.
    /// </summary>
    private float scale = 1f, lastScale;
    /// <summary>
    /// True while the half plane has the identity rotation it is built with.
    /// </summary>
    private bool halfLeft = true;

    internal string Reason { get; private set; } = "not bound yet";
    internal string Description { get; private set; } = "";
    /// <summary>
    /// True only while the camera and all six planes are alive; one lost plane makes Bind rebuild
    /// everything.
    /// </summary>
    internal bool Bound => Native.Live(bound) && fill.Live && ring.Live
                        && edge.Live && bloodA.Live && bloodB.Live && half.Live;

    // ---- textures ---------------------------------------------------------
    private static Texture2D Texture(string name, int side, float[] alpha)
    {
        // Pixels are white and row-major, and only alpha varies; for example, 0.5 becomes
        // round(127.5) = 128. The alpha array must hold at least side × side values.
        var pixels = new Il2CppStructArray<Color32>(side * side);
        for (int y = 0; y < side; y++)
            for (int x = 0; x < side; x++)
                pixels[y * side + x] = new Color32(255, 255, 255,
                    (byte)MathF.Round(255f * Math.Clamp(alpha[y * side + x], 0f, 1f)));

        // No mipmaps, and the last argument marks the texture as linear.
        var t = new Texture2D(side, side, TextureFormat.RGBA32, false, true);
        try
        {
            t.name = $"ImpactBlackout {name}";
            t.hideFlags |= HideFlags.DontUnloadUnusedAsset;
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Bilinear;
            t.SetPixels32(pixels);
            // Dropping the CPU copy means the pixels cannot be read back later.
            t.Apply(updateMipmaps: false, makeNoLongerReadable: true);
            return t;
        }
        catch
        {
            // A half-made texture is released before the exception goes on.
            Native.Release(t);
            throw;
        }
    }

    /// <summary>
    /// Each texture is made only when missing, so textures that survive Unbind are reused. The
    /// blood seeds are 7919, 15838, 23757 and 31676.
    /// </summary>
    private void MakeTextures()
    {
        if (!Native.Live(mask)) mask = Texture("mask", 256, Gore.Tunnel(256));
        if (!Native.Live(corners)) corners = Texture("edges", 128, Gore.Edges(128));
        if (!Native.Live(hemi)) hemi = Texture("half field", 128, Gore.HalfField(128));

        // Four different marks, each from its own seed.
        for (var n = 0; n < splashes.Length; n++)
            if (!Native.Live(splashes[n]))
                splashes[n] = Texture("blood " + n, 256, Gore.Splash(256, (uint)(7919 * (n + 1))));
    }

    // ---- shader -----------------------------------------------------------
    private static readonly string[] Shaders = { "GUI/Text Shader", "UI/Default", "Sprites/Default" };

    /// <summary>
    /// Tries the names in list order and returns the first shader that exists and is supported, or
    /// null and an empty name.
    /// </summary>
    private static Shader PickShader(out string name)
    {
        foreach (var candidate in Shaders)
        {
            var s = Shader.Find(candidate);
            if (Native.Live(s) && s.isSupported)
            {
                name = candidate;
                return s;
            }
        }
        name = "";
        return null;
    }

    // ---- planes -----------------------------------------------------------
    private sealed class Plane
    {
        internal GameObject Root;
        internal Transform Place;
        internal Mesh Mesh;
        internal Material Material;
        /// <summary>
        /// Alpha starts at -1 so that the first Apply, even at zero, differs from the cache and
        /// writes the colour.
        /// </summary>
        internal float R, G, B, Alpha = -1f, Offset;

        internal bool Live => Native.Live(Root) && Native.Live(Material);

        internal void Clear()
        {
            if (Native.Live(Root)) Root.SetActive(false);
            Native.Release(Root);
            Native.Release(Mesh);
            Native.Release(Material);
            Root = null; Place = null; Mesh = null; Material = null;
            // Back to -1 so that the first Apply after a rebuild writes the colour again.
            Alpha = -1f;
            R = G = B = Offset = 0f;
        }
    }

    internal bool Bind(Camera camera)
    {
        // Same camera and every plane still alive: nothing to rebuild.
        if (Bound && Native.Same(bound, camera)) return true;
        Unbind();

        if (!HeadsetBinding.Usable(camera)) { Reason = "no eye camera"; return false; }

        // A negative result means the camera's culling mask leaves no layer to draw on.
        var layer = Gore.PickLayer(camera.cullingMask);
        if (layer < 0) { Reason = "camera draws no layer"; return false; }

        // With a near clip of 0.01 the distance stays 0.25, but with 0.3 it becomes 0.3 × 1.6 +
        // 0.02 = 0.5, so scale is 2.
        var distance = MathF.Max(BaseDistance, camera.nearClipPlane * 1.6f + 0.02f);
        // The far clip must lie more than 0.05 beyond the planes or they would be clipped away.
        if (camera.farClipPlane <= distance + 0.05f) { Reason = "clip planes exclude the overlay"; return false; }

        var shader = PickShader(out var shaderName);
        if (shader == null) { Reason = "no usable transparent shader"; return false; }

        try
        {
            MakeTextures();
            scale = distance / BaseDistance;
            // Apply and Run use these ids to set colour and offset.
            colorId = Shader.PropertyToID("_Color");
            textureId = Shader.PropertyToID("_MainTex");

            // Drawn in this order, one render queue step apart.
            if (!Build(edge, camera, shader, corners, distance - 0.004f, Visor, 0, layer)
             || !Build(bloodA, camera, shader, splashes[0], distance - 0.008f, Visor, 1, layer)
             || !Build(bloodB, camera, shader, splashes[1], distance - 0.010f, Visor, 2, layer)
             || !Build(half, camera, shader, hemi, distance - 0.011f, 1f, 3, layer)
             || !Build(ring, camera, shader, mask, distance - 0.012f, Tight, 4, layer)
             || !Build(fill, camera, shader, Texture2D.whiteTexture, distance, Tight, 5, layer))
            {
                // Build fails only when a material lacks a property. The || chain stops at the
                // first failure, and Unbind then clears the planes built so far.
                Reason = $"{shaderName} lacks _Color or _MainTex";
                Unbind();
                return false;
            }

            bound = camera;
            lastScale = Tight;
            // Matches the identity rotation that Build gives the half plane.
            halfLeft = true;
            Reason = "";
            Description = $"camera '{camera.name}', layer {layer}, {shaderName}, {distance:0.00} m";
            return true;
        }
        catch
        {
            // On any exception, every plane made so far is cleared before rethrowing.
            Unbind();
            throw;
        }
    }

    private bool Build(Plane plane, Camera camera, Shader shader, Texture texture,
        float z, float size, int order, int layer)
    {
        // The material is stored before the property check, so a failed Build is still released by
        // Clear.
        var mat = new Material(shader);
        plane.Material = mat;
        if (!mat.HasProperty("_Color") || !mat.HasProperty("_MainTex")) return false;

        mat.hideFlags |= HideFlags.DontUnloadUnusedAsset;
        mat.renderQueue = 4000 + order;  // after the world, in paint order
        mat.mainTexture = texture;
        // Where the shader offers it, depth testing is turned off so the world's depth cannot hide
        // the planes.
        if (mat.HasProperty("_ZTest")) mat.SetInt("_ZTest", (int)CompareFunction.Always);

        var go = GameObject.CreatePrimitive(PrimitiveType.Quad);
        plane.Root = go;
        // Built switched off; Apply switches it on once its alpha is above zero.
        go.SetActive(false);
        go.name = "ImpactBlackout overlay " + order;
        go.layer = layer;

        var col = go.GetComponent<Collider>();
        // The primitive's collider is disabled and released, so the quad takes no part in physics.
        if (Native.Live(col)) { col.enabled = false; Native.Release(col); }

        var t = go.transform;
        plane.Place = t;
        // Local values are relative to the camera, so the plane follows the head.
        t.SetParent(camera.transform, worldPositionStays: false);
        t.localPosition = new Vector3(0f, 0f, z);
        t.localRotation = Quaternion.identity;
        t.localScale = new Vector3(size * scale, size * scale, 1f);

        // Reading MeshFilter.mesh gives this object its own mesh copy, which the plane owns and
        // Clear releases.
        var mesh = go.GetComponent<MeshFilter>().mesh;
        plane.Mesh = mesh;
        mesh.hideFlags |= HideFlags.DontUnloadUnusedAsset;
        // White vertex colours leave _Color as the only tint for shaders that multiply by the
        // vertex colour.
        var white = new Il2CppStructArray<Color>(mesh.vertexCount);
        for (int i = 0; i < white.Length; i++) white[i] = Color.white;
        mesh.colors = white;
        mesh.bounds = new Bounds(Vector3.zero, new Vector3(1000f, 1000f, 1000f));  // never culled

        var mr = go.GetComponent<MeshRenderer>();
        mr.sharedMaterial = mat;
        mr.shadowCastingMode = ShadowCastingMode.Off;
        mr.receiveShadows = false;
        mr.sortingOrder = 32_000 + order;
        return true;
    }

    // Puts one of the blood marks on one of the two blood planes, turned by the
    // given angle, and resets its scroll.
    internal void Splash(int slot, int variant, float degrees)
    {
        // Any slot other than 0 uses the second blood plane.
        var plane = slot == 0 ? bloodA : bloodB;
        if (!plane.Live || variant < 0 || variant >= Splashes || !Native.Live(splashes[variant])) return;

        plane.Material.mainTexture = splashes[variant];

        // A half-angle rotation about the view axis; for example, 90 degrees gives tilt π/4 and
        // (0, 0, 0.707, 0.707), a 90° roll.
        var tilt = 0.5f * degrees * MathF.PI / 180f;
        if (Native.Live(plane.Place))
            plane.Place.localRotation = new Quaternion(0f, 0f, MathF.Sin(tilt), MathF.Cos(tilt));

        // Forces Run to carry it through even at the resting offset.
        plane.Offset = -1f;
        Run(plane, 0f);
    }

    // ---- drawing ----------------------------------------------------------
    private void Face(bool left)
    {
        // (0, 0, 1, 0) turns the half plane 180° about the view axis, so the field faces the other
        // side.
        halfLeft = left;
        if (Native.Live(half.Place))
            half.Place.localRotation = left ? Quaternion.identity : new Quaternion(0f, 0f, 1f, 0f);
    }

    private void Run(Plane plane, float run)
    {
        // Changes under 0.0005 are skipped; Splash sets Offset to -1 to get past this check.
        if (!plane.Live || MathF.Abs(run - plane.Offset) < 0.0005f) return;
        // Only the vertical texture offset moves.
        var offset = new Vector2(0f, run);
        plane.Material.SetTextureOffset(textureId, offset);
        plane.Offset = run;
    }

    /// <summary>
    /// Zero alpha on every plane switches off any that are showing.
    /// </summary>
    internal void Hide()
    {
        Apply(edge, 0, 0, 0, 0);
        Apply(bloodA, 0, 0, 0, 0);
        Apply(bloodB, 0, 0, 0, 0);
        Apply(half, 0, 0, 0, 0);
        Apply(ring, 0, 0, 0, 0);
        Apply(fill, 0, 0, 0, 0);
    }

    private void Apply(Plane plane, float alpha, float r, float g, float b)
    {
        // Negative, tiny and NaN alphas all become exactly 0.
        if (!(alpha > 0.001f)) alpha = 0f;
        // Nothing is written when both the colour and the alpha match the cache.
        if (alpha == plane.Alpha && r == plane.R && g == plane.G && b == plane.B) return;
        if (!plane.Live) return;

        var colour = new Color(r, g, b, alpha);
        plane.Material.SetColor(colorId, colour);

        var visible = alpha > 0f;
        // SetActive is called only when the plane goes from hidden to visible or back.
        if (visible != (plane.Alpha > 0f)) plane.Root.SetActive(visible);
        plane.Alpha = alpha;
        plane.R = r;
        plane.G = g;
        plane.B = b;
    }

    /// <summary>
    /// Frees the planes only; the textures stay for the next Bind.
    /// </summary>
    internal void Unbind()
    {
        edge.Clear();
        bloodA.Clear();
        bloodB.Clear();
        half.Clear();
        ring.Clear();
        fill.Clear();
        bound = null;
        Description = "";
    }

    internal void Dispose()
    {
        Unbind();
        Native.Release(mask);
        Native.Release(corners);
        Native.Release(hemi);
        mask = null;
        corners = null;
        hemi = null;
        for (int n = 0; n < splashes.Length; n++) { Native.Release(splashes[n]); splashes[n] = null; }
    }
}
