/*
 * Draws two camera-attached quads over the view for a blackout effect: a black veil in front and a
 * haze layer behind it whose mesh UVs are rewritten to form a tunnel, scotoma or blood spatter.
 * Bind builds the materials and quads under the eye, Present is called each frame with the frame
 * values and injury values, and Hide, Unbind and Dispose release progressively more. The two quads
 * share one cached white-vertex mesh copy. The haze quad uses its own dynamic copy, whose UVs are
 * scaled from the fitted view size stored by FitToEye. Cached last-applied values skip material
 * writes when nothing changed.
 */
using System;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.Rendering;

namespace ImpactBlackout;

internal sealed class BlackoutOverlay
{
	private const float Distance = 0.25f;
	/// <summary>
	/// The black quad sits BlackOffset nearer than the haze quad when both use the default depth.
	/// Fitting pads the viewport by ViewportOverscan on each side.
	/// </summary>
	private const float BlackOffset = 0.01f; const float QuadSize = 2.5f, NearMargin = 0.015f, ViewportOverscan = 0.05f;
	private const int UiLayer = 5; private const int TextureSize = 256;
	private const double FitInterval = 0.25;
	private GameObject? _blackQuad;
	private GameObject? _hazeQuad;
	private MeshRenderer? _blackRenderer;
	private MeshRenderer? _hazeRenderer;
	private Material? _blackMaterial;
	private Material? _hazeMaterial;
	private Texture2D? _hazeTexture;
	private Texture2D? _scotoma;
	private Texture2D? _bloodSpatter;
	private Mesh? _quadMesh;
	private Mesh? _tunnelMesh;
	private Il2CppStructArray<Vector2>? _tunnelUvs;
	private Vector2[]? _baseUvs;
	private Vector2 _viewUvHalf;
	private bool _warnedAboutShader;
	private float _lastBlack;
	private float _lastHaze;
	private float _lastVeilGray;
	private Vector2 _lastUvOffset;
	private bool _scotomaActive;
	private bool _spatterActive;
	private Color _lastHazeTint;
	private double _nextFit;
	/// <summary>
	/// Falls back to layer 5 when no quad is alive.
	/// </summary>
	public int Layer => UnityLifetime.IsAlive(_blackQuad) ? _blackQuad!.layer : UiLayer;
	public string ShaderName => UnityLifetime.IsAlive(_blackMaterial) && UnityLifetime.IsAlive(_blackMaterial!.shader) ? _blackMaterial.shader.name : "unavailable";
	/// <summary>
	/// True only when every quad, renderer, material, the haze texture and both meshes are alive.
	/// Bind uses it as its success test.
	/// </summary>
	public bool IsBound => UnityLifetime.IsAlive(_blackQuad) && UnityLifetime.IsAlive(_hazeQuad) && UnityLifetime.IsAlive(_blackRenderer) && UnityLifetime.IsAlive(_hazeRenderer) && UnityLifetime.IsAlive(_blackMaterial) && UnityLifetime.IsAlive(_hazeMaterial) && UnityLifetime.IsAlive(_hazeTexture) && UnityLifetime.IsAlive(_quadMesh) && UnityLifetime.IsAlive(_tunnelMesh);
	/// <summary>
	/// Quads are placed on layer 5, so a camera that culls that layer would never show them.
	/// </summary>
	public static bool IsLayerVisible(Camera eye) => (eye.cullingMask & (1 << UiLayer)) != 0;

	/// <summary>
	/// Unbinds first so a rebind never leaves the previous quads behind. Returns false when the eye
	/// is gone, does not render layer 5, or no shader is usable. Any exception unbinds and is
	/// rethrown.
	/// </summary>
	public bool Bind(Camera eye, Action<string> warn)
	{
		Unbind();
		if (!UnityLifetime.IsAlive(eye) || !IsLayerVisible(eye)) return false;
		var parent = eye.transform;
		if (!UnityLifetime.IsAlive(parent)) return false;
		try
		{
			var blackMaterial = CreateBlackMaterial(warn);
			if (!UnityLifetime.IsAlive(blackMaterial)) return false;
			// The haze material copies the black material's shader setup, then gets its own
			// texture. It sorts at 32766, just below the black quad's 32767.
			var hazeMaterial = new Material(blackMaterial);
			_hazeMaterial = hazeMaterial;
			hazeMaterial.name = "ImpactBlackout.Haze"; hazeMaterial.renderQueue = 4000; hazeMaterial.mainTexture = GetHazeTexture();
			_blackQuad = CreateQuad(parent, "ImpactBlackout.Blackout", blackMaterial!, 32767, false, out _blackRenderer);
			_hazeQuad = CreateQuad(parent, "ImpactBlackout.Haze", hazeMaterial, 32766, true, out _hazeRenderer);
			if (IsBound) return true;
			Unbind(); return false;
		}
		catch { Unbind(); throw; }
	}

	public void Present(Camera eye, double now, BlackoutFrame frame, TraumaPresentation injury = default)
	{
		// Brain injury maps linearly from .04 to .83 onto 0 to .93. For example, Brain .435 gives
		// .5 × .93 = .465. bloodSet is the largest of spatter, Pain × .56, that value and
		// Concussion × .24. Spatter shows only while the black and tunnel layers are not nearly
		// opaque.
		var bloodInjury = Mathf.InverseLerp(.04f,.83f,injury.Brain)*.93f; var visibleSpatter = frame.BloodSpatter > .018f && frame.BlackAlpha<.98f && frame.TunnelAlpha<.7f; var bloodSet = Mathf.Max(frame.BloodSpatter,Mathf.Max(injury.Pain*.56f,Mathf.Max(bloodInjury,injury.Concussion*.24f)));
		// Nothing visible hides both quads. Hide also clears _nextFit, so the next visible frame
		// refits at once.
		if (frame.BlackAlpha <= .001f && frame.TunnelAlpha <= .001f && bloodSet <= .001f) { Hide(); return; }
		// Refits at most every FitInterval seconds of the supplied clock.
		if (now >= _nextFit) { _nextFit = now + FitInterval; FitToEye(eye); }
		// A fully black frame hides the haze, since it could not be seen.
		float hazeAlpha = frame.BlackAlpha >= 1 ? 0 : Mathf.Max(frame.TunnelAlpha, bloodSet);
		var visibleScotoma = !visibleSpatter && injury.Brain > .045f && frame.TunnelAlpha<.45f && injury.Pain < .48f && (injury.Brain > .13f || injury.Concussion < .08f);
		if (hazeAlpha > 0 && UnityLifetime.IsAlive(_hazeMaterial))
		{
			if (visibleScotoma && !UnityLifetime.IsAlive(_scotoma)) _scotoma = StereoOpticsRenderer.CreateScotoma();
			if (visibleSpatter && !UnityLifetime.IsAlive(_bloodSpatter)) _bloodSpatter = WorldStainAssets.CreateTexture(StainKind.Spatter);
			// The texture priority is spatter, then scotoma, then procedural haze. The `if` guards
			// only the texture swap; the rest runs each time. beat is sin(t·bpm·π/30), one cycle
			// per heartbeat, with bpm floored at 55. Offset wobbles with concussion and, for
			// scotoma, with brain injury. The radius is fixed for spatter, pulses for scotoma, and
			// otherwise is capped at .91 under pain or 1.1 under concussion. UVs are rewritten
			// only when the radius changes or the offset moves more than about .0007.
			if (visibleSpatter != _spatterActive || visibleScotoma != _scotomaActive || visibleScotoma && !UnityLifetime.SameLiving(_hazeMaterial!.mainTexture,_scotoma)) _hazeMaterial!.mainTexture=visibleSpatter?_bloodSpatter:visibleScotoma?_scotoma:GetHazeTexture(); _scotomaActive=visibleScotoma; _spatterActive=visibleSpatter; float t=(float)now, beat=Mathf.Sin(t*Mathf.Max(55,frame.HeartBpm)*MathF.PI/30), amplitude=(visibleScotoma?.020f*injury.Brain:0)+.048f*injury.Concussion; var offset=new Vector2(amplitude*Mathf.Sin(t*6.5f),amplitude*.52f*Mathf.Cos(t*4.1f)); float tunnelRadius=visibleSpatter?.9f:visibleScotoma?.65f+injury.Brain*.44f+.018f*beat:Mathf.Min(frame.TunnelRadius,injury.Pain>.01f?.91f:injury.Concussion>.01f?1.1f:2); if(_lastRadius!=tunnelRadius || (_lastUvOffset-offset).sqrMagnitude>5e-07f) SetTunnelRadius(tunnelRadius,offset);
		}
		// Spatter uses a fixed dark red. Otherwise, gray (.018 for scotoma, else _hazeTint) is
		// blended toward red by Pain. The tint-changed flag forces a color write even when alpha
		// is unchanged.
		var hazeColor=visibleSpatter?new Color(.43f,.065f,.085f):Color.Lerp(Color.white*(visibleScotoma?.018f:_hazeTint),new Color(.57f,.05f,.032f),injury.Pain); SetLayer(_hazeQuad, _hazeMaterial, hazeColor, hazeAlpha, ref _lastHaze, hazeColor!=_lastHazeTint); _lastHazeTint=hazeColor;
		SetLayer(_blackQuad, _blackMaterial, frame.VeilGray, frame.BlackAlpha, ref _lastBlack, !(_lastVeilGray == frame.VeilGray));
		_lastVeilGray = frame.VeilGray;
	}

	/// <summary>
	/// Leaves objects alive so the next Present can show them again.
	/// </summary>
	public void Hide() { HideQuad(_blackQuad, ref _lastBlack); HideQuad(_hazeQuad, ref _lastHaze); _nextFit = 0; }
	/// <summary>
	/// Destroys quads and materials but keeps textures and meshes for the next Bind. Setting
	/// _lastRadius to -1 forces the tunnel UVs to be rewritten.
	/// </summary>
	public void Unbind()
	{
		Hide(); UnityLifetime.Destroy(_blackQuad); UnityLifetime.Destroy(_hazeQuad); UnityLifetime.Destroy(_blackMaterial); UnityLifetime.Destroy(_hazeMaterial);
		_blackQuad = null; _hazeQuad = null; _blackRenderer = null; _hazeRenderer = null; _blackMaterial = null; _hazeMaterial = null; _lastRadius=-1; _scotomaActive = false; _spatterActive=false; _lastHazeTint=default;
	}
	/// <summary>
	/// Full teardown, which also frees the cached textures, meshes and UV buffers.
	/// </summary>
	public void Dispose()
	{
		Unbind(); UnityLifetime.Destroy(_hazeTexture); UnityLifetime.Destroy(_scotoma); UnityLifetime.Destroy(_bloodSpatter); UnityLifetime.Destroy(_quadMesh); UnityLifetime.Destroy(_tunnelMesh);
		_hazeTexture = null; _scotoma = null; _bloodSpatter = null; _quadMesh = null; _tunnelMesh = null; _tunnelUvs = null; _baseUvs = null;
	}

	/// <summary>
	/// The quad starts inactive and is shown only by SetLayer once its alpha is positive. It is
	/// forced onto layer 5 and its collider is removed. The tunnel quad gets the dynamic mesh copy;
	/// the other gets the shared one.
	/// </summary>
	private GameObject CreateQuad(Transform parent, string name, Material material, int order, bool isTunnel, out MeshRenderer renderer)
	{
		var quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
		if (!UnityLifetime.IsAlive(quad)) throw new InvalidOperationException("Unity could not create a stereo quad.");
		try
		{
			quad.SetActive(false) ; quad.name = name;
			var layer = LayerMask.NameToLayer("UI"); quad.layer = layer == UiLayer ? layer : UiLayer;
			var collider = quad.GetComponent<MeshCollider>(); if (UnityLifetime.IsAlive(collider)) { collider.enabled = false; UnityLifetime.Destroy(collider); }
			var filter = quad.GetComponent<MeshFilter>(); renderer = quad.GetComponent<MeshRenderer>();
			if (!UnityLifetime.IsAlive(filter) || !UnityLifetime.IsAlive(renderer)) throw new InvalidOperationException("Unity's quad is missing its mesh or renderer.");
			var mesh = GetQuadMesh(filter.sharedMesh); filter.sharedMesh = isTunnel ? GetTunnelMesh(mesh) : mesh;
			renderer.sharedMaterial = material; renderer.sortingOrder = order;
			renderer.shadowCastingMode = ShadowCastingMode.Off; renderer.receiveShadows = false;
			renderer.lightProbeUsage = LightProbeUsage.Off; renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
			renderer.allowOcclusionWhenDynamic = false;
			var transform = quad.transform; transform.SetParent(parent, false); transform.localRotation = Quaternion.identity;
			// Initial depths are .25 for the tunnel and .24 for the black quad, until FitToEye
			// runs.
			ApplyGeometry(transform, new Vector3(QuadSize, QuadSize, 1), isTunnel?Distance:.24f); return quad;
		}
		catch { UnityLifetime.Destroy(quad); throw; }
	}

	/// <summary>
	/// Built once. The source UVs are saved as _baseUvs and a same-length buffer is allocated, so
	/// SetTunnelRadius can rescale from the originals each time without drift.
	/// </summary>
	private Mesh GetTunnelMesh(Mesh source)
	{
		if (UnityLifetime.IsAlive(_tunnelMesh)) return _tunnelMesh!;
		var mesh = UnityEngine.Object.Instantiate(source); try
		{
			var sourceUvs=mesh.uv; _baseUvs=new Vector2[sourceUvs.Length]; for(int i=0;i<sourceUvs.Length;i++)_baseUvs[i]=sourceUvs[i]; _tunnelUvs=new(sourceUvs.Length); mesh.MarkDynamic(); mesh.hideFlags=HideFlags.DontUnloadUnusedAsset; _tunnelMesh=mesh; return mesh;
		}
		catch { UnityLifetime.Destroy(mesh); throw; }
	}

	private void SetTunnelRadius(float radius, Vector2 offset)
	{
		// Each UV becomes .5 + (base − .5) × scale + offset. Base (1, 1) with scale (2, 2) and
		// zero offset gives (1.5, 1.5), so the texture shrinks around the center. It returns early
		// while the mesh or buffers are gone.
		var mesh = _tunnelMesh; var baseUvs = _baseUvs; var uvs = _tunnelUvs; if(!UnityLifetime.IsAlive(mesh) || baseUvs==null || uvs==null || uvs.WasCollected)return; var scale=GetTunnelUvScale(_viewUvHalf,radius); for(int i=0;i<baseUvs.Length;i++)uvs[i]=new(.5f+(baseUvs[i].x-.5f)*scale.x+offset.x,.5f+(baseUvs[i].y-.5f)*scale.y+offset.y); mesh!.uv=uvs; _lastRadius=radius;
		_lastUvOffset=offset;
	}

	/// <summary>
	/// angle is .7 / (2 × radius), divided by each fitted half-size. Radius .35 with eyeHalf (.5,
	/// .5) gives angle 1 and scale (2, 2). Radius and divisors are floored to avoid division by
	/// zero.
	/// </summary>
	internal static Vector2 GetTunnelUvScale(Vector2 eyeHalf, float radius)
	{
		const float Feather = .7f; var distance = Mathf.Max(.015f,radius); var angle=Feather/(2*distance);
		return new(angle/Mathf.Max(.01f,eyeHalf.x), angle/Mathf.Max(.01f,eyeHalf.y));
	}

	/// <summary>
	/// Vertex colors are set to opaque white so the material color alone sets tint and alpha.
	/// </summary>
	private Mesh GetQuadMesh(Mesh source)
	{
		if (UnityLifetime.IsAlive(_quadMesh)) return _quadMesh!;
		if (!UnityLifetime.IsAlive(source)) throw new InvalidOperationException("Unity did not supply a primitive quad mesh.");
		var mesh = UnityEngine.Object.Instantiate(source); try
		{
			var colors = new Il2CppStructArray<Color32>(mesh.vertexCount); for (int i = 0; i < colors.Length; i++) colors[i] = new(255, 255, 255, 255);
			mesh.colors32 = colors; mesh.hideFlags = HideFlags.DontUnloadUnusedAsset; _quadMesh = mesh; return mesh;
		}
		catch { UnityLifetime.Destroy(mesh); throw; }
	}

	/// <summary>
	/// Prefers Sprites/Default with ZTest Always and ZWrite off, so the quads draw regardless of
	/// scene depth. Otherwise it uses GUI/Text Shader and dims the haze gray to .055. It warns once
	/// per instance when neither is supported, and starts fully transparent.
	/// </summary>
	private Material? CreateBlackMaterial(Action<string> warn)
	{
		var material = FindSupportedShader("Sprites/Default") is { } source ? new Material(source) : null;
		_blackMaterial = material;
		_hazeTint = 1f;
		if (UnityLifetime.IsAlive(material) && material!.HasProperty("_ZTest") && material.HasProperty("_ZWrite"))
		{
			material.SetInt("_ZTest", (int)CompareFunction.Always); material.SetInt("_ZWrite", 0);
		}
		else
		{
			var fallback = FindSupportedShader("GUI/Text Shader"); UnityLifetime.Destroy(material); material = null;
			if (fallback != null) { material = new Material(fallback); _hazeTint = .055f; }
			_blackMaterial = material;
		}
		if (!UnityLifetime.IsAlive(material))
		{
			if (!_warnedAboutShader) { _warnedAboutShader = true; warn("No compatible stock shader is available for the blackout quads."); }
			return null;
		}
		material!.name = "ImpactBlackout.Black"; material.renderQueue = 4000; material.mainTexture = Texture2D.whiteTexture; material.color = Color.clear;
		return material;
	}

	private static Shader? FindSupportedShader(string name)
	{
		var shader = Shader.Find(name);
		return UnityLifetime.IsAlive(shader) && shader!.isSupported ? shader : null;
	}

	private static void SetLayer(GameObject? quad, Material? material, float tint, float alpha, ref float last, bool tintChanged = false) => SetLayer(quad,material,new Color(tint,tint,tint),alpha,ref last,tintChanged);
	/// <summary>
	/// Alphas at or below .001 count as zero. Activation toggles only when alpha crosses zero. For
	/// example, last 0 and alpha .5 activates the quad; .5 to .3 only rewrites the color.
	/// </summary>
	private static void SetLayer(GameObject? quad, Material? material, Color tint, float alpha, ref float last, bool tintChanged = false)
	{
		alpha = alpha <= 0.001f ? 0 : alpha;
		if (alpha == last && !tintChanged || !UnityLifetime.IsAlive(quad) || !UnityLifetime.IsAlive(material)) return;
		tint.a = alpha; material!.color = tint;
		if ((last > 0) != (alpha > 0)) quad!.SetActive(alpha > 0); last = alpha;
	}

	/// <summary>
	/// Checks the cached alpha rather than the object, so an already hidden quad costs nothing. A
	/// native failure while deactivating destroys the quad; IsBound then fails until the next Bind.
	/// </summary>
	private static void HideQuad(GameObject? quad, ref float last)
	{
		bool wasActive = last > 0; last = 0;
		if (!wasActive || !UnityLifetime.IsAlive(quad)) return;
		try { quad!.SetActive(false); }
		catch (Exception failure) when (UnityLifetime.IsNativeError(failure)) { UnityLifetime.Destroy(quad); }
	}

	/// <summary>
	/// Depth is at least Distance and at least past the near plane plus margin, converted into
	/// local units by the eye's z scale. Near .01 at scale 1 gives .025, so depth stays .25. In
	/// stereo, a successful corner fit sets depth, quad size and half-extent instead.
	/// </summary>
	private void FitToEye(Camera eye)
	{
		var blackQuad = _blackQuad;
		var hazeQuad = _hazeQuad;
		if (!UnityLifetime.IsAlive(blackQuad) || !UnityLifetime.IsAlive(hazeQuad)) return;
		var scale = new Vector3(QuadSize, QuadSize, 1);
		float near = eye.nearClipPlane;
		float scaleZ = Mathf.Abs(eye.transform.lossyScale.z), depth = Distance;
		Vector2 halfUv = default;
		if (float.IsFinite(scaleZ) && scaleZ > .0001f && float.IsFinite(near) && near > 0)
		{
			depth = Mathf.Max(Distance, (near + NearMargin) / scaleZ);
			try
			{
				if (eye.stereoEnabled && TryGetStereoFit(eye, near, scaleZ, out var extent, out var fitDepth))
				{
					depth = fitDepth;
					scale.x = Mathf.Max(QuadSize, 2 * extent.x); scale.y = Mathf.Max(QuadSize, 2 * extent.y);
					halfUv = extent / (1 + 2 * ViewportOverscan);
				}
			}
			catch (Exception failure) when (UnityLifetime.IsNativeError(failure))
			{
				// Keep the stable fallback for this scheduled refit.
			}
		}
		// The fallback half-size at depth .25 is (.3305, .2625). Dividing by size 2.5 gives view
		// halves (.1322, .105).
		if (halfUv.x <= 0 || halfUv.y <= 0) halfUv = new(depth*1.17f+.038f,depth*1.05f);
		var viewHalf = new Vector2(halfUv.x / scale.x, halfUv.y / scale.y);
		// A change resets _lastRadius, so the next Present rebuilds the tunnel UVs for the new
		// view size.
		if (Mathf.Abs(viewHalf.x-_viewUvHalf.x)>.0005f || Mathf.Abs(viewHalf.y-_viewUvHalf.y)>.0005f) { _viewUvHalf=viewHalf; _lastRadius=-1; }
		// Keeps the black quad just in front of the haze only at the default depth with a clear
		// near plane; otherwise both share the fitted depth.
		ApplyGeometry(blackQuad!.transform, scale, depth == Distance && (near + NearMargin) / Mathf.Max(scaleZ, .001f) <= .24f ? depth - BlackOffset : depth);
		ApplyGeometry(hazeQuad!.transform, scale, depth);
	}

	private static void ApplyGeometry(Transform transform, Vector3 scale, float depth)
	{
		transform.localPosition = new Vector3(0, 0, depth);
		transform.localScale = scale;
	}

	/// <summary>
	/// Samples eight padded viewport corners, four per eye (the low bit picks x, the next bit picks
	/// y), at the near plane and at a far probe. Each is mapped into eye-local space for
	/// TryFitCorners.
	/// </summary>
	private static bool TryGetStereoFit(Camera eye, float near, float scaleZ, out Vector2 extent, out float depth)
	{
		extent = default;
		depth = Distance;
		float camFar = eye.farClipPlane; if (camFar <= near + .03f) return false;
		// The far probe is 2, or near + 1 when that is farther, and stays inside the far plane.
		float far = Mathf.Min(camFar - NearMargin, Mathf.Max(2, near + 1));
		var worldToEye = eye.transform.worldToLocalMatrix;
		Span<Vector3> nearCorners = stackalloc Vector3[8], farCorners = stackalloc Vector3[8];
		for (int i = 0; i < nearCorners.Length; i++)
		{
			var side = i < 4 ? Camera.MonoOrStereoscopicEye.Left : Camera.MonoOrStereoscopicEye.Right;
			float x = (i & 1) == 0 ? -ViewportOverscan : 1 + ViewportOverscan, y = (i & 2) == 0 ? -ViewportOverscan : 1 + ViewportOverscan;
			nearCorners[i] = worldToEye.MultiplyPoint3x4(eye.ViewportToWorldPoint(new Vector3(x, y, near), side));
			farCorners[i] = worldToEye.MultiplyPoint3x4(eye.ViewportToWorldPoint(new Vector3(x, y, far), side));
		}
		return TryFitCorners(nearCorners, farCorners, NearMargin / scaleZ, out extent, out depth);
	}

	/// <summary>
	/// The usable depth range starts at the deepest near corner plus the margin and ends at the
	/// shallowest far corner. Distance is clamped into it, e.g. near z .3 with margin .015 gives
	/// depth .315. Each corner ray is interpolated to that depth, and the largest |x| and |y|
	/// become the half-extent. Any non-finite value, an empty range or a non-forward span fails.
	/// </summary>
	internal static bool TryFitCorners(ReadOnlySpan<Vector3> near, ReadOnlySpan<Vector3> far, float localMargin, out Vector2 halfExtent, out float depth)
	{
		halfExtent = default; depth = Distance;
		if (near.Length == 0 || near.Length != far.Length || !float.IsFinite(localMargin) || localMargin < 0) return false;
		float minimum = float.NegativeInfinity, maximum = float.PositiveInfinity;
		for (int i = 0; i < near.Length; i++)
		{
			if (!float.IsFinite(near[i].z) || !float.IsFinite(far[i].z)) return false;
			minimum = Mathf.Max(minimum, near[i].z + localMargin);
			maximum = Mathf.Min(maximum, far[i].z);
		}
		if (!(minimum < maximum)) return false;
		depth = Mathf.Clamp(Distance, minimum, maximum);
		for (int i = 0; i < near.Length; i++)
		{
			float span = far[i].z - near[i].z;
			if (!(span > 0)) return false;
			float progress = (depth - near[i].z) / span;
			var hit = near[i] + (far[i] - near[i]) * progress;
			if (!float.IsFinite(hit.x) || !float.IsFinite(hit.y)) return false;
			halfExtent.x = Mathf.Max(halfExtent.x, Mathf.Abs(hit.x));
			halfExtent.y = Mathf.Max(halfExtent.y, Mathf.Abs(hit.y));
		}
		return halfExtent.x > 0 && halfExtent.y > 0;
	}

	private Texture2D GetHazeTexture()
	{
		if (UnityLifetime.IsAlive(_hazeTexture)) return _hazeTexture!;
		var texture = new Texture2D(TextureSize, TextureSize, TextureFormat.RGBA32, false); try
		{
			texture.name = "ImpactBlackout.ProceduralHaze"; texture.hideFlags = HideFlags.DontUnloadUnusedAsset; texture.filterMode = FilterMode.Bilinear; texture.wrapMode = TextureWrapMode.Clamp;
			var pixels = new Il2CppStructArray<Color32>(TextureSize * TextureSize);
			for (int y = 0; y < TextureSize; y++) for (int x = 0; x < TextureSize; x++) {
				float u = x / (float)(TextureSize - 1), v = y / (float)(TextureSize - 1);
				float nx = 2 * u - 1, ny = 2 * v - 1;
				// radial ramps from 0 at a normalized radius of .47 to 1 at .92. The vignette
				// smoothsteps it.
				float radial = Math.Clamp((MathF.Sqrt(nx * nx + ny * ny) - .47f) / .45f, 0, 1);
				float vignette = radial * radial * (3 - 2 * radial);
				float vessels = .5f + .31f * MathF.Sin(u * 15 + 1.8f * MathF.Sin(v * 11)) * MathF.Cos(v * 12)
					+ .19f * MathF.Sin((u + v) * 29 + .8f * MathF.Sin(v * 18));
				float red = 92 + 28 * vessels, redOut = 7 + 38 * vessels;
				// The center stays translucent (alpha 7–45) with gray 92–120 vessel streaks. The
				// edges go opaque (alpha 255) and dark (7–15).
				byte r = (byte)MathF.Round(red + (7 + 8 * vessels - red) * vignette);
				byte a = (byte)MathF.Round(redOut + (255 - redOut) * vignette);
				pixels[y * TextureSize + x] = new(r, r, r, a);
			}
			// Uploads without mipmaps and drops the CPU copy of the pixels.
			texture.SetPixels32(pixels); texture.Apply(false, true); _hazeTexture = texture; return texture;
		}
		catch { UnityLifetime.Destroy(texture); throw; }
	}

	/// <summary>
	/// _lastRadius −1 is a sentinel that never equals a real radius, so the first Present always
	/// writes UVs.
	/// </summary>
	private float _hazeTint = 1; private float _lastRadius = -1;
}
