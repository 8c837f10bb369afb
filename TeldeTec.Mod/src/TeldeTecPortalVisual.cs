/*
 * Draws an animated portal at one or two endpoints from meshes and a texture it generates in code.
 * Show or ShowPreview lazily creates a persistent root with its materials, builds or reuses one
 * endpoint object per position (each holding four coloured layers), and starts an opening
 * animation from a tiny scale. Tick must then run every frame with a time on the Time.unscaledTime
 * clock, because _openedAt and _collapseAt are stamped from that clock; it scales, spins, pulses
 * and fades the layers. BeginCollapse makes Tick shrink the endpoints to zero and then call Hide,
 * which keeps every object for reuse. Dispose destroys everything created here, so the next Show
 * rebuilds from scratch.
 */
using System;
using System.Collections.Generic;
using TeldeTec.Interaction;
using UnityEngine;

namespace TeldeTec.Mod;

internal sealed class TeldeTecPortalVisual : IDisposable
{
    /// <summary>
    /// When true, meshes and the liquid texture use fewer segments and pixels, and stable colour
    /// refreshes run 18 times a second instead of 30.
    /// </summary>
    private readonly bool _constrained;
    private GameObject? _root;
    private Material? _sharedMaterial;
    private Texture2D? _liquidTexture;
    private Material? _surfaceMaterial;
    /// <summary>
    /// Time.unscaledTime when the current opening animation started. Tick measures the 0.82 s
    /// opening curve from it.
    /// </summary>
    private float _openedAt;
    /// <summary>
    /// Earliest time the next colour refresh may run once the portal is fully open. Show resets it
    /// to 0 so the first Tick always refreshes.
    /// </summary>
    private float _nextStableEnergyUpdateAt;
    /// <summary>
    /// Layers that Tick spins. There are three per endpoint (rim, vortex and highlights), so rotor
    /// index i alternates spin direction across both endpoints together.
    /// </summary>
    private readonly List<Transform> _rotors = new(6);
    private readonly List<Transform> _energyLayers = new(4);
    /// <summary>
    /// Index 0 is the entrance and index 1 the exit. _endpointDiameters runs parallel, holding each
    /// endpoint's target scale.
    /// </summary>
    private readonly List<Transform> _endpoints = new(2);
    private readonly List<float> _endpointDiameters = new(2);
    /// <summary>
    /// Scales captured by BeginCollapse, indexed like _endpoints, so the collapse shrinks from
    /// wherever the opening animation had reached.
    /// </summary>
    private readonly List<Vector3> _collapseScales = new(2);
    /// <summary>
    /// _renderers, _baseColors and _blocks are appended together in AddEnergyLayer and must stay
    /// index-aligned. There are four entries per endpoint.
    /// </summary>
    private readonly List<Renderer> _renderers = new(12);
    private readonly List<Color> _baseColors = new(12);
    private readonly List<MaterialPropertyBlock> _blocks = new(4);
    /// <summary>
    /// Every mesh built for a layer. Meshes are not shared between endpoints, so Dispose destroys
    /// each one.
    /// </summary>
    private readonly List<Mesh> _ownedMeshes = new(8);
    /// <summary>
    /// Read only when an endpoint's layers are built. Endpoints reused by a later Show keep the
    /// colours baked from the accent they were built with.
    /// </summary>
    private Color _accent = new(0.05f, 0.78f, 1f, 1f);
    /// <summary>
    /// Negative means no collapse is running. Otherwise it holds the unscaled time the collapse
    /// began.
    /// </summary>
    private float _collapseAt = -1f;

    public TeldeTecPortalVisual(bool constrained)
    {
        _constrained = constrained;
    }

    /// <summary>
    /// Returns a new material that the caller owns, or null when none of the four shaders in the
    /// fallback chain exists. Culling is turned off so both faces of the flat layers render, and
    /// depth writes are turned off so overlapping transparent layers do not hide each other. Each
    /// property is set only if the chosen shader declares it.
    /// </summary>
    public static Material? CreateSharedMaterial()
    {
        Shader? shader = Shader.Find("Legacy Shaders/Particles/Additive")
            ?? Shader.Find("Particles/Additive")
            ?? Shader.Find("Unlit/Transparent")
            ?? Shader.Find("Sprites/Default");
        if (shader == null) return null;
        Material material = new(shader)
        {
            name = "QuavaDor Portal Energy"
        };
        if (material.HasProperty("_MainTex"))
            material.SetTexture("_MainTex", Texture2D.whiteTexture);
        if (material.HasProperty("_Cull"))
            material.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
        if (material.HasProperty("_ZWrite"))
            material.SetInt("_ZWrite", 0);
        return material;
    }

    /// <summary>
    /// The entrance always uses slot 0. The exit fills slot 1 only when state.Exit holds a value,
    /// and any other built endpoint is deactivated. With reduced motion the endpoints jump straight
    /// to full diameter. Otherwise they start at 0.015 and Tick grows them. Calling it again
    /// restarts the animation and cancels any collapse in progress.
    /// </summary>
    public void Show(PortalLinkState state, bool reducedMotion, Color accent)
    {
        _accent = accent;
        EnsureVisualRoot("[QuavaDor] Shared Portal Link");
        ConfigureEndpoint(0, state.Entrance, state.Diameter, "Entrance");
        int activeCount = 1;
        if (state.Exit is PortalEndpoint exit)
        {
            ConfigureEndpoint(1, exit, state.Diameter, "Exit");
            activeCount = 2;
        }
        SetEndpointCount(activeCount);
        if (_root != null) _root.SetActive(true);
        _openedAt = Time.unscaledTime;
        _collapseAt = -1f;
        _nextStableEnergyUpdateAt = 0f;
        for (int i = 0; i < activeCount; i++)
            _endpoints[i].localScale = Vector3.one * (reducedMotion ? _endpointDiameters[i] : 0.015f);
    }

    /// <summary>
    /// Same flow as Show but with a single endpoint, so a previously built exit is switched off by
    /// SetEndpointCount(1).
    /// </summary>
    public void ShowPreview(PortalEndpoint endpoint, float diameter, bool reducedMotion, Color accent)
    {
        _accent = accent;
        EnsureVisualRoot("[QuavaDor] Portal Entrance Preview");
        ConfigureEndpoint(0, endpoint, diameter, "Pending Entrance");
        SetEndpointCount(1);
        if (_root != null) _root.SetActive(true);
        _openedAt = Time.unscaledTime;
        _collapseAt = -1f;
        _nextStableEnergyUpdateAt = 0f;
        _endpoints[0].localScale = Vector3.one * (reducedMotion ? diameter : 0.015f);
    }

    /// <summary>
    /// Only the first call creates the root and materials. Later calls just rename it, so materials
    /// and textures live until Dispose. DontDestroyOnLoad keeps the root across scene loads, so it
    /// disappears only through Dispose.
    /// </summary>
    private void EnsureVisualRoot(string name)
    {
        if (_root != null)
        {
            _root.name = name;
            return;
        }
        _root = new GameObject(name);
        UnityEngine.Object.DontDestroyOnLoad(_root);
        _sharedMaterial = CreateSharedMaterial();
        PrepareLiquidMaterial();
    }

    /// <summary>
    /// Builds endpoint objects until slot index exists. The caller must configure slot 0 before
    /// slot 1, and _root must already exist. An existing endpoint is moved and rotated to the new
    /// pose and gets the new diameter, but keeps its old layers.
    /// </summary>
    private void ConfigureEndpoint(int index, PortalEndpoint endpoint, float diameter, string name)
    {
        while (_endpoints.Count <= index) BuildEndpoint(endpoint, diameter, name);
        Transform target = _endpoints[index];
        target.name = name;
        target.SetPositionAndRotation(
            new Vector3(endpoint.Position.X, endpoint.Position.Y, endpoint.Position.Z),
            new Quaternion(endpoint.Rotation.X, endpoint.Rotation.Y, endpoint.Rotation.Z, endpoint.Rotation.W));
        _endpointDiameters[index] = diameter;
        target.gameObject.SetActive(true);
    }

    /// <summary>
    /// Enables the first activeCount endpoints and disables the rest. Inactive endpoints are
    /// skipped by Tick's scaling and by UpdateEnergy.
    /// </summary>
    private void SetEndpointCount(int activeCount)
    {
        for (int i = 0; i < _endpoints.Count; i++) if (_endpoints[i] != null) _endpoints[i].gameObject.SetActive(i < activeCount);
    }

    /// <summary>
    /// Adds four layers under one endpoint, each a child offset along local Z. Mesh radii are near
    /// 0.5 (the halo reaches 0.505), so an endpoint scale equal to the diameter gives a portal
    /// about that wide. For example, the rim's outer edge at 0.445 + 0.045 = 0.49 spans 0.98 ×
    /// diameter. The vortex uses _surfaceMaterial; the other layers use _sharedMaterial.
    /// </summary>
    private void BuildEndpoint(PortalEndpoint endpoint, float diameter, string name)
    {
        if (_root == null) return;
        Transform endpointRoot = new GameObject(name).transform;
        endpointRoot.SetParent(_root.transform, false);
        endpointRoot.SetPositionAndRotation(
            new Vector3(endpoint.Position.X, endpoint.Position.Y, endpoint.Position.Z),
            new Quaternion(endpoint.Rotation.X, endpoint.Rotation.Y, endpoint.Rotation.Z, endpoint.Rotation.W));
        _endpoints.Add(endpointRoot);
        _endpointDiameters.Add(diameter);
        AddEnergyLayer(endpointRoot, "Turbulent Rounded Rim",
            BuildTubeRing(_constrained ? 28 : 44, _constrained ? 4 : 6, 0.445f, 0.045f),
            new Color(_accent.r, _accent.g, 1f, 0.93f), 0f, rotates: true, _sharedMaterial);
        AddEnergyLayer(endpointRoot, "Soft Outer Halo", BuildRing(_constrained ? 24 : 36, 0.505f, 0.012f),
            new Color(_accent.r, _accent.g, 1f, 0.38f), -0.008f, rotates: false, _sharedMaterial);
        AddEnergyLayer(endpointRoot, "Recessed Liquid Vortex",
            BuildVortexFunnel(_constrained ? 28 : 44, _constrained ? 3 : 5, 0.405f, 0.055f, 0.065f),
            new Color(0.05f, 0.38f + _accent.g * 0.28f, 0.78f, 0.7f), 0.008f, rotates: true, _surfaceMaterial);
        AddEnergyLayer(endpointRoot, "Liquid Surface Highlights", BuildDisc(_constrained ? 32 : 48, 0.39f),
            new Color(0.24f + _accent.r * 0.35f, 0.82f, 1f, 0.24f), 0.058f, rotates: true, _sharedMaterial);
        // Matches the tiny starting scale used by Show, so a newly built endpoint does not flash
        // at unit size before Tick scales it.
        endpointRoot.localScale = Vector3.one * 0.015f;
    }

    /// <summary>
    /// Replaces the white texture of the shared material with the generated liquid texture, and
    /// creates a second material for the vortex layer. If no surface shader is found,
    /// _surfaceMaterial stays null and AddEnergyLayer falls back to the shared material. If the
    /// shared material is null, no texture or surface material is made at all.
    /// </summary>
    private void PrepareLiquidMaterial()
    {
        if (_sharedMaterial == null) return;
        _liquidTexture = BuildLiquidTexture(_constrained ? 64 : 96);
        if (_sharedMaterial.HasProperty("_MainTex"))
            _sharedMaterial.SetTexture("_MainTex", _liquidTexture);
        Shader? surfaceShader = Shader.Find("Unlit/Transparent") ?? Shader.Find("Sprites/Default");
        if (surfaceShader == null) return;
        _surfaceMaterial = new Material(surfaceShader)
        {
            name = "QuavaDor Portal Liquid Depth"
        };
        if (_surfaceMaterial.HasProperty("_MainTex"))
            _surfaceMaterial.SetTexture("_MainTex", _liquidTexture);
        if (_surfaceMaterial.HasProperty("_Cull"))
            _surfaceMaterial.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
        if (_surfaceMaterial.HasProperty("_ZWrite"))
            _surfaceMaterial.SetInt("_ZWrite", 0);
    }

    /// <summary>
    /// Registers the layer in the parallel renderer, block and colour lists, and in _rotors when it
    /// should spin. Colours go through a property block, so per-layer tints need no extra material
    /// instances.
    /// </summary>
    private void AddEnergyLayer(Transform parent, string name, Mesh mesh, Color color,
        float depth, bool rotates, Material? material)
    {
        GameObject go = new(name);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = new Vector3(0f, 0f, depth);
        MeshFilter filter = go.AddComponent<MeshFilter>();
        filter.sharedMesh = mesh;
        _ownedMeshes.Add(mesh);
        MeshRenderer renderer = go.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = material ?? _sharedMaterial;
        MaterialPropertyBlock block = CreateBlock(color);
        renderer.SetPropertyBlock(block);
        _blocks.Add(block);
        _renderers.Add(renderer);
        _baseColors.Add(color);
        _energyLayers.Add(go.transform);
        if (rotates) _rotors.Add(go.transform);
    }

    /// <summary>
    /// Sets both colour names because the shaders in the fallback chain read the tint from
    /// different properties.
    /// </summary>
    private static MaterialPropertyBlock CreateBlock(Color color)
    {
        MaterialPropertyBlock block = new();
        block.SetColor("_Color", color);
        block.SetColor("_TintColor", color);
        return block;
    }

    /// <summary>
    /// Two modes. While a collapse is running, endpoints shrink from their captured scales to zero
    /// over 0.48 s; for example, at 0.24 s progress is 0.5, SmoothStep gives 0.5, and the scale is
    /// half. Otherwise the opening curve runs over 0.82 s from a scale of 0.01 to 1, plus a sine
    /// bump that is zero at both ends, so the final scale equals the diameter exactly. Reduced
    /// motion skips the curve, spin and pulse.
    /// </summary>
    public void Tick(float now, bool reducedMotion)
    {
        if (_root == null || !_root.activeSelf) return;
        if (_collapseAt >= 0f)
        {
            float progress = Mathf.Clamp01((now - _collapseAt) / 0.48f);
            float eased = 1f - Mathf.SmoothStep(0f, 1f, progress);
            for (int i = 0; i < _endpoints.Count; i++)
            {
                // Falls back to the full diameter when no scale was captured for this index.
                Vector3 baseScale = i < _collapseScales.Count ? _collapseScales[i] : Vector3.one * _endpointDiameters[i];
                if (_endpoints[i] != null && _endpoints[i].gameObject.activeSelf)
                    _endpoints[i].localScale = baseScale * eased;
            }
            UpdateEnergy(Mathf.Max(0f, eased), now, reducedMotion);
            // Hide runs only after the alpha update at progress 1, so the last visible frame is
            // fully faded.
            if (progress >= 1f) Hide();
            return;
        }
        float animation = reducedMotion ? 1f : Mathf.Clamp01((now - _openedAt) / 0.82f);
        float ease = Mathf.SmoothStep(0.01f, 1f, animation);
        if (!reducedMotion)
            ease += Mathf.Sin(animation * Mathf.PI) * 0.075f;
        for (int i = 0; i < _endpoints.Count; i++)
            if (_endpoints[i] != null && _endpoints[i].gameObject.activeSelf)
                _endpoints[i].localScale = Vector3.one * (_endpointDiameters[i] * ease);
        UpdateEnergy(animation, now, reducedMotion);
        if (reducedMotion) return;
        for (int i = 0; i < _rotors.Count; i++)
            if (_rotors[i] != null)
                _rotors[i].localRotation = Quaternion.Euler(0f, 0f, now * (i % 2 == 0 ? 18f : -12f) + i * 17f);
        // Layer scale oscillates between 0.97 and 1.0. It multiplies under the endpoint scale
        // rather than replacing it.
        float pulse = 0.985f + Mathf.Sin(now * 2.8f) * 0.015f;
        for (int i = 0; i < _energyLayers.Count; i++)
            if (_energyLayers[i] != null)
                _energyLayers[i].localScale = Vector3.one * pulse;
    }

    /// <summary>
    /// Recomputes each active layer's alpha as its base alpha × visibility × flicker. Flicker
    /// ranges from 0.76 to 1.0; for example, the rim's 0.93 drops to about 0.71 at the flicker
    /// minimum. Layers under inactive endpoints are skipped.
    /// </summary>
    private void UpdateEnergy(float visibility, float now, bool reducedMotion)
    {
        // A fully open, stable portal refreshes its colours at a reduced rate;
        // opening and closing update every frame.
        if (visibility >= 0.999f && _collapseAt < 0f && now < _nextStableEnergyUpdateAt)
            return;
        // About 0.056 s between refreshes when constrained and 0.033 s otherwise. This only gates
        // refreshes once the portal is fully open.
        _nextStableEnergyUpdateAt = now + (_constrained ? 1f / 18f : 1f / 30f);
        float flicker = reducedMotion ? 1f : 0.88f + Mathf.Sin(now * 5.5f) * 0.12f;
        for (int i = 0; i < _renderers.Count && i < _blocks.Count && i < _baseColors.Count; i++)
        {
            if (_renderers[i] == null || !_renderers[i].gameObject.activeInHierarchy) continue;
            Color color = _baseColors[i];
            color.a *= visibility * flicker;
            _blocks[i].SetColor("_Color", color);
            _blocks[i].SetColor("_TintColor", color);
            _renderers[i].SetPropertyBlock(_blocks[i]);
        }
    }

    /// <summary>Starts the portal-close animation from the endpoints' current scales.</summary>
    public void BeginCollapse()
    {
        // Does nothing when the visual was never shown or a collapse is already running, so
        // repeated calls do not restart the shrink.
        if (_root == null || _collapseAt >= 0f) return;
        _collapseScales.Clear();
        foreach (Transform endpoint in _endpoints) _collapseScales.Add(endpoint == null ? Vector3.zero : endpoint.localScale);
        _collapseAt = Time.unscaledTime;
    }

    /// <summary>
    /// Deactivates the root rather than destroying it. Tick then returns at once, and the next Show
    /// reactivates and reuses the same objects.
    /// </summary>
    public void Hide()
    {
        if (_root != null) _root.SetActive(false);
        _collapseAt = -1f;
    }

    /// <summary>
    /// Destroying the root also removes the endpoint and layer objects. Meshes, the texture and
    /// both materials are destroyed separately here. Clearing the lists matters because
    /// EnsureVisualRoot and ConfigureEndpoint rebuild only when _root is null and _endpoints is
    /// short.
    /// </summary>
    public void Dispose()
    {
        if (_root != null) UnityEngine.Object.Destroy(_root);
        _root = null;
        foreach (Mesh mesh in _ownedMeshes)
            if (mesh != null) UnityEngine.Object.Destroy(mesh);
        _ownedMeshes.Clear();
        if (_liquidTexture != null)
            UnityEngine.Object.Destroy(_liquidTexture);
        _liquidTexture = null;
        if (_surfaceMaterial != null)
            UnityEngine.Object.Destroy(_surfaceMaterial);
        _surfaceMaterial = null;
        if (_sharedMaterial != null)
            UnityEngine.Object.Destroy(_sharedMaterial);
        _sharedMaterial = null;
        _rotors.Clear();
        _energyLayers.Clear();
        _endpoints.Clear();
        _endpointDiameters.Clear();
        _collapseScales.Clear();
        _renderers.Clear();
        _baseColors.Clear();
        _blocks.Clear();
    }

    /// <summary>
    /// Builds a dashed flat ring from separate quads with no shared vertices. Each quad covers 72%
    /// of its angular slot; with 36 segments that is 7.2° of arc followed by a 2.8° gap. No UVs are
    /// set.
    /// </summary>
    private static Mesh BuildRing(int segments, float radius, float width)
    {
        Vector3[] vertices = new Vector3[segments * 4];
        int[] triangles = new int[segments * 6];
        for (int i = 0; i < segments; i++)
        {
            float startAngle = i * Mathf.PI * 2f / segments;
            float endAngle = (i + 0.72f) * Mathf.PI * 2f / segments;
            float innerRadius = radius - width;
            int vertex = i * 4;
            vertices[vertex] = new Vector3(Mathf.Cos(startAngle) * innerRadius, Mathf.Sin(startAngle) * innerRadius, 0f);
            vertices[vertex + 1] = new Vector3(Mathf.Cos(startAngle) * radius, Mathf.Sin(startAngle) * radius, 0f);
            vertices[vertex + 2] = new Vector3(Mathf.Cos(endAngle) * radius, Mathf.Sin(endAngle) * radius, 0f);
            vertices[vertex + 3] = new Vector3(Mathf.Cos(endAngle) * innerRadius, Mathf.Sin(endAngle) * innerRadius, 0f);
            int index = i * 6;
            triangles[index] = vertex;
            triangles[index + 1] = vertex + 1;
            triangles[index + 2] = vertex + 2;
            triangles[index + 3] = vertex;
            triangles[index + 4] = vertex + 2;
            triangles[index + 5] = vertex + 3;
        }
        Mesh mesh = new()
        {
            name = "QuavaDor Segmented Portal Ring",
            vertices = vertices,
            triangles = triangles
        };
        mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>
    /// Builds count thin quads pointing outward, each 2 × halfWidth wide, from innerRadius to
    /// outerRadius. The side vector is the direction rotated by 90°.
    /// </summary>
    private static Mesh BuildRadialTicks(int count, float innerRadius, float outerRadius, float halfWidth)
    {
        Vector3[] vertices = new Vector3[count * 4];
        int[] triangles = new int[count * 6];
        for (int i = 0; i < count; i++)
        {
            float angle = i * Mathf.PI * 2f / count;
            Vector3 direction = new(Mathf.Cos(angle), Mathf.Sin(angle), 0f);
            Vector3 side = new Vector3(-direction.y, direction.x, 0f) * halfWidth;
            int v = i * 4;
            vertices[v] = direction * innerRadius - side;
            vertices[v + 1] = direction * outerRadius - side;
            vertices[v + 2] = direction * outerRadius + side;
            vertices[v + 3] = direction * innerRadius + side;
            int t = i * 6;
            triangles[t] = v; triangles[t + 1] = v + 1; triangles[t + 2] = v + 2;
            triangles[t + 3] = v; triangles[t + 4] = v + 2; triangles[t + 5] = v + 3;
        }
        Mesh mesh = new() { name = "QuavaDor Portal Radial Ticks", vertices = vertices, triangles = triangles };
        mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>Rounded tube, not a flat rectangle: every rim contributes a visible bevel in local Z.</summary>
    private static Mesh BuildTubeRing(int segments, int sides, float radius, float tubeRadius)
    {
        // Each ring of the tube repeats its first vertex, and the last segment repeats the first
        // ring, so UVs can reach 1 at the seams without wrapping back to 0. For example, 28
        // segments and 4 sides give 29 × 5 = 145 vertices and 672 indices. U runs from 0 to 2
        // around the ring, so the texture repeats twice.
        int ringVertexCount = sides + 1;
        Vector3[] vertices = new Vector3[(segments + 1) * ringVertexCount];
        Vector2[] uv = new Vector2[vertices.Length];
        int[] triangles = new int[segments * sides * 6];
        for (int segment = 0; segment <= segments; segment++)
        {
            float ringProgress = segment / (float)segments;
            float angle = ringProgress * Mathf.PI * 2f;
            Vector3 center = new(Mathf.Cos(angle), Mathf.Sin(angle), 0f);
            for (int side = 0; side <= sides; side++)
            {
                float tubeAngle = side / (float)sides * Mathf.PI * 2f;
                int vertex = segment * ringVertexCount + side;
                // The cross-section circle pushes the vertex outward along the ring's radius and
                // along local Z.
                vertices[vertex] = center * (radius + Mathf.Cos(tubeAngle) * tubeRadius)
                    + Vector3.forward * (Mathf.Sin(tubeAngle) * tubeRadius);
                uv[vertex] = new Vector2(ringProgress * 2f, side / (float)sides);
            }
        }
        int writeIndex = 0;
        for (int segment = 0; segment < segments; segment++)
        {
            for (int side = 0; side < sides; side++)
            {
                int a = segment * ringVertexCount + side;
                int b = a + ringVertexCount;
                triangles[writeIndex++] = a;
                triangles[writeIndex++] = b;
                triangles[writeIndex++] = b + 1;
                triangles[writeIndex++] = a;
                triangles[writeIndex++] = b + 1;
                triangles[writeIndex++] = a + 1;
            }
        }
        Mesh mesh = new()
        {
            name = "QuavaDor Rounded Portal Rim",
            vertices = vertices,
            uv = uv,
            triangles = triangles
        };
        mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>A twisted funnel recessed into the rounded port.</summary>
    private static Mesh BuildVortexFunnel(int segments, int depthRings, float outerRadius, float innerRadius, float depth)
    {
        // Rings go from outerRadius at Z = 0 to innerRadius at Z = depth, both eased by
        // SmoothStep. Each ring is twisted by progress × 0.85 radians, so the innermost ring is
        // rotated about 49° from the outer one.
        int ringVertexCount = segments + 1;
        Vector3[] vertices = new Vector3[(depthRings + 1) * ringVertexCount];
        Vector2[] uv = new Vector2[vertices.Length];
        int[] triangles = new int[depthRings * segments * 6];
        for (int depthRing = 0; depthRing <= depthRings; depthRing++)
        {
            float progress = depthRing / (float)depthRings;
            float radius = Mathf.Lerp(outerRadius, innerRadius, Mathf.SmoothStep(0f, 1f, progress));
            float localZ = depth * Mathf.SmoothStep(0f, 1f, progress);
            for (int segment = 0; segment <= segments; segment++)
            {
                float angle = segment / (float)segments * Mathf.PI * 2f + progress * 0.85f;
                int vertex = depthRing * ringVertexCount + segment;
                vertices[vertex] = new Vector3(Mathf.Cos(angle) * radius, Mathf.Sin(angle) * radius, localZ);
                // A planar UV projection that maps outerRadius to a circle of radius 0.5 centred
                // in the texture. For example, the inner radius 0.055 against an outer radius of
                // 0.405 lands about 0.068 from the centre.
                uv[vertex] = new Vector2(Mathf.Cos(angle) * radius / (outerRadius * 2f) + 0.5f,
                    Mathf.Sin(angle) * radius / (outerRadius * 2f) + 0.5f);
            }
        }
        int writeIndex = 0;
        for (int depthRing = 0; depthRing < depthRings; depthRing++)
        {
            for (int segment = 0; segment < segments; segment++)
            {
                int a = depthRing * ringVertexCount + segment;
                int b = a + ringVertexCount;
                triangles[writeIndex++] = a; triangles[writeIndex++] = b; triangles[writeIndex++] = b + 1;
                triangles[writeIndex++] = a; triangles[writeIndex++] = b + 1; triangles[writeIndex++] = a + 1;
            }
        }
        Mesh mesh = new()
        {
            name = "QuavaDor Recessed Liquid Portal",
            vertices = vertices,
            uv = uv,
            triangles = triangles
        };
        mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>
    /// Builds a triangle fan around centre vertex 0, with UVs mapping the rim onto the circle
    /// inscribed in the texture.
    /// </summary>
    private static Mesh BuildDisc(int segments, float radius)
    {
        Vector3[] vertices = new Vector3[segments + 1];
        Vector2[] uv = new Vector2[segments + 1];
        int[] triangles = new int[segments * 3];
        vertices[0] = Vector3.zero;
        uv[0] = new Vector2(0.5f, 0.5f);
        for (int i = 0; i < segments; i++)
        {
            float angle = i * Mathf.PI * 2f / segments;
            vertices[i + 1] = new Vector3(Mathf.Cos(angle) * radius, Mathf.Sin(angle) * radius, 0f);
            uv[i + 1] = new Vector2(Mathf.Cos(angle) * 0.5f + 0.5f, Mathf.Sin(angle) * 0.5f + 0.5f);
            int index = i * 3;
            triangles[index] = 0;
            triangles[index + 1] = i + 1;
            // For the last segment, (i + 1) % segments + 1 wraps back to vertex 1, closing the
            // fan.
            triangles[index + 2] = (i + 1) % segments + 1;
        }
        Mesh mesh = new()
        {
            name = "QuavaDor Circular Portal Veil",
            vertices = vertices,
            uv = uv,
            triangles = triangles
        };
        mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>
    /// Procedural swirling liquid texture for the circular port.
    /// </summary>
    private static Texture2D BuildLiquidTexture(int size)
    {
        // Mipmaps are off, and Repeat wrapping lets the rim's U range of 0 to 2 tile the texture
        // twice.
        Texture2D texture = new(size, size, TextureFormat.RGBA32, false)
        {
            name = "QuavaDor Smooth Liquid Portal",
            wrapMode = TextureWrapMode.Repeat,
            filterMode = FilterMode.Bilinear,
            anisoLevel = 1
        };
        Color32[] pixels = new Color32[size * size];
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                // Pixel centres are mapped to the range −1 to 1, so the circle of radius 1 touches
                // the texture edges. Pixels outside it stay fully transparent.
                float u = (x + 0.5f) / size * 2f - 1f;
                float v = (y + 0.5f) / size * 2f - 1f;
                float radius = Mathf.Sqrt(u * u + v * v);
                float alpha = 0f;
                if (radius <= 1f)
                {
                    float angle = Mathf.Atan2(v, u);
                    float current = Mathf.Sin(angle * 5f - radius * 19f) * 0.5f + 0.5f;
                    float rings = Mathf.Sin(angle * 9f + radius * 31f + Mathf.Sin(angle * 3f) * 1.4f) * 0.5f + 0.5f;
                    float depth = Mathf.Pow(Mathf.Clamp01(1f - radius), 0.3f);
                    float core = Mathf.Exp(-radius * radius * 3.2f);
                    float rim = Mathf.Clamp01(1f - Mathf.Abs(radius - 0.91f) / 0.075f);
                    // Mixes spiral bands and rings, which are dimmed toward the edge by depth,
                    // with a glow at the centre and a bright band peaking at radius 0.91 that
                    // fades to zero 0.075 away. At the centre, depth and core are both 1, so alpha
                    // lies between 0.34 and 0.78 depending on the bands.
                    alpha = Mathf.Clamp01((0.16f + current * 0.28f + rings * 0.16f) * depth + core * 0.18f + rim * 0.38f);
                }
                // Red rises from 180 to 255 with alpha, while green and blue stay fixed, so denser
                // areas shift toward white.
                byte value = (byte)Mathf.RoundToInt(Mathf.Lerp(180f, 255f, alpha));
                pixels[y * size + x] = new Color32(value, 245, 255, (byte)Mathf.RoundToInt(alpha * 255f));
            }
        }
        texture.SetPixels32(pixels);
        // Passing makeNoLongerReadable frees the CPU copy of the pixels, so the texture cannot be
        // read or edited again afterwards.
        texture.Apply(updateMipmaps: false, makeNoLongerReadable: true);
        return texture;
    }
}
