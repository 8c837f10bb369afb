/*
 * Computes a wrist projection anchor from the player's humanoid arm bones, and runs two side
 * hologram slots for the previous and next avatar. The anchor provider caches bone transforms from
 * the rig's human Animator. It re-resolves them once a second, or sooner when the animator or the
 * requested forearm is missing, and drops the cache when the rig or hand instance IDs change. The
 * carousel builds its hierarchy once in the constructor, SetSelection binds avatars to slots and
 * Tick animates them each frame while visible. Preview-mesh callbacks are pushed onto a shared
 * queue, so they run only when the queue's owner executes them, and generation counters drop stale
 * results.
 */
using Il2CppSLZ.Marrow;
using UnityEngine;
using System;
using System.Linq;
using MelonLoader;

namespace TeldeTec.Mod;

/// <summary>
/// EmitterPosition lies along SurfaceNormal from a point near the wrist; UsesForearm is true only
/// when both the forearm and hand bones were found.
/// </summary>
internal readonly record struct TeldeTecForearmProjectionAnchor(
    bool IsLeft,
    Transform Source,
    Vector3 EmitterPosition,
    Vector3 SurfaceNormal,
    Vector3 ArmDirection,
    bool UsesForearm);

internal sealed class TeldeTecForearmProjectionAnchorProvider
{
    private Transform _leftForearm, _leftHandBone, _rightForearm, _rightHandBone;
    /// <summary>
    /// Instance IDs of the rig and hands from the last check; 0 stands for a missing object or a
    /// failed lookup.
    /// </summary>
    private int _rigId, _leftHandId, _rightHandId, _animatorId;
    private Animator? _animator;
    /// <summary>
    /// Unscaled time after which bones are looked up again; 0 forces a lookup on the next TryGet.
    /// </summary>
    private float _nextResolveAt;

    /// <summary>
    /// Returns false only when no hand bone, forearm bone or BoneLib hand transform exists;
    /// heightRatio scales both offsets and is raised to at least 0.05.
    /// </summary>
    public bool TryGet(bool left, float heightRatio, out TeldeTecForearmProjectionAnchor anchor)
    {
        anchor = default;
        RefreshIdentity();
        if (Time.unscaledTime >= _nextResolveAt || _animator == null || (left ? _leftForearm == null : _rightForearm == null)) ResolveBones();
        Transform? forearm = left ? _leftForearm : _rightForearm;
        Transform? hand = left ? _leftHandBone : _rightHandBone;
        Transform? marrowHand = (left ? BoneLib.Player.LeftHand : BoneLib.Player.RightHand)?.transform;
        // Basis preference is hand bone, then forearm bone, then the physics-rig hand.
        Transform? basis = hand != null ? hand : forearm != null ? forearm : marrowHand;
        if (basis == null) return false;
        float ratio = Mathf.Max(0.05f, heightRatio);
        bool bonePair = forearm != null && hand != null;
        // With both bones the arm axis points from forearm to hand; a near-zero result (bones
        // overlapping) falls back to basis.forward.
        Vector3 arm = bonePair ? (hand!.position - forearm!.position).normalized : basis.forward;
        if (arm.sqrMagnitude < 0.01f) arm = basis.forward;
        // Pivot sits 90% of the way from forearm to hand; without the pair it is 0.025 × ratio
        // behind the basis, e.g. 0.0125 at ratio 0.5.
        Vector3 pivot = bonePair ? Vector3.Lerp(forearm!.position, hand!.position, 0.9f) : basis.position - basis.forward * (0.025f * ratio);
        Vector3 upHint = BoneLib.Player.Head == null ? basis.up : BoneLib.Player.Head.position - pivot;
        // The surface normal is the direction toward the head with its component along the arm
        // removed. When the head lies on the arm axis this is near zero, so the basis up vector is
        // tried next.
        Vector3 normal = Vector3.ProjectOnPlane(upHint, arm).normalized;
        if (normal.sqrMagnitude < 0.01f) normal = Vector3.ProjectOnPlane(basis.up, arm).normalized;
        if (normal.sqrMagnitude < 0.01f) normal = basis.up;
        // The projected head direction never points away from the head; this flip matters for the
        // fallback normals.
        if (Vector3.Dot(normal, upHint) < 0f) normal = -normal;
        // Emitter floats 0.028 × ratio off the surface, e.g. 0.028 at ratio 1 or 0.0014 at the
        // 0.05 minimum.
        Vector3 emitter = pivot + normal * (0.028f * ratio);
        anchor = new TeldeTecForearmProjectionAnchor(left, basis, emitter, normal, arm, bonePair);
        return true;
    }

    /// <summary>
    /// Clears every cache and zeroes _nextResolveAt, so the next TryGet resolves bones immediately.
    /// </summary>
    public void Invalidate()
    {
        _leftForearm = _leftHandBone = _rightForearm = _rightHandBone = null;
        _rigId = _leftHandId = _rightHandId = _animatorId = 0;
        _animator = null; _nextResolveAt = 0f;
    }

    /// <summary>
    /// Invalidate zeroes the stored IDs, so the new IDs must be assigned after it, as done here.
    /// </summary>
    private void RefreshIdentity()
    {
        int rig = SafeId(BoneLib.Player.RigManager), leftHand = SafeId(BoneLib.Player.LeftHand), rightHand = SafeId(BoneLib.Player.RightHand);
        if (rig == _rigId && leftHand == _leftHandId && rightHand == _rightHandId) return;
        Invalidate(); _rigId = rig; _leftHandId = leftHand; _rightHandId = rightHand;
    }

    private void ResolveBones()
    {
        // Set before the try so a thrown lookup also waits a second before retrying.
        _nextResolveAt = Time.unscaledTime + 1f;
        try
        {
            Animator? animator = FindAnimator();
            // When no animator is found the previously cached fields stay as they were.
            if (animator == null) return;
            _animator = animator; _animatorId = SafeId(animator);
            _leftForearm = animator.GetBoneTransform(HumanBodyBones.LeftLowerArm);
            _leftHandBone = animator.GetBoneTransform(HumanBodyBones.LeftHand);
            _rightForearm = animator.GetBoneTransform(HumanBodyBones.RightLowerArm);
            _rightHandBone = animator.GetBoneTransform(HumanBodyBones.RightHand);
        }
        catch { _leftForearm = _leftHandBone = _rightForearm = _rightHandBone = null; _nextResolveAt = Time.unscaledTime + 1f; }
    }
    /// <summary>
    /// Returns 0 for null and for any exception from GetInstanceID.
    /// </summary>
    private static int SafeId(UnityEngine.Object? value) { try { return value == null ? 0 : value.GetInstanceID(); } catch { return 0; } }
    private static Animator? FindAnimator()
    {
        // Searches inactive children too and takes the first human Animator that has a left
        // lower-arm bone.
        try { return BoneLib.Player.RigManager?.GetComponentsInChildren<Animator>(true).FirstOrDefault(candidate => candidate != null && candidate.isHuman && candidate.GetBoneTransform(HumanBodyBones.LeftLowerArm) != null); }
        catch { return null; }
    }
}

/// <summary>
/// Slot 0 shows the previous avatar on the left, slot 1 the next on the right. Each shows a
/// primitive silhouette until a preview mesh loads.
/// </summary>
internal sealed class TeldeTecHologramCarousel : IDisposable
{
    private static readonly Color HologramBlue = new(0.03f, 0.74f, 1f, 1f);
    private readonly System.Collections.Concurrent.ConcurrentQueue<Action> _mainThread;
    private readonly MelonLogger.Instance _log;
    private readonly bool _constrained;
    /// <summary>
    /// One block reused for every renderer; it is cleared before each use.
    /// </summary>
    private readonly MaterialPropertyBlock _block = new();
    private GameObject? _root;
    private Material? _material;
    /// <summary>
    /// Start of the 0.30 s slide-out that SetSelection restarts.
    /// </summary>
    private float _transitionStartedAt;
    private bool _visible, _loggedFailure;
    private readonly SideSlot[] _slots = new SideSlot[2];

    public TeldeTecHologramCarousel(Transform parent, System.Collections.Concurrent.ConcurrentQueue<Action> mainThread, bool constrained, MelonLogger.Instance log)
    {
        _mainThread = mainThread;
        _constrained = constrained; _log = log; Build(parent);
    }

    /// <summary>
    /// The flag is kept even if Build failed; Tick does nothing while it is false.
    /// </summary>
    public void SetVisible(bool visible)
    {
        _visible = visible;
        if (_root != null) _root.SetActive(visible);
    }
    public void SetSelection(TeldeTecAvatar? previous, TeldeTecAvatar? next, TeldeTec.Interaction.HoloPerformanceTier tier,
        bool showPrevious = true, bool showNext = true)
    {
        // Slots are null when Build failed, so selection is ignored.
        if (_slots[0] == null || _slots[1] == null) return;
        _transitionStartedAt = Time.unscaledTime;
        _slots[0].DesiredVisible = showPrevious; _slots[1].DesiredVisible = showNext;
        // Minimal tier hides both side slots even when they are requested; Tick applies the same
        // rule each frame.
        _slots[0].Root.SetActive(showPrevious && tier != TeldeTec.Interaction.HoloPerformanceTier.Minimal);
        _slots[1].Root.SetActive(showNext && tier != TeldeTec.Interaction.HoloPerformanceTier.Minimal);
        Bind(_slots[0], previous, tier);
        Bind(_slots[1], next, tier);
    }

    /// <summary>
    /// reveal follows assembly progress and movement eases from 0 to 1 over 0.30 s; reduced motion
    /// pins both at 1.
    /// </summary>
    public void Tick(float assemblyProgress, bool reducedMotion, TeldeTec.Interaction.HoloPerformanceTier tier)
    {
        if (!_visible || _root == null) return;
        float reveal = reducedMotion ? 1f : Mathf.Clamp01(assemblyProgress);
        float movement = reducedMotion ? 1f : Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((Time.unscaledTime - _transitionStartedAt) / 0.30f));
        for (int index = 0; index < _slots.Length; index++)
        {
            SideSlot? slot = _slots[index];
            if (slot == null || slot.Root == null) continue;
            bool active = slot.DesiredVisible && tier != TeldeTec.Interaction.HoloPerformanceTier.Minimal;
            if (slot.Root.activeSelf != active) slot.Root.SetActive(active);
            if (!active) continue;
            float direction = index == 0 ? -1f : 1f;
            Vector3 restPosition = new(direction * 0.105f, -0.018f, -0.018f);
            // Only x animates: slot 0 slides from 0 to -0.105, reaching -0.0525 when movement is
            // 0.5.
            Vector3 position = new(restPosition.x * movement, restPosition.y, restPosition.z);
            // At reveal 1 and movement 1 the scale is 0.62 with a ±1.2% pulse. The two slots'
            // pulses are phase-offset, and the 0.001 floor keeps the scale from reaching zero.
            float scale = 0.62f * reveal * movement;
            if (!reducedMotion && tier != TeldeTec.Interaction.HoloPerformanceTier.Minimal)
                scale *= 1f + (Mathf.Sin(Time.unscaledTime * 2.1f + index * 2.4f) * 0.012f);
            slot.Root.transform.localPosition = position;
            slot.Root.transform.localScale = Vector3.one * Mathf.Max(0.001f, scale);
            // Minimal tier keeps a fixed dim alpha; otherwise alpha fades in with the reveal up
            // to 0.38.
            SetSlotAlpha(slot, tier == TeldeTec.Interaction.HoloPerformanceTier.Minimal ? 0.18f : 0.38f * reveal);
        }
    }

    public void Dispose()
    {
        // Clear bumps each slot's generation, so mesh callbacks still pending after disposal are
        // ignored.
        for (int index = 0; index < _slots.Length; index++)
            if (_slots[index] != null) Clear(_slots[index]);
        if (_root != null) UnityEngine.Object.Destroy(_root);
        if (_material != null) UnityEngine.Object.Destroy(_material);
        _root = null; _material = null;
    }

    private void Build(Transform parent)
    {
        try
        {
            // Tries shaders in order and uses the first found; _Cull set to 0 turns off back-face
            // culling on shaders that expose it.
            Shader? shader = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Transparent")
                ?? Shader.Find("Legacy Shaders/Particles/Alpha Blended") ?? Shader.Find("Standard");
            if (shader == null) throw new InvalidOperationException("No safe hologram shader is available.");
            // Render queue 3090 is within Unity's transparent range.
            _material = new Material(shader) { name = "QuavaDor Side Avatar Hologram", renderQueue = 3090 };
            if (_material.HasProperty("_Cull")) _material.SetInt("_Cull", 0);
            _root = new GameObject("[QuavaDor] Three Avatar Carousel");
            _root.transform.SetParent(parent, false);
            for (int index = 0; index < _slots.Length; index++)
            {
                GameObject slotRoot = new(index == 0 ? "Previous Hologram Avatar" : "Next Hologram Avatar");
                slotRoot.transform.SetParent(_root.transform, false);
                GameObject fallback = CreateFallback(slotRoot.transform);
                _slots[index] = new SideSlot { Root = slotRoot, Fallback = fallback };
            }
            // Root starts hidden until SetVisible(true).
            _root.SetActive(false);
        }
        catch (Exception exception)
        {
            // A failure is logged at most once per instance; slots may stay null afterwards.
            if (_loggedFailure) return;
            _loggedFailure = true;
            _log.Warning("Side avatar holograms disabled: " + exception.Message);
        }
    }

    private void Bind(SideSlot slot, TeldeTecAvatar? avatar, TeldeTec.Interaction.HoloPerformanceTier tier)
    {
        string barcode = avatar?.Barcode ?? string.Empty;
        // Skips rebinding when the barcode is unchanged (case-insensitive) and a model exists, or
        // when both are empty. Otherwise the generation bumps and the fallback is shown.
        if (string.Equals(slot.Barcode, barcode, StringComparison.OrdinalIgnoreCase) && (slot.Model != null || barcode.Length == 0)) return;
        slot.Generation++;
        ClearVisual(slot);
        slot.Barcode = barcode;
        slot.Fallback.SetActive(true);
        // Minimal tier, no avatar or no material leaves the slot on the fallback silhouette.
        if (avatar == null || tier == TeldeTec.Interaction.HoloPerformanceTier.Minimal || _material == null) return;
        int generation = slot.Generation;
        try
        {
            var meshAsset = new Il2CppSLZ.Marrow.Warehouse.AvatarCrateReference(avatar.Barcode).Crate?.PreviewMesh;
            if (meshAsset == null) return;
            meshAsset.LoadAsset((Il2CppSystem.Action<Mesh>)(Action<Mesh>)(mesh =>
                _mainThread.Enqueue(() =>
                {
                    // Drops the mesh if the slot has been rebound or cleared since the load began,
                    // detected by a generation or barcode change.
                    if (mesh == null || generation != slot.Generation || _material == null ||
                        !string.Equals(slot.Barcode, avatar.Barcode, StringComparison.OrdinalIgnoreCase)) return;
                    // Built under the slot root, so Tick's position and scale apply to the model.
                    RenderOnlyPreviewResult result = TeldeTecRenderOnlyPreviewBuilder.BuildNativePreview(
                        mesh, _material, slot.Root.transform, _constrained, 0f, TeldeTec.Interaction.AvatarPreviewHeightSource.PreviewMeshBounds, 0, null);
                    if (!result.Valid || result.Root == null) return;
                    ClearVisual(slot);
                    slot.Model = result.Root;
                    slot.Renderers = result.Root.GetComponentsInChildren<Renderer>(true).Where(renderer => renderer != null).ToArray();
                    slot.Fallback.SetActive(false);
                })));
        }
        catch { }
    }

    private void SetSlotAlpha(SideSlot slot, float alpha)
    {
        Color color = new(HologramBlue.r, HologramBlue.g, HologramBlue.b, Mathf.Clamp01(alpha));
        for (int index = 0; index < slot.Renderers.Length; index++)
        {
            Renderer? renderer = slot.Renderers[index];
            if (renderer == null) continue;
            _block.Clear();
            // Sets all three common tint property names so the color applies whichever one the
            // preview shader reads.
            _block.SetColor("_Color", color); _block.SetColor("_BaseColor", color); _block.SetColor("_TintColor", color);
            renderer.SetPropertyBlock(_block);
        }
    }

    /// <summary>
    /// Four primitives form a figure about 0.18 units tall centered on the slot root.
    /// </summary>
    private GameObject CreateFallback(Transform parent)
    {
        GameObject root = new("Blue Hologram Silhouette");
        root.transform.SetParent(parent, false);
        CreateFallbackPart(root.transform, "Head", new Vector3(0f, 0.06f, 0f), new Vector3(0.036f, 0.036f, 0.020f), PrimitiveType.Sphere);
        CreateFallbackPart(root.transform, "Body", Vector3.zero, new Vector3(0.052f, 0.074f, 0.018f), PrimitiveType.Cube);
        CreateFallbackPart(root.transform, "Leg L", new Vector3(-0.015f, -0.061f, 0f), new Vector3(0.016f, 0.052f, 0.014f), PrimitiveType.Cube);
        CreateFallbackPart(root.transform, "Leg R", new Vector3(0.015f, -0.061f, 0f), new Vector3(0.016f, 0.052f, 0.014f), PrimitiveType.Cube);
        return root;
    }
    private void CreateFallbackPart(Transform parent, string name, Vector3 position, Vector3 scale, PrimitiveType primitive)
    {
        GameObject part = GameObject.CreatePrimitive(primitive);
        part.name = name; part.transform.SetParent(parent, false); part.transform.localPosition = position; part.transform.localScale = scale;
        Collider? collider = part.GetComponent<Collider>();
        // Colliders are removed so the silhouette is visual only.
        if (collider != null) UnityEngine.Object.Destroy(collider);
        Renderer? renderer = part.GetComponent<Renderer>();
        if (renderer != null && _material != null)
        {
            renderer.sharedMaterial = _material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
        }
    }

    private static void ClearVisual(SideSlot slot)
    {
        if (slot.Model != null) UnityEngine.Object.Destroy(slot.Model);
        slot.Model = null; slot.Renderers = Array.Empty<Renderer>();
    }
    /// <summary>
    /// Clear also bumps the generation and empties the barcode, so the next Bind always rebuilds.
    /// </summary>
    private static void Clear(SideSlot slot) { slot.Generation++; ClearVisual(slot); slot.Barcode = string.Empty; }
    private sealed class SideSlot
    {
        public GameObject Root { get; init; } = null!;
        public GameObject Fallback { get; init; } = null!;
        public int Generation { get; set; }
        public GameObject? Model { get; set; }
        public bool DesiredVisible { get; set; }
        public string Barcode { get; set; } = string.Empty;
        public Renderer[] Renderers { get; set; } = Array.Empty<Renderer>();
    }
}
