/*
 * Draws a chest-targeting guide in world space: a glowing orb, a soft halo, three counter-rotating
 * segmented rings and corner brackets facing the viewer at the chest point. A curved dashed tether
 * with travelling pulses runs from the preview position to the chest. Every part is built lazily
 * on the first Show or UpdatePose under one persistent root, and all parts share one transparent
 * material. Each renderer gets its tint through a single reused property block. UpdatePose is
 * called repeatedly while guiding; Hide starts a timed collapse that Tick advances by fading every
 * part until the root is deactivated. If the build fails, one warning is logged, everything built
 * so far is destroyed, and the next Show or UpdatePose tries again. Dispose destroys the root, the
 * owned meshes and the material.
 */
using MelonLoader;
using UnityEngine;
using UnityEngine.Rendering;

namespace TeldeTec.Mod;

internal sealed class TeldeTecChestEquipGuide : System.IDisposable
{
    private static readonly Color Cyan = new Color(0.08f, 0.82f, 1.00f, 1.00f);
    private static readonly Color Green = new Color(0.28f, 1.00f, 0.62f, 1.00f);
    /// <summary>
    /// Three common colour property names are all written, so whichever one the chosen shader reads
    /// receives the tint.
    /// </summary>
    private static readonly int ColorId = Shader.PropertyToID("_Color");
    private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
    private static readonly int TintColorId = Shader.PropertyToID("_TintColor");

    private const int DashCount = 14;
    private const int PulseCount = 3;
    /// <summary>
    /// Durations are in unscaled seconds, so pausing or slowing game time does not stall the reveal
    /// or the collapse.
    /// </summary>
    private const float RevealSeconds = 0.2f;
    private const float CollapseSeconds = 0.16f;

    private readonly MelonLogger.Instance _log;
    private readonly MaterialPropertyBlock _block = new MaterialPropertyBlock();
    /// <summary>
    /// The pools are sized here and filled once by EnsureBuilt. The mesh-building helpers use the
    /// same fixed counts.
    /// </summary>
    private readonly Renderer[] _rings = new Renderer[3];
    private readonly Renderer[] _dashes = new Renderer[DashCount];
    private readonly Renderer[] _pulses = new Renderer[PulseCount];
    /// <summary>
    /// Holds the meshes created by this class so Dispose can destroy them along with the root.
    /// </summary>
    private readonly System.Collections.Generic.List<Mesh> _ownedMeshes = new System.Collections.Generic.List<Mesh>(4);

    private GameObject _root;
    private Renderer _core;
    private Renderer _halo;
    private Renderer _crosshair;
    private Material _material;
    /// <summary>
    /// Reference time for the reveal, the breathing and the ring and pulse motion, reset by each
    /// Show.
    /// </summary>
    private float _shownAt;
    /// <summary>
    /// A negative value means no collapse is in progress; otherwise it holds the unscaled time the
    /// collapse began.
    /// </summary>
    private float _collapseAt = -1f;
    /// <summary>
    /// The reveal level from the last pose, so a collapse that starts mid-reveal fades from the
    /// current strength instead of jumping to full.
    /// </summary>
    private float _lastAlpha = 1f;
    /// <summary>
    /// Chooses green over cyan while a collapse fades the guide.
    /// </summary>
    private bool _inside;
    private bool _loggedFailure;

    public TeldeTecChestEquipGuide(MelonLogger.Instance log)
    {
        _log = log;
    }

    /// <summary>
    /// Restarts the reveal from zero and cancels any pending collapse. It does nothing when the
    /// build failed.
    /// </summary>
    public void Show()
    {
        EnsureBuilt();
        if (_root == null) return;
        _shownAt = Time.unscaledTime;
        _collapseAt = -1f;
        _lastAlpha = 1f;
        _inside = false;
        _root.SetActive(true);
    }

    public void UpdatePose(Vector3 previewPosition, Vector3 chestPosition, Vector3 viewerPosition,
        float interactionRadius, bool inside, bool reducedMotion, float heightScale)
    {
        EnsureBuilt();
        if (_root == null || _core == null || _halo == null || _crosshair == null) return;
        // Calling this while hidden or collapsing reactivates the guide and replays the reveal, so
        // an update cancels a collapse.
        if (!_root.activeSelf || _collapseAt >= 0f) Show();

        // Example: a height scale of 0.1 clamps to 0.2, giving a minimum radius of 0.007. A scale
        // of 1 with an interaction radius of 0.02 gives a base radius of 0.035.
        float scale = Mathf.Clamp(heightScale, 0.2f, 8f);
        float baseRadius = Mathf.Max(0.035f * scale, interactionRadius);
        Vector3 toViewer = viewerPosition - chestPosition;
        // The guide faces the viewer. When the viewer coincides with the chest or the vector is
        // non-finite, the guide falls back to facing back.
        Vector3 normal = IsFinite(toViewer) && toViewer.sqrMagnitude > 0.0001f
            ? toViewer.normalized
            : Vector3.back;
        Vector3 up = Vector3.ProjectOnPlane(Vector3.up, normal).normalized;
        // Projecting world up fails when the normal is vertical, so world forward supplies the
        // roll reference in that case.
        if (up.sqrMagnitude < 0.001f) up = Vector3.ProjectOnPlane(Vector3.forward, normal).normalized;
        Quaternion rotation = Quaternion.LookRotation(normal, up);

        float elapsed = Mathf.Max(0f, Time.unscaledTime - _shownAt);
        // Example: at 0.1 seconds the ratio is 0.5, and SmoothStep gives 0.5. From 0.2 seconds on,
        // the reveal stays at 1. Reduced motion shows everything at once.
        float reveal = reducedMotion ? 1f : Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(elapsed / RevealSeconds));
        float proximity = TeldeTec.Interaction.ChestEquipGuideMath.Proximity(
            Vector3.Distance(previewPosition, chestPosition), baseRadius, 2.75f);
        // Outside the radius the colour moves at most 45% of the way toward green.
        Color color = inside ? Green : Color.Lerp(Cyan, Green, proximity * 0.45f);
        // The breathing swings the radius by ±3.5%, at twice the frequency when inside, and is off
        // with reduced motion.
        float breathing = reducedMotion ? 0f : Mathf.Sin(elapsed * (inside ? 12f : 6f)) * 0.035f;
        float core = baseRadius * (0.58f + breathing);

        // Each part sits slightly toward the viewer by a distinct offset: halo 0.002, rings 0.003
        // to 0.005, orb 0.004 and brackets 0.006, all scaled. This keeps the parts from sharing
        // one plane.
        _core.transform.SetPositionAndRotation(chestPosition + normal * 0.004f * scale, rotation);
        _core.transform.localScale = Vector3.one * core * (inside ? 0.30f : 0.23f) * reveal;
        SetColor(_core, color, (inside ? 0.82f : 0.52f) * reveal);

        _halo.transform.SetPositionAndRotation(chestPosition + normal * 0.002f * scale, rotation);
        _halo.transform.localScale = Vector3.one * core * (inside ? 1.38f : 1.12f) * reveal;
        SetColor(_halo, color, (inside ? 0.28f : 0.15f) * reveal);

        for (int i = 0; i < _rings.Length; i++)
        {
            float direction = i % 2 == 0 ? 1f : -1f;
            // Even rings spin one way and odd rings the other, at 22, 31 and 40 degrees per
            // second, starting 17 degrees apart. Reduced motion freezes them at those offsets.
            float degrees = reducedMotion ? i * 17f : elapsed * (22f + i * 9f) * direction + i * 17f;
            // Example with a base radius of 0.035 and no breathing: the core is 0.0203, ring 0 is
            // 0.0114 and ring 2 is 0.0207.
            float ringScale = core * (0.56f + i * 0.23f) * reveal;
            _rings[i].transform.SetPositionAndRotation(
                chestPosition + normal * (0.003f + i * 0.001f) * scale,
                rotation * Quaternion.AngleAxis(degrees, Vector3.forward));
            _rings[i].transform.localScale = new Vector3(ringScale, ringScale, 1f);
            // Each ring is fainter than the ring inside it.
            SetColor(_rings[i], color, (inside ? 0.70f - i * 0.12f : 0.44f - i * 0.09f) * reveal);
        }

        _crosshair.transform.SetPositionAndRotation(chestPosition + normal * 0.006f * scale, rotation);
        _crosshair.transform.localScale = Vector3.one * core * reveal;
        SetColor(_crosshair, color, (inside ? 0.72f : 0.38f) * reveal);

        UpdateTether(previewPosition, chestPosition, viewerPosition, normal, color, proximity, reveal,
            reducedMotion, scale, elapsed);
        _inside = inside;
        _lastAlpha = reveal;
    }

    public void Hide(bool immediate = false)
    {
        if (_root == null) return;
        // An immediate request, or one while already inactive, switches the guide off at once.
        // Otherwise only the first call records the collapse start, so repeated calls do not
        // restart the fade.
        if (immediate || !_root.activeSelf)
        {
            _root.SetActive(false);
            _collapseAt = -1f;
            _inside = false;
        }
        else if (_collapseAt < 0f)
        {
            _collapseAt = Time.unscaledTime;
        }
    }

    public void Tick(bool reducedMotion)
    {
        // Does work only while a collapse is pending.
        if (_root == null || !_root.activeSelf || _collapseAt < 0f) return;
        // Example: 0.08 seconds into the collapse with a last alpha of 1, the progress is 0.5 and
        // the fade is 0.5. Reduced motion jumps straight to 1 and hides on this tick.
        float progress = reducedMotion ? 1f : Mathf.Clamp01((Time.unscaledTime - _collapseAt) / CollapseSeconds);
        float fade = (1f - Mathf.SmoothStep(0f, 1f, progress)) * _lastAlpha;
        // The fade uses fixed base alphas per part, not the ones from the last pose.
        SetAllAlpha(fade);
        if (progress >= 1f) Hide(true);
    }

    public void Dispose()
    {
        // Unity destroys these at the end of the frame. Clearing the references lets a later Show
        // or UpdatePose rebuild the guide.
        if (_root != null) UnityEngine.Object.Destroy(_root);
        foreach (Mesh mesh in _ownedMeshes)
            if (mesh != null) UnityEngine.Object.Destroy(mesh);
        if (_material != null) UnityEngine.Object.Destroy(_material);
        _ownedMeshes.Clear();
        _root = null;
        _material = null;
    }

    /// <summary>
    /// Lays the dashes and pulses along a quadratic Bezier curve from the preview to the chest,
    /// with its control point lifted and pushed sideways.
    /// </summary>
    private void UpdateTether(Vector3 start, Vector3 end, Vector3 viewer, Vector3 targetNormal, Color color,
        float proximity, float reveal, bool reducedMotion, float scale, float elapsed)
    {
        Vector3 delta = end - start;
        float distance = delta.magnitude;
        // Below 2.5 cm, or when the distance is non-finite, the tether is hidden instead of drawn
        // with a zero-length direction.
        if (!float.IsFinite(distance) || distance < 0.025f)
        {
            foreach (Renderer dash in _dashes) dash.gameObject.SetActive(false);
            foreach (Renderer pulse in _pulses) pulse.gameObject.SetActive(false);
            return;
        }

        Vector3 forward = delta.normalized;
        Vector3 sideways = Vector3.Cross(forward, targetNormal).normalized;
        // The sideways axis is perpendicular to both the tether and the chest normal. It falls
        // back to world right when those two are parallel.
        if (sideways.sqrMagnitude < 0.001f) sideways = Vector3.right;
        // Example at scale 1: a 1 m tether lifts the midpoint 0.12 and shifts it 0.035 sideways. A
        // 0.1 m tether lifts it only 0.018 and shifts it 0.006.
        Vector3 control = (start + end) * 0.5f
            + Vector3.up * Mathf.Min(0.12f * scale, distance * 0.18f)
            + sideways * Mathf.Min(0.035f * scale, distance * 0.06f);

        // Dashes appear in order as the reveal grows, with at least one shown. A reveal of 0.5
        // shows 7 of 14.
        int revealed = Mathf.Clamp(Mathf.CeilToInt(DashCount * reveal), 1, DashCount);
        for (int i = 0; i < _dashes.Length; i++)
        {
            Renderer dash = _dashes[i];
            bool visible = i < revealed;
            dash.gameObject.SetActive(visible);
            if (!visible) continue;
            // Each dash sits at the centre of its slot: dash 0 at t≈0.036, dash 13 at t≈0.964.
            float t = (i + 0.5f) / DashCount;
            Vector3 point = Bezier(start, control, end, t);
            Vector3 tangent = BezierTangent(start, control, end, t).normalized;
            Vector3 toViewer = Vector3.ProjectOnPlane(viewer - point, tangent).normalized;
            if (toViewer.sqrMagnitude < 0.001f) toViewer = targetNormal;
            // The dash faces the viewer while its local up follows the curve, so its unit-height
            // mesh extends along the tether.
            dash.transform.SetPositionAndRotation(point, Quaternion.LookRotation(toViewer, tangent));
            // Example at scale 1: a 1 m tether gives 0.04, which is clamped to 0.022. A 0.1 m
            // tether gives 0.004, which is raised to 0.005.
            float width = Mathf.Clamp(distance / DashCount * 0.56f, 0.005f * scale, 0.022f * scale);
            dash.transform.localScale = new Vector3((IsInsideOrNear(proximity)
                ? 0.0022f
                : 0.0017f) * scale, width, 1f);
            // The brightness wave runs along the curve over time. With reduced motion the wave is
            // replaced by a steady full level.
            float travel = reducedMotion ? 1f : 0.72f + 0.28f * Mathf.Sin((elapsed * 9f) - t * 13f);
            SetColor(dash, color, (0.22f + proximity * 0.30f) * travel * reveal);
        }

        for (int i = 0; i < _pulses.Length; i++)
        {
            Renderer pulse = _pulses[i];
            // Pulses are hidden with reduced motion and until the reveal passes 0.65.
            bool visible = !reducedMotion && reveal > 0.65f;
            pulse.gameObject.SetActive(visible);
            if (!visible) continue;
            // The three pulses are spaced a third of the curve apart and wrap from the chest back
            // to the start. They move faster as proximity rises.
            float t = Mathf.Repeat(elapsed * (0.85f + proximity * 0.55f) + i / (float)PulseCount, 1f);
            Vector3 point = Bezier(start, control, end, t);
            Vector3 toViewer = viewer - point;
            pulse.transform.SetPositionAndRotation(point, toViewer.sqrMagnitude > 0.001f
                ? Quaternion.LookRotation(toViewer.normalized, Vector3.up)
                : Quaternion.identity);
            pulse.transform.localScale = Vector3.one * (0.010f + proximity * 0.004f) * scale;
            // The sine term fades each pulse to nothing at both ends of the curve.
            SetColor(pulse, color, Mathf.Sin(t * Mathf.PI) * 0.72f * reveal);
        }
    }

    private static bool IsInsideOrNear(float proximity) => proximity >= 0.82f;

    private void EnsureBuilt()
    {
        if (_root != null) return;
        try
        {
            // The shaders are tried in order. If none is found, the build throws and the catch
            // below disables the guide.
            Shader shader = Shader.Find("Sprites/Default")
                ?? Shader.Find("Unlit/Transparent")
                ?? Shader.Find("Legacy Shaders/Particles/Alpha Blended")
                ?? Shader.Find("Standard");
            if (shader == null) throw new System.InvalidOperationException("No compatible guidance shader was available.");

            _material = new Material(shader)
            {
                name = "QuavaDor Shared Chest Guide",
                renderQueue = (int)RenderQueue.Transparent + 110
            };
            // Culling is turned off only when the shader exposes the property. FinalizeMesh also
            // adds back faces for shaders that do not.
            if (_material.HasProperty("_Cull")) _material.SetInt("_Cull", (int)CullMode.Off);

            _root = new GameObject("[QuavaDor] Chest Equip Guide");
            // The root survives scene loads and starts inactive until Show.
            UnityEngine.Object.DontDestroyOnLoad(_root);
            _root.SetActive(false);

            // The meshes are shared: the disc by the halo and the pulses, the ring by all three
            // rings, and the dash by all fourteen dashes.
            Mesh disc = Own(CreateSoftDiscMesh(32));
            Mesh orb = Own(CreateOrbMesh(9, 18));
            Mesh ring = Own(CreateSegmentedRingMesh(32, 0.91f, 0.32f));
            Mesh bracket = Own(CreateCrosshairMesh());
            Mesh dash = Own(CreateDashMesh());

            _halo = CreateRenderer("Target Halo", disc);
            _core = CreateRenderer("Target Orb", orb);
            for (int i = 0; i < _rings.Length; i++)
                _rings[i] = CreateRenderer("Lock Ring " + i, ring);
            _crosshair = CreateRenderer("Chest Brackets", bracket);
            for (int i = 0; i < _dashes.Length; i++)
                _dashes[i] = CreateRenderer("Guidance Dash " + i, dash);
            for (int i = 0; i < _pulses.Length; i++)
                _pulses[i] = CreateRenderer("Guidance Pulse " + i, disc);
        }
        catch (System.Exception e)
        {
            // Only the first failure is logged. Dispose removes whatever part of the build had
            // already been created.
            if (!_loggedFailure)
            {
                _loggedFailure = true;
                _log.Warning("Chest equip guidance disabled: " + e.Message);
            }
            Dispose();
        }
    }

    private Mesh Own(Mesh mesh)
    {
        _ownedMeshes.Add(mesh);
        return mesh;
    }

    private Renderer CreateRenderer(string name, Mesh mesh)
    {
        // Throws into EnsureBuilt's catch when the root or material is not ready.
        if (_root == null || _material == null)
            throw new System.InvalidOperationException("Chest guide pool is unavailable.");
        var go = new GameObject(name);
        go.transform.SetParent(_root.transform, false);
        MeshFilter filter = go.AddComponent<MeshFilter>();
        filter.sharedMesh = mesh;
        Renderer renderer = go.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = _material;
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        return renderer;
    }

    private void SetAllAlpha(float multiplier)
    {
        // Only the colour and alpha are set here; positions stay where the last pose put them.
        Color color = _inside ? Green : Cyan;
        if (_core != null) SetColor(_core, color, 0.82f * multiplier);
        if (_halo != null) SetColor(_halo, color, 0.22f * multiplier);
        if (_crosshair != null) SetColor(_crosshair, color, 0.60f * multiplier);
        foreach (Renderer ring in _rings) if (ring != null) SetColor(ring, color, 0.55f * multiplier);
        foreach (Renderer dash in _dashes) if (dash != null) SetColor(dash, color, 0.35f * multiplier);
        foreach (Renderer pulse in _pulses) if (pulse != null) SetColor(pulse, color, 0.55f * multiplier);
    }

    private void SetColor(Renderer renderer, Color color, float alpha)
    {
        // Alpha is clamped to 0–1. The shared block is cleared and refilled for each renderer, so
        // one block serves every part.
        Color c = new Color(color.r, color.g, color.b, Mathf.Clamp01(alpha));
        _block.Clear();
        _block.SetColor(ColorId, c);
        _block.SetColor(BaseColorId, c);
        _block.SetColor(TintColorId, c);
        renderer.SetPropertyBlock(_block);
    }

    /// <summary>
    /// Quadratic Bezier curve: at t=0.5 the point is 0.25a + 0.5b + 0.25c.
    /// </summary>
    private static Vector3 Bezier(Vector3 a, Vector3 b, Vector3 c, float t)
    {
        float u = 1f - t;
        return u * u * a + 2f * u * t * b + t * t * c;
    }

    /// <summary>
    /// Derivative of the curve above, used only for its direction.
    /// </summary>
    private static Vector3 BezierTangent(Vector3 a, Vector3 b, Vector3 c, float t)
        => 2f * (1f - t) * (b - a) + 2f * t * (c - b);

    private static bool IsFinite(Vector3 value)
        => float.IsFinite(value.x) && float.IsFinite(value.y) && float.IsFinite(value.z);

    /// <summary>
    /// Builds a triangle fan of unit radius. The centre vertex is opaque white and the rim is
    /// transparent, which gives a soft edge with shaders that use vertex colours.
    /// </summary>
    private static Mesh CreateSoftDiscMesh(int segments)
    {
        var vertices = new Vector3[segments + 1];
        var colors = new Color[segments + 1];
        var triangles = new int[segments * 3];
        colors[0] = Color.white;
        for (int i = 0; i < segments; i++)
        {
            float angle = i / (float)segments * Mathf.PI * 2f;
            vertices[i + 1] = new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0f);
            colors[i + 1] = new Color(1f, 1f, 1f, 0f);
            triangles[i * 3] = 0;
            triangles[i * 3 + 1] = i + 1;
            // The modulo closes the fan: the last triangle joins rim vertex 32 back to rim vertex
            // 1.
            triangles[i * 3 + 2] = ((i + 1) % segments) + 1;
        }
        Mesh mesh = FinalizeMesh("QuavaDor Chest Glow", vertices, triangles);
        mesh.colors = colors;
        return mesh;
    }

    /// <summary>
    /// Builds a unit sphere of latitude and longitude rows. Each row repeats its first vertex at
    /// the end to close the seam. With 9 and 18 segments this gives 190 vertices and 972 indices.
    /// </summary>
    private static Mesh CreateOrbMesh(int latitudeSegments, int longitudeSegments)
    {
        var vertices = new Vector3[(latitudeSegments + 1) * (longitudeSegments + 1)];
        var triangles = new int[latitudeSegments * longitudeSegments * 6];
        for (int lat = 0; lat <= latitudeSegments; lat++)
        {
            float phi = lat / (float)latitudeSegments * Mathf.PI;
            float y = Mathf.Cos(phi);
            float ring = Mathf.Sin(phi);
            for (int lon = 0; lon <= longitudeSegments; lon++)
            {
                float theta = lon / (float)longitudeSegments * Mathf.PI * 2f;
                vertices[lat * (longitudeSegments + 1) + lon] = new Vector3(ring * Mathf.Cos(theta), y, ring * Mathf.Sin(theta));
            }
        }
        int tri = 0;
        for (int lat = 0; lat < latitudeSegments; lat++)
        {
            for (int lon = 0; lon < longitudeSegments; lon++)
            {
                int a = lat * (longitudeSegments + 1) + lon;
                int b = a + longitudeSegments + 1;
                triangles[tri++] = a; triangles[tri++] = b; triangles[tri++] = a + 1;
                triangles[tri++] = a + 1; triangles[tri++] = b; triangles[tri++] = b + 1;
            }
        }
        return FinalizeMesh("QuavaDor Chest Orb", vertices, triangles);
    }

    /// <summary>
    /// Each segment is a quad from the outer radius of 1 to the inner radius. The gap ratio removes
    /// that share of each segment's arc, half at each end. With 32 segments and a gap of 0.32, each
    /// 11.25° slot shows 7.65° of band.
    /// </summary>
    private static Mesh CreateSegmentedRingMesh(int segments, float innerRatio, float gapRatio)
    {
        var vertices = new Vector3[segments * 4];
        var triangles = new int[segments * 6];
        for (int i = 0; i < segments; i++)
        {
            float start = (i + gapRatio * 0.5f) / segments * Mathf.PI * 2f;
            float end = (i + 1 - gapRatio * 0.5f) / segments * Mathf.PI * 2f;
            Vector3 outerStart = new Vector3(Mathf.Cos(start), Mathf.Sin(start), 0f);
            Vector3 outerEnd = new Vector3(Mathf.Cos(end), Mathf.Sin(end), 0f);
            int v = i * 4;
            vertices[v] = outerStart;
            vertices[v + 1] = outerEnd;
            vertices[v + 2] = outerEnd * innerRatio;
            vertices[v + 3] = outerStart * innerRatio;
            int t = i * 6;
            triangles[t] = v; triangles[t + 1] = v + 1; triangles[t + 2] = v + 2;
            triangles[t + 3] = v; triangles[t + 4] = v + 2; triangles[t + 5] = v + 3;
        }
        return FinalizeMesh("QuavaDor Chest Segmented Ring", vertices, triangles);
    }

    /// <summary>
    /// Builds four L-shaped corner brackets, each made of two thin bars. One side is built and then
    /// rotated by 90° three times, giving 8 quads, 32 vertices and 48 indices.
    /// </summary>
    private static Mesh CreateCrosshairMesh()
    {
        var vertices = new System.Collections.Generic.List<Vector3>(32);
        var triangles = new System.Collections.Generic.List<int>(48);
        for (int side = 0; side < 4; side++)
        {
            Quaternion rotation = Quaternion.AngleAxis(side * 90f, Vector3.forward);
            AddQuad(vertices, triangles, rotation * new Vector3(0.82f, 0.67f, 0f), rotation * new Vector3(0.10f, 0.025f, 0f));
            AddQuad(vertices, triangles, rotation * new Vector3(0.67f, 0.82f, 0f), rotation * new Vector3(0.025f, 0.10f, 0f));
        }
        return FinalizeMesh("QuavaDor Chest Brackets", vertices.ToArray(), triangles.ToArray());
    }

    private static void AddQuad(System.Collections.Generic.List<Vector3> vertices, System.Collections.Generic.List<int> triangles,
        Vector3 center, Vector3 half)
    {
        int v = vertices.Count;
        // Taking absolute values turns rotated half-extents back into positive sizes, so a 90°
        // rotation swaps a bar's width and height.
        vertices.Add(center + new Vector3(-Mathf.Abs(half.x), -Mathf.Abs(half.y), 0f));
        vertices.Add(center + new Vector3(Mathf.Abs(half.x), -Mathf.Abs(half.y), 0f));
        vertices.Add(center + new Vector3(Mathf.Abs(half.x), Mathf.Abs(half.y), 0f));
        vertices.Add(center + new Vector3(-Mathf.Abs(half.x), Mathf.Abs(half.y), 0f));
        triangles.Add(v); triangles.Add(v + 1); triangles.Add(v + 2);
        triangles.Add(v); triangles.Add(v + 2); triangles.Add(v + 3);
    }

    private static Mesh CreateDashMesh()
        => FinalizeMesh("QuavaDor Guidance Dash",
            new[] { new Vector3(-0.5f, 0f, 0f), new Vector3(0.5f, 0f, 0f), new Vector3(0.5f, 1f, 0f), new Vector3(-0.5f, 1f, 0f) },
            new[] { 0, 1, 2, 0, 2, 3 });

    private static Mesh FinalizeMesh(string name, Vector3[] vertices, int[] triangles)
    {
        // Each triangle is appended again with reversed winding, so both faces render even when
        // the shader culls back faces. Vertices are shared, and only the index count doubles.
        var doubled = new int[triangles.Length * 2];
        System.Array.Copy(triangles, doubled, triangles.Length);
        for (int i = 0; i < triangles.Length; i += 3)
        {
            int j = triangles.Length + i;
            doubled[j] = triangles[i]; doubled[j + 1] = triangles[i + 2]; doubled[j + 2] = triangles[i + 1];
        }
        var mesh = new Mesh { name = name, vertices = vertices, triangles = doubled };
        mesh.RecalculateBounds();
        return mesh;
    }
}
