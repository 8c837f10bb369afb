/*
 * Drives a procedural hologram that appears to project from a forearm emitter toward a tablet. A
 * caller feeds it an anchor pose each frame through UpdatePose and a frame tick through Tick, and
 * it positions and fades a pool of child renderers that share one material. EnsureBuilt lazily
 * creates the root object, generated meshes and renderers on the first Show or UpdatePose, and
 * Dispose destroys them. A time-driven state moves from Charging through the timeline phases to
 * Stable, with carousel, panel, tracking-grace and collapse states laid over it, all timed by
 * Time.unscaledTime so time scale has no effect. Each renderer's colour and alpha are written
 * through one reused MaterialPropertyBlock rather than by changing the shared material.
 */
using System;
using System.Collections.Generic;
using TeldeTec.Interaction;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using UnityEngine;

namespace TeldeTec.Mod;

/// <summary>
/// Cinematic avatar-emergence projection.
/// </summary>
internal sealed class TeldeTecForearmProjection : IDisposable
{
    /// <summary>
    /// Length of the fade Tick runs after a non-immediate Hide; with reducedMotion the collapse
    /// jumps straight to its end.
    /// </summary>
    private const float CollapseSeconds = 0.35f;
    /// <summary>
    /// After tracking is lost the projection holds its last look for TrackingHoldSeconds, then
    /// fades over TrackingFadeSeconds: 0.32 s after loss the multiplier is 1 - (0.32 - 0.20) / 0.24
    /// = 0.5, and at 0.44 s it reaches 0 and the projection hides.
    /// </summary>
    private const float TrackingHoldSeconds = 0.20f;
    private const float TrackingFadeSeconds = 0.24f;

    private readonly MelonLogger.Instance _log;
    private readonly HoloPerformanceGovernor _performance;
    /// <summary>
    /// Parent of every renderer; null until EnsureBuilt succeeds and again after Dispose, and its
    /// active flag is what Show and Hide toggle.
    /// </summary>
    private GameObject? _root;
    private Renderer? _emitterGlow, _emitterCore, _emitterLens, _projectorCone, _projectorPulse, _ticks, _revealEdge, _scanGrid, _centerHalo;
    /// <summary>
    /// Index 0 of each ring array stays visible in the Minimal performance tier; the other entries
    /// are switched off there.
    /// </summary>
    private readonly Renderer[] _rings = new Renderer[3];
    private readonly Renderer[] _stageRings = new Renderer[3];
    private readonly Renderer[] _stageArcs = new Renderer[2];
    /// <summary>
    /// Shared by every renderer; per-renderer colour comes from _block, so a new _accent shows up
    /// on each element at its next alpha write.
    /// </summary>
    private Material? _material;
    private Color _accent = new(0.04f, 0.72f, 1f, 1f);
    /// <summary>
    /// Reused for every SetTint call and cleared each time, so no property carries over from one
    /// renderer to the next.
    /// </summary>
    private readonly MaterialPropertyBlock _block = new();
    private float _shownAt;
    private float _collapseStartedAt;
    /// <summary>
    /// A value of -1 means the event has not happened (or tracking is not currently lost); the
    /// animation windows test for &gt;= 0 before measuring elapsed time.
    /// </summary>
    private float _selectionChangedAt = -1f;
    private float _panelChangedAt = -1f;
    private float _trackingLostAt = -1f;
    /// <summary>
    /// Clamped brightness from the last UpdatePose, reused by the tracking-loss and collapse fades,
    /// which run without a fresh brightness value.
    /// </summary>
    private float _lastBrightness = 1f;
    private Vector3 _emitterPosition, _surfaceNormal = Vector3.up;
    /// <summary>
    /// False until the first accepted anchor after a build or an immediate Hide; it decides which
    /// fallback normal SafeNormal receives.
    /// </summary>
    private bool _hasAnchor;
    /// <summary>
    /// Meshes generated in EnsureBuilt; destroying _root does not free them, so Dispose destroys
    /// them from this list.
    /// </summary>
    private readonly List<Mesh> _ownedMeshes = new(10);
    /// <summary>
    /// _loggedFailure limits the build-failure warning to one message per instance, since a failed
    /// build is retried on every later Show or UpdatePose. _disposing is true only inside Dispose
    /// and makes EnsureBuilt return without building during that window.
    /// </summary>
    private bool _loggedFailure, _disposing, _panelVisible, _selectedDetached;

    /// <summary>
    /// Reveal and avatar progress rest at 1 (fully revealed) while hidden, and PanelProgress rests
    /// at 0.
    /// </summary>
    public TeldeTecProjectionState State { get; private set; } = TeldeTecProjectionState.Hidden;
    public float RevealProgress { get; private set; } = 1f;
    public float PanelProgress { get; private set; }
    public float SideAvatarProgress { get; private set; } = 1f;
    public float CenterAvatarProgress { get; private set; } = 1f;
    /// <summary>
    /// Tick feeds frame times to this governor; ApplyGeometry reads the same tier and its effects
    /// flag to thin out rings, arcs, the pulse and the scan grid.
    /// </summary>
    public HoloPerformanceTier PerformanceTier => _performance.Tier;

    public TeldeTecForearmProjection(MelonLogger.Instance log, bool constrained)
    {
        _log = log;
        // The constrained flag goes straight to the governor, which decides the tier.
        _performance = new HoloPerformanceGovernor(constrained);
    }

    /// <summary>
    /// Takes effect on each renderer's next alpha write; renderers keep their old tint until then.
    /// </summary>
    public void SetAccent(Color accent) => _accent = accent;

    /// <summary>
    /// Restarts the emergence timeline from the current time in Charging with reveal at 0; if the
    /// build fails nothing changes.
    /// </summary>
    public void Show()
    {
        EnsureBuilt();
        // Unity's overloaded bool check, so a destroyed root also counts as missing.
        if (!_root) return;
        _shownAt = Time.unscaledTime;
        // Clearing the loss and collapse stamps keeps a reshown projection from inheriting an old
        // fade.
        _trackingLostAt = -1f;
        _collapseStartedAt = -1f;
        RevealProgress = 0f;
        State = TeldeTecProjectionState.Charging;
        _root.SetActive(true);
    }

    /// <summary>
    /// Stamps the change time and enters CarouselTransition; UpdatePose then keeps that state for
    /// 0.32 s while easing CenterAvatarProgress back in.
    /// </summary>
    public void SetSelection(string identity)
    {
        if (State == TeldeTecProjectionState.Hidden) return;
        _selectionChangedAt = Time.unscaledTime;
        State = TeldeTecProjectionState.CarouselTransition;
    }

    /// <summary>
    /// Repeats of the current value are ignored, so the 0.25 s panel window restarts only on a real
    /// change; the value is still recorded while hidden, but the state stays Hidden.
    /// </summary>
    public void SetPanelVisible(bool visible)
    {
        if (_panelVisible == visible) return;
        _panelVisible = visible;
        _panelChangedAt = Time.unscaledTime;
        if (State != TeldeTecProjectionState.Hidden) State = TeldeTecProjectionState.PanelTransition;
    }

    /// <summary>
    /// Read only by ApplyGeometry, which enlarges and brightens the centre halo while this is set.
    /// </summary>
    public void SetSelectedDetached(bool detached) => _selectedDetached = detached;

    /// <summary>
    /// Per-frame driver: refreshes the anchor, checks the emitter-to-tablet distance, advances the
    /// progress values from the timeline and then lays out every renderer. With finalPoseOnly the
    /// stored progress and state stay as they are, but geometry is still placed from the fresh
    /// timeline.
    /// </summary>
    public void UpdatePose(TeldeTecForearmProjectionAnchor anchor, Transform? tablet,
        bool reducedMotion, float brightness, bool finalPoseOnly = false)
    {
        EnsureBuilt();
        // Nothing happens without a built projection and a tablet to aim at.
        if (_root == null || _emitterCore == null || tablet == null) return;
        // While collapsing, Tick owns the alpha fade; returning here keeps ApplyGeometry from
        // overwriting it with full-strength values.
        if (State == TeldeTecProjectionState.Collapsing) return;
        // Clamped to 0.25..2, so a brightness of 3 is used as 2 and 0 as 0.25.
        _lastBrightness = Mathf.Clamp(brightness, 0.25f, 2f);
        // Both branches take the new emitter position and differ only in the normal fallback: the
        // first anchor falls back to world up, later ones keep the previous normal when the new
        // one is degenerate.
        if (!_hasAnchor)
        {
            _emitterPosition = anchor.EmitterPosition;
            _surfaceNormal = SafeNormal(anchor.SurfaceNormal, Vector3.up);
            _hasAnchor = true;
        }
        else
        {
            _emitterPosition = anchor.EmitterPosition;
            _surfaceNormal = SafeNormal(anchor.SurfaceNormal, _surfaceNormal);
        }

        // Largest absolute axis of the tablet's world scale, so a mirrored (negative) scale still
        // gives a positive size factor.
        float scale = MaxAxis(tablet.lossyScale);
        // A point slightly behind the tablet along its forward axis, offset in proportion to the
        // tablet scale.
        Vector3 panelCenter = tablet.position - tablet.forward * (0.008f * scale);
        float distance = Vector3.Distance(panelCenter, _emitterPosition);
        // The range limit grows with the tablet but never falls below 0.24: scale 1 gives 0.82,
        // scale 0.2 gives max(0.24, 0.164) = 0.24.
        float maxDistance = Mathf.Max(0.24f, 0.82f * scale);
        // A non-finite distance, one under 0.025 or one past the limit counts as lost tracking:
        // the grace timer starts and the hold-then-fade runs instead of new geometry.
        if (!float.IsFinite(distance) || distance < 0.025f || distance > maxDistance)
        {
            BeginTrackingGrace();
            UpdateTrackingLost();
            return;
        }
        // Back in range, so any grace timer is cleared.
        _trackingLostAt = -1f;
        // Show resets _shownAt, so returning from Hidden replays the whole emergence timeline from
        // zero; a projection hidden while out of range stays hidden until it is back in range.
        if (!_root.activeSelf || State == TeldeTecProjectionState.Hidden) Show();

        // Time since the last Show, clamped at 0 so the timeline never receives a negative time.
        float elapsed = Mathf.Max(0f, Time.unscaledTime - _shownAt);
        var timeline = CinematicProjectionTimeline.Resolve(elapsed, reducedMotion);
        if (!finalPoseOnly)
        {
            // The panel moves at 1/0.25 per second and reaches its target in 0.25 s; at 60 fps
            // each frame steps about 0.067. Reduced motion snaps it.
            PanelProgress = reducedMotion
                ? (_panelVisible ? 1f : 0f)
                : Mathf.MoveTowards(PanelProgress, _panelVisible ? 1f : 0f,
                    Mathf.Max(0f, Time.unscaledDeltaTime) / 0.25f);
            RevealProgress = timeline.Controls;
            SideAvatarProgress = timeline.SideAvatars;
            // Each window is measured from its own stamp, 0.32 s after a selection change and 0.25
            // s after a panel change; reduced motion turns both off.
            bool carouselMotion = !reducedMotion && _selectionChangedAt >= 0f &&
                Time.unscaledTime - _selectionChangedAt < 0.32f;
            bool panelMotion = !reducedMotion && _panelChangedAt >= 0f &&
                Time.unscaledTime - _panelChangedAt < 0.25f;
            // Carousel motion wins over panel motion, which wins over the timeline's own phase;
            // this also replaces any TrackingGrace left from an earlier out-of-range frame.
            State = carouselMotion ? TeldeTecProjectionState.CarouselTransition :
                panelMotion ? TeldeTecProjectionState.PanelTransition :
                MapPhase(timeline.Phase);
            // The centre avatar eases back in after a selection: 0.16 s after the change the ratio
            // is 0.5, SmoothStep keeps 0.5, so the centre avatar shows at half its timeline value.
            float centerEase = carouselMotion ? Mathf.SmoothStep(0f, 1f,
                Mathf.Clamp01((Time.unscaledTime - _selectionChangedAt) / 0.32f)) : 1f;
            CenterAvatarProgress = timeline.CenterAvatar * centerEase;
        }
        // Geometry is applied even when finalPoseOnly skips the progress updates.
        ApplyGeometry(_emitterPosition, _surfaceNormal, tablet, scale, elapsed, reducedMotion, _lastBrightness, timeline);
    }

    /// <summary>
    /// Stamps only the first moment of loss; repeated calls while tracking stays lost keep that
    /// stamp, so the hold and fade keep counting. A hidden projection is left alone.
    /// </summary>
    public void BeginTrackingGrace()
    {
        if (State == TeldeTecProjectionState.Hidden) return;
        if (_trackingLostAt < 0f) _trackingLostAt = Time.unscaledTime;
        State = TeldeTecProjectionState.TrackingGrace;
    }

    /// <summary>
    /// Called each frame while tracking is lost: nothing changes during the 0.20 s hold, then every
    /// element fades linearly, and the projection hides immediately once the multiplier reaches 0.
    /// </summary>
    public void UpdateTrackingLost()
    {
        if (_root == null || !_root.activeSelf) return;
        BeginTrackingGrace();
        float lostSeconds = Time.unscaledTime - _trackingLostAt;
        if (lostSeconds <= TrackingHoldSeconds) return;
        float multiplier = 1f - Mathf.Clamp01((lostSeconds - TrackingHoldSeconds) / TrackingFadeSeconds);
        SetAllAlpha(multiplier * _lastBrightness);
        if (multiplier <= 0f) Hide(immediate: true);
    }

    /// <summary>
    /// An immediate hide, or a hide of an already inactive root, resets the anchor and all progress
    /// at once; otherwise the projection enters Collapsing and Tick performs the fade and the final
    /// immediate Hide.
    /// </summary>
    public void Hide(bool immediate = false)
    {
        if (_root == null) return;
        if (immediate || !_root.activeSelf)
        {
            _root.SetActive(false);
            // Forgetting the anchor makes the next UpdatePose fall back to world up for a
            // degenerate normal again.
            _hasAnchor = false;
            _trackingLostAt = -1f;
            State = TeldeTecProjectionState.Hidden;
            RevealProgress = 1f;
            SideAvatarProgress = 1f;
            CenterAvatarProgress = 1f;
            PanelProgress = 0f;
            return;
        }

        // A second Hide during a collapse must not restart the collapse clock.
        if (State == TeldeTecProjectionState.Collapsing) return;
        _collapseStartedAt = Time.unscaledTime;
        State = TeldeTecProjectionState.Collapsing;
    }

    /// <summary>
    /// Needs calling every frame: it feeds the frame time to the governor in every state, and it is
    /// the only place a collapse advances.
    /// </summary>
    public void Tick(bool reducedMotion)
    {
        float frameMs = Mathf.Max(0f, Time.unscaledDeltaTime) * 1000f;
        _performance.Sample(frameMs);
        if (State != TeldeTecProjectionState.Collapsing || _root == null) return;

        // 0.175 s into a collapse the progress is 0.5 and SmoothStep keeps 0.5, so elements sit at
        // half their base alpha times brightness; reduced motion jumps to 1 and hides on the first
        // tick.
        float progress = reducedMotion
            ? 1f
            : Mathf.Clamp01((Time.unscaledTime - _collapseStartedAt) / CollapseSeconds);
        SetAllAlpha((1f - Mathf.SmoothStep(0f, 1f, progress)) * _lastBrightness);
        if (progress >= 1f) Hide(immediate: true);
    }

    /// <summary>
    /// Destroys the root with its child renderers, every generated mesh and the material, and
    /// resets the public state to its hidden values; a later Show or UpdatePose builds a fresh set.
    /// </summary>
    public void Dispose()
    {
        _disposing = true;
        if (_root) UnityEngine.Object.Destroy(_root);
        foreach (var mesh in _ownedMeshes) if (mesh) UnityEngine.Object.Destroy(mesh);
        if (_material) UnityEngine.Object.Destroy(_material);
        _ownedMeshes.Clear();
        _root = null;
        _material = null;
        State = TeldeTecProjectionState.Hidden;
        RevealProgress = 1f;
        SideAvatarProgress = 1f;
        CenterAvatarProgress = 1f;
        PanelProgress = 0f;
        _disposing = false;
    }

    /// <summary>
    /// Any phase not listed maps to Stable.
    /// </summary>
    private static TeldeTecProjectionState MapPhase(CinematicProjectionPhase phase) => phase switch
    {
        CinematicProjectionPhase.Charging => TeldeTecProjectionState.Charging,
        CinematicProjectionPhase.RingExpansion => TeldeTecProjectionState.RingExpansion,
        CinematicProjectionPhase.SideAvatarAssembly => TeldeTecProjectionState.SideAvatarAssembly,
        CinematicProjectionPhase.CenterAvatarAssembly => TeldeTecProjectionState.CenterAvatarAssembly,
        _ => TeldeTecProjectionState.Stable
    };

    /// <summary>
    /// Lays out three groups from the tablet transform and the emitter frame: emitter discs, rings
    /// and ticks on the wrist surface; a projector cone and pulse from the emitter toward the
    /// display; and a stage of rings, arcs, halo and scan grid under the display. Alphas use
    /// brighter values during the build-up and dimmer ones once stable.
    /// </summary>
    private void ApplyGeometry(Vector3 emitterPosition, Vector3 surfaceNormal, Transform tablet,
        float tabletScale, float elapsed, bool reducedMotion, float brightness,
        CinematicProjectionProgress timeline)
    {
        // Skips layout until every single renderer exists; the ring arrays are filled during the
        // same build.
        if (_emitterGlow == null || _emitterCore == null || _emitterLens == null ||
            _projectorCone == null || _projectorPulse == null || _ticks == null || _revealEdge == null ||
            _scanGrid == null || _centerHalo == null) return;

        float emitterReveal = timeline.Emitter;
        float ringReveal = timeline.Rings;
        float sideReveal = timeline.SideAvatars;
        // PanelTransition counts as stable, so opening or closing the panel after emergence does
        // not bring back the brighter build-up look or the pulsing.
        bool stable = State == TeldeTecProjectionState.Stable ||
                      State == TeldeTecProjectionState.PanelTransition;
        // A ±0.035 size wobble at 16 rad/s, about 2.5 Hz, present only during the build-up.
        float pulse = reducedMotion || stable ? 0f : Mathf.Sin(elapsed * 16f) * 0.035f;
        // deviceScale floors at 0.007: scale 1 gives 0.013, and scale 0.5 gives 0.0065, which
        // becomes 0.007.
        float deviceScale = Mathf.Max(0.007f, 0.013f * tabletScale);
        // The emitter frame's up axis is the tablet's up flattened onto the surface; when the
        // tablet's up lies nearly along the normal it flattens to almost nothing, so the tablet's
        // right is used instead.
        Vector3 planarUp = Vector3.ProjectOnPlane(tablet.up, surfaceNormal);
        Vector3 rotationUp = planarUp.normalized;
        if (rotationUp.sqrMagnitude < 0.01f)
        {
            rotationUp = Vector3.ProjectOnPlane(tablet.right, surfaceNormal).normalized;
        }
        // Forward is the surface normal, so the XY-plane discs and rings lie flat on the surface.
        var rotation = Quaternion.LookRotation(surfaceNormal, rotationUp);
        // Each layer sits a small, scale-proportional distance further along the normal (glow,
        // core, rings, lens, ticks), so coplanar discs keep distinct depths.
        var origin = emitterPosition + surfaceNormal * (0.0008f * tabletScale);

        _emitterGlow.transform.SetPositionAndRotation(origin, rotation);
        _emitterGlow.transform.localScale = Vector3.one * deviceScale * (1.6f + pulse);
        SetAlpha(_emitterGlow, (stable ? 0.16f : 0.32f) * emitterReveal * brightness);
        _emitterCore.transform.SetPositionAndRotation(origin + surfaceNormal * (0.0004f * tabletScale), rotation);
        _emitterCore.transform.localScale = Vector3.one * deviceScale *
                                            (0.5f + emitterReveal * 0.24f + pulse);
        SetAlpha(_emitterCore, (stable ? 0.48f : 0.82f) * emitterReveal * brightness);
        _emitterLens.transform.SetPositionAndRotation(origin + surfaceNormal * (0.0009f * tabletScale), rotation);
        _emitterLens.transform.localScale = Vector3.one * deviceScale *
                                            (0.18f + emitterReveal * 0.13f + pulse * 0.35f);
        SetTint(_emitterLens, Color.Lerp(_accent, Color.white, 0.76f),
            (stable ? 0.82f : 1f) * emitterReveal * brightness);

        // Ring i has a radius factor of 1.25 + 0.54 i, shrunk to 72% before the rings phase; ring
        // 0 turns at +13°/s, rings 1 and 2 at -21 and -29°/s. With deviceScale 0.013 and
        // ringReveal 1, ring 2's radius is 0.013 × 2.33 ≈ 0.0303.
        for (int i = 0; i < _rings.Length; i++)
        {
            var ring = _rings[i];
            bool visible = _performance.Tier != HoloPerformanceTier.Minimal || i == 0;
            ring.gameObject.SetActive(visible);
            if (!visible) continue;

            float direction = i == 0 ? 1f : -1f;
            float rotationDegrees = reducedMotion ? 0f
                                    : elapsed * (13f + i * 8f) * direction;
            float radius = deviceScale * (1.25f + i * 0.54f) * (0.72f + ringReveal * 0.28f);
            ring.transform.SetPositionAndRotation(
                origin + surfaceNormal * (0.0006f * (i + 1) * tabletScale),
                rotation * Quaternion.AngleAxis(rotationDegrees, Vector3.forward));
            ring.transform.localScale = new Vector3(radius, radius, 1f);
            SetAlpha(ring, (stable ? 0.15f - i * 0.025f : 0.34f - i * 0.05f) * ringReveal * brightness);
        }
        _ticks.transform.SetPositionAndRotation(origin + surfaceNormal * (0.001f * tabletScale), rotation);
        _ticks.transform.localScale = Vector3.one * deviceScale * 2f * (0.75f + ringReveal * 0.25f);
        SetAlpha(_ticks, (stable ? 0.10f : 0.24f) * ringReveal * brightness);

        // The display is taken as 0.30 by 0.19 of the tablet scale, centred just behind the
        // tablet; the cone aims 0.46 display heights below that centre.
        Vector3 deviceCenter = tablet.position - tablet.forward * (0.009f * tabletScale);
        float displayWidth = 0.30f * tabletScale;
        float displayHeight = 0.19f * tabletScale;
        Vector3 displayTarget = deviceCenter - tablet.up * (0.46f * displayHeight);
        PlaceProjectorCone(_projectorCone, origin, displayTarget, tablet, tabletScale,
            sideReveal, (stable ? 0.038f : 0.13f) * brightness, 0.24f);
        // The travelling pulse needs motion allowed, the build-up phase, a visible cone and the
        // governor's effects budget.
        bool showPulse = !reducedMotion && !stable && sideReveal > 0.05f && _performance.EffectsAllowed;
        _projectorPulse.gameObject.SetActive(showPulse);
        if (showPulse)
        {
            // One trip from emitter to display every 1/1.85 ≈ 0.54 s, brightest halfway because
            // alpha follows sin(pulseTime · π).
            float pulseTime = Mathf.Repeat(elapsed * 1.85f, 1f);
            _projectorPulse.transform.SetPositionAndRotation(
                Vector3.Lerp(origin, displayTarget, pulseTime), tablet.rotation);
            _projectorPulse.transform.localScale = Vector3.one * (0.0032f * tabletScale);
            SetAlpha(_projectorPulse, Mathf.Sin(pulseTime * Mathf.PI) * 0.42f * brightness);
        }

        // During CenterAvatarAssembly a bright vertical bar sweeps across 98% of the display width
        // as RevealProgress goes from 0 to 1.
        bool showEdge = !reducedMotion && State == TeldeTecProjectionState.CenterAvatarAssembly;
        _revealEdge.gameObject.SetActive(showEdge);
        if (showEdge)
        {
            float xOffset = Mathf.Lerp(-displayWidth * 0.49f, displayWidth * 0.49f, RevealProgress);
            _revealEdge.transform.SetPositionAndRotation(
                deviceCenter + tablet.right * xOffset,
                tablet.rotation);
            _revealEdge.transform.localScale = new Vector3(0.0012f * tabletScale, displayHeight * 0.9f, 1f);
            SetAlpha(_revealEdge, Mathf.Sin(RevealProgress * Mathf.PI) * 0.78f * brightness);
        }

        // The stage frame's forward is tablet.up, so the stage discs lie perpendicular to the
        // tablet's up, 0.071 scale units below the display centre; the diameter grows from 68% to
        // 100% of 0.146 × scale with ringReveal.
        Vector3 stageStart = deviceCenter - tablet.up * (0.071f * tabletScale);
        var stageRotation = Quaternion.LookRotation(tablet.up, -tablet.forward);
        float stageDiameter = 0.146f * tabletScale * (0.68f + 0.32f * ringReveal);
        for (int i = 0; i < _stageRings.Length; i++)
        {
            var ring = _stageRings[i];
            bool visible = _performance.Tier != HoloPerformanceTier.Minimal || i == 0;
            ring.gameObject.SetActive(visible);
            if (!visible) continue;
            // Stage rings alternate direction by index parity at 9, 14 and 19°/s and step slightly
            // up along tablet.up.
            float direction = i % 2 == 0 ? 1f : -1f;
            float rotationDegrees = reducedMotion ? 0f : elapsed * (9f + i * 5f) * direction;
            float radius = stageDiameter * (0.74f + i * 0.13f);
            ring.transform.SetPositionAndRotation(stageStart + tablet.up * (i * 0.0007f * tabletScale),
                stageRotation * Quaternion.AngleAxis(rotationDegrees, Vector3.forward));
            ring.transform.localScale = new Vector3(radius, radius, 1f);
            SetAlpha(ring, (stable ? 0.10f : 0.22f - i * 0.035f) * ringReveal * brightness);
        }
        // Arcs depend only on the effects budget and reduced motion, and fade with the controls
        // reveal rather than with the rings.
        bool showArcs = _performance.EffectsAllowed && !reducedMotion;
        for (int i = 0; i < _stageArcs.Length; i++)
        {
            var arc = _stageArcs[i];
            arc.gameObject.SetActive(showArcs);
            if (!showArcs) continue;
            float arcDegrees = elapsed * (22f + i * 9f) * (i == 0 ? 1f : -1f);
            arc.transform.SetPositionAndRotation(
                stageStart + tablet.up * (0.0022f + i * 0.0008f) * tabletScale,
                stageRotation * Quaternion.AngleAxis(arcDegrees, Vector3.forward));
            arc.transform.localScale = Vector3.one * stageDiameter * (0.82f + i * 0.17f);
            SetAlpha(arc, (stable ? 0.16f : 0.34f) * timeline.Controls * brightness);
        }
        // The scan grid grows vertically with CenterAvatarProgress, floored at 8% height, and its
        // alpha factor breathes between 0.38 and 0.58 unless motion is reduced.
        bool showScanGrid = _performance.Tier != HoloPerformanceTier.Minimal;
        _scanGrid.gameObject.SetActive(showScanGrid);
        if (showScanGrid)
        {
            float dotPulse = reducedMotion ? 0.55f : 0.48f + Mathf.Sin(elapsed * 3.2f) * 0.1f;
            _scanGrid.transform.SetPositionAndRotation(
                deviceCenter - tablet.forward * (0.0015f * tabletScale), tablet.rotation);
            _scanGrid.transform.localScale = new Vector3(
                0.145f * tabletScale,
                0.172f * tabletScale * Mathf.Max(0.08f, CenterAvatarProgress),
                1f);
            SetAlpha(_scanGrid, dotPulse * CenterAvatarProgress * brightness * 0.34f);
        }
        _centerHalo.transform.SetPositionAndRotation(
            stageStart + tablet.up * (0.0015f * tabletScale), stageRotation);
        // The ternary binds looser than +, so a detached selection uses a fixed 0.72, while
        // otherwise the halo grows from 0.52 to 0.72 of the stage diameter as CenterAvatarProgress
        // rises.
        _centerHalo.transform.localScale = Vector3.one * stageDiameter *
            (_selectedDetached ? 0.72f : 0.52f + CenterAvatarProgress * 0.20f);
        SetAlpha(_centerHalo, (_selectedDetached ? 0.42f : (stable ? 0.16f : 0.34f)) *
                              CenterAvatarProgress * brightness);
    }

    /// <summary>
    /// Points the cone's local Y along the emitter-to-target line and its local Z along the
    /// tablet's backward direction made perpendicular to the beam, then stretches Y to length ×
    /// reveal so the beam grows outward; reveal 0.5 gives half the length and a width factor of
    /// 0.18 + 0.82 × 0.5 = 0.59.
    /// </summary>
    private void PlaceProjectorCone(Renderer cone, Vector3 start, Vector3 target, Transform tablet,
        float tabletScale, float reveal, float alpha, float width)
    {
        var delta = target - start;
        float length = delta.magnitude;
        // A beam under 0.02 long, or almost no reveal, hides the cone instead of drawing a
        // degenerate one.
        if (!float.IsFinite(length) || length < 0.02f || reveal <= 0.01f)
        {
            cone.gameObject.SetActive(false);
            return;
        }
        cone.gameObject.SetActive(true);

        var forward = delta / length;
        var side = Vector3.ProjectOnPlane(-tablet.forward, forward).normalized;
        // When the beam runs along the tablet's forward axis that projection vanishes, so a
        // perpendicular built from the tablet's right is used instead.
        if (side.sqrMagnitude < 0.01f) side = Vector3.Cross(forward, tablet.right).normalized;
        cone.transform.SetPositionAndRotation(start, Quaternion.LookRotation(side, forward));
        float widthScale = 0.18f + 0.82f * Mathf.SmoothStep(0f, 1f, reveal);
        cone.transform.localScale = new Vector3(
            width * tabletScale * widthScale,
            length * reveal,
            width * tabletScale * widthScale);
        SetAlpha(cone, alpha * reveal);
    }

    /// <summary>
    /// Applies one fixed base alpha per element times the multiplier, for the tracking and collapse
    /// fades; the pulse and reveal edge are switched off instead of faded.
    /// </summary>
    private void SetAllAlpha(float multiplier)
    {
        if (_emitterGlow) SetAlpha(_emitterGlow, 0.16f * multiplier);
        if (_emitterCore) SetAlpha(_emitterCore, 0.48f * multiplier);
        if (_emitterLens) SetTint(_emitterLens, Color.Lerp(_accent, Color.white, 0.76f), 0.72f * multiplier);
        if (_ticks) SetAlpha(_ticks, 0.10f * multiplier);
        foreach (var ring in _rings) if (ring) SetAlpha(ring, 0.13f * multiplier);
        foreach (var ring in _stageRings) if (ring) SetAlpha(ring, 0.10f * multiplier);
        foreach (var arc in _stageArcs) if (arc) SetAlpha(arc, 0.12f * multiplier);
        if (_projectorCone) SetAlpha(_projectorCone, 0.018f * multiplier);
        if (_projectorPulse) _projectorPulse.gameObject.SetActive(false);
        if (_scanGrid) SetAlpha(_scanGrid, 0.10f * multiplier);
        if (_centerHalo) SetAlpha(_centerHalo, 0.14f * multiplier);
        if (_revealEdge) _revealEdge.gameObject.SetActive(false);
    }

    /// <summary>
    /// Builds once and does nothing while a root exists. Any exception logs a warning (first time
    /// only) and calls Dispose, leaving _root null so the next call tries the whole build again.
    /// </summary>
    private void EnsureBuilt()
    {
        if (_root != null || _disposing) return;
        try
        {
            // The first shader Unity finds in this order is used, with Standard as the last
            // resort.
            var shader = Shader.Find("Sprites/Default") ??
                         Shader.Find("Unlit/Transparent") ??
                         Shader.Find("Legacy Shaders/Particles/Alpha Blended") ??
                         Shader.Find("Standard");
            if (shader == null) throw new InvalidOperationException("No compatible hologram shader was available.");
            // Queue 3100 draws after Unity's default transparent queue of 3000.
            _material = new Material(shader) { name = "QuavaDor Shared Cinematic Projection", renderQueue = 3100 };
            var color = new Color(_accent.r, _accent.g, _accent.b, 0.25f);
            // Only properties the chosen shader has are set; culling is turned off where the
            // shader exposes _Cull.
            if (_material.HasProperty("_Color")) _material.SetColor("_Color", color);
            if (_material.HasProperty("_TintColor")) _material.SetColor("_TintColor", color);
            if (_material.HasProperty("_Cull")) _material.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);

            _root = new GameObject("[QuavaDor] Cinematic Projection");
            // Survives scene loads and starts inactive until Show.
            UnityEngine.Object.DontDestroyOnLoad(_root);
            _root.SetActive(false);

            // Each mesh is registered through Own before use, so Dispose can free it even if a
            // later step throws.
            var softDiscMesh = Own(CreateSoftDiscMesh(40));
            var discMesh = Own(CreateDiscMesh(32));
            var ringMesh = Own(CreateSegmentedRingMesh(36, 0.91f, 0.28f));
            var stageRingMesh = Own(CreateSegmentedRingMesh(64, 0.972f, 0.18f));
            var arcMesh = Own(CreateArcMesh(48, 0.91f, 0.62f));
            var ticksMesh = Own(CreateTickMesh(28));
            var scanGridMesh = Own(CreateScanGridMesh(13, 17));
            var projectorConeMesh = Own(CreateProjectorConeMesh(24));
            var quadMesh = Own(CreateQuadMesh());
            _emitterGlow = CreateRenderer("Soft Wrist Glow", softDiscMesh);
            _emitterCore = CreateRenderer("Emitter Core", discMesh);
            _emitterLens = CreateRenderer("Bright Hologram Lens", softDiscMesh);
            _projectorCone = CreateRenderer("Smooth Volumetric Projector Cone", projectorConeMesh);
            _projectorPulse = CreateRenderer("Projector Scan Pulse", softDiscMesh);
            _projectorPulse.gameObject.SetActive(false);
            for (int i = 0; i < _rings.Length; i++) _rings[i] = CreateRenderer("Energy Ring " + i, ringMesh);
            for (int i = 0; i < _stageRings.Length; i++) _stageRings[i] = CreateRenderer("Avatar Stage Ring " + i, stageRingMesh);
            for (int i = 0; i < _stageArcs.Length; i++) _stageArcs[i] = CreateRenderer("Rotating Stage Arc " + i, arcMesh);
            _ticks = CreateRenderer("Emitter Ticks", ticksMesh);
            _scanGrid = CreateRenderer("Avatar Assembly Scan Dots", scanGridMesh);
            _centerHalo = CreateRenderer("Selected Avatar Stage Halo", softDiscMesh);
            _revealEdge = CreateRenderer("Tablet Reveal Edge", quadMesh);
            _revealEdge.gameObject.SetActive(false);
        }
        catch (Exception e)
        {
            if (!_loggedFailure) { _loggedFailure = true; _log.Warning("Cinematic wrist projection disabled: " + e.Message); }
            Dispose();
        }
    }

    /// <summary>
    /// Registers a generated mesh for destruction in Dispose and returns it unchanged.
    /// </summary>
    private Mesh Own(Mesh mesh) { _ownedMeshes.Add(mesh); return mesh; }

    /// <summary>
    /// Children keep their local transforms (worldPositionStays is false), share the one material
    /// and the given mesh, and neither cast nor receive shadows. Throws when no root or material
    /// exists.
    /// </summary>
    private Renderer CreateRenderer(string name, Mesh mesh)
    {
        if (_root == null || _material == null) throw new InvalidOperationException("Projection pool is unavailable.");
        var go = new GameObject(name);
        go.transform.SetParent(_root.transform, false);
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        var renderer = go.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = _material;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        return renderer;
    }

    private void SetAlpha(Renderer? renderer, float alpha)
    {
        SetTint(renderer, _accent, alpha);
    }

    /// <summary>
    /// Alpha is clamped to 0..1 and written under _Color, _BaseColor and _TintColor, so whichever
    /// of those names the shader reads picks it up.
    /// </summary>
    private void SetTint(Renderer? renderer, Color tint, float alpha)
    {
        var color = new Color(tint.r, tint.g, tint.b, Mathf.Clamp01(alpha));
        _block.Clear();
        _block.SetColor("_Color", color);
        _block.SetColor("_BaseColor", color);
        _block.SetColor("_TintColor", color);
        renderer!.SetPropertyBlock(_block);
    }

    /// <summary>
    /// Non-finite vectors and near-zero ones (squared length at most 0.001, length about 0.032)
    /// give the fallback; all others are normalized.
    /// </summary>
    private static Vector3 SafeNormal(Vector3 value, Vector3 fallback) =>
        float.IsFinite(value.x) && float.IsFinite(value.y) && float.IsFinite(value.z) && value.sqrMagnitude > 0.001f ? value.normalized : fallback;
    private static float MaxAxis(Vector3 value) => Mathf.Max(Mathf.Abs(value.x), Mathf.Abs(value.y), Mathf.Abs(value.z));

    /// <summary>
    /// A fan of wedges around a centre vertex at unit radius; vertex alpha is 1 at the centre and 0
    /// on the rim, giving a radial fade with shaders that use vertex colour. The modulo closes the
    /// fan, so the last wedge reuses vertex 1.
    /// </summary>
    private static Mesh CreateSoftDiscMesh(int segments)
    {
        var vertices = new Vector3[segments + 1];
        var colors = new Color[segments + 1];
        var triangles = new int[segments * 3];
        vertices[0] = Vector3.zero;
        colors[0] = Color.white;
        for (int i = 0; i < segments; i++)
        {
            float angle = ((float)i / segments) * Mathf.PI * 2f;
            vertices[i + 1] = new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0f);
            colors[i + 1] = new Color(1f, 1f, 1f, 0f);
            triangles[i * 3] = 0;
            triangles[i * 3 + 1] = i + 1;
            triangles[i * 3 + 2] = ((i + 1) % segments) + 1;
        }
        var mesh = FinalizeMesh("QuavaDor Soft Glow", vertices, triangles);
        // Colours are assigned after FinalizeMesh, which keeps the vertex array as given, so the
        // counts still match.
        mesh.colors = colors;
        return mesh;
    }

    /// <summary>
    /// The same unit fan as the soft disc but without vertex colours, so it renders evenly.
    /// </summary>
    private static Mesh CreateDiscMesh(int segments)
    {
        var vertices = new Vector3[segments + 1];
        var triangles = new int[segments * 3];
        vertices[0] = Vector3.zero;
        for (int i = 0; i < segments; i++)
        {
            float angle = ((float)i / segments) * Mathf.PI * 2f;
            vertices[i + 1] = new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0f);
            triangles[i * 3] = 0;
            triangles[i * 3 + 1] = i + 1;
            triangles[i * 3 + 2] = ((i + 1) % segments) + 1;
        }
        return FinalizeMesh("QuavaDor Emitter Core", vertices, triangles);
    }

    /// <summary>
    /// Each segment gets its own quad between radius 1 and innerRatio, trimmed by gapRatio / 2 at
    /// both ends of its slot: with 36 segments and gap 0.28 each 10° slot holds a 7.2° dash.
    /// </summary>
    private static Mesh CreateSegmentedRingMesh(int segments, float innerRatio, float gapRatio)
    {
        var vertices = new Vector3[segments * 4];
        var triangles = new int[segments * 6];
        for (int i = 0; i < segments; i++)
        {
            float start = ((i + gapRatio * 0.5f) / segments) * Mathf.PI * 2f;
            float end = ((i + 1 - gapRatio * 0.5f) / segments) * Mathf.PI * 2f;
            var a0 = new Vector3(Mathf.Cos(start), Mathf.Sin(start));
            var a1 = new Vector3(Mathf.Cos(end), Mathf.Sin(end));
            int v = i * 4;
            vertices[v] = a0;
            vertices[v + 1] = a1;
            vertices[v + 2] = a1 * innerRatio;
            vertices[v + 3] = a0 * innerRatio;
            int t = i * 6;
            triangles[t] = v; triangles[t + 1] = v + 1; triangles[t + 2] = v + 2;
            triangles[t + 3] = v; triangles[t + 4] = v + 2; triangles[t + 5] = v + 3;
        }
        return FinalizeMesh("QuavaDor Thin Segmented Ring", vertices, triangles);
    }

    /// <summary>
    /// Tick i is a short radial bar; every fourth one is longer and wider (radius 0.9 to 1.08, half
    /// width 0.010), so 28 ticks give 7 major marks.
    /// </summary>
    private static Mesh CreateTickMesh(int ticks)
    {
        var vertices = new Vector3[ticks * 4];
        var triangles = new int[ticks * 6];
        for (int i = 0; i < ticks; i++)
        {
            float angle = ((float)i / ticks) * Mathf.PI * 2f;
            var radial = new Vector3(Mathf.Cos(angle), Mathf.Sin(angle));
            var tangent = new Vector3(-radial.y, radial.x);
            float outer = i % 4 == 0 ? 1.08f : 1.03f;
            float inner = i % 4 == 0 ? 0.9f : 0.95f;
            float half = i % 4 == 0 ? 0.010f : 0.006f;
            int v = i * 4;
            vertices[v] = radial * outer + tangent * half;
            vertices[v + 1] = radial * outer - tangent * half;
            vertices[v + 2] = radial * inner - tangent * half;
            vertices[v + 3] = radial * inner + tangent * half;
            int t = i * 6;
            triangles[t] = v; triangles[t + 1] = v + 1; triangles[t + 2] = v + 2;
            triangles[t + 3] = v; triangles[t + 4] = v + 2; triangles[t + 5] = v + 3;
        }
        return FinalizeMesh("QuavaDor Restrained Ticks", vertices, triangles);
    }

    /// <summary>
    /// The dashes cover only arcFraction of the circle, 0.62 giving 223.2°, and each segment fills
    /// 82% of its slot, leaving small gaps.
    /// </summary>
    private static Mesh CreateArcMesh(int segments, float innerRatio, float arcFraction)
    {
        var vertices = new Vector3[segments * 4];
        var triangles = new int[segments * 6];
        float maxAngle = Mathf.Clamp01(arcFraction) * Mathf.PI * 2f;
        for (int i = 0; i < segments; i++)
        {
            float start = ((float)i / segments) * maxAngle;
            float end = ((i + 0.82f) / segments) * maxAngle;
            var s0 = new Vector3(Mathf.Cos(start), Mathf.Sin(start));
            var s1 = new Vector3(Mathf.Cos(end), Mathf.Sin(end));
            int v = i * 4;
            vertices[v] = s0;
            vertices[v + 1] = s1;
            vertices[v + 2] = s1 * innerRatio;
            vertices[v + 3] = s0 * innerRatio;
            int t = i * 6;
            triangles[t] = v; triangles[t + 1] = v + 1; triangles[t + 2] = v + 2;
            triangles[t + 3] = v; triangles[t + 4] = v + 2; triangles[t + 5] = v + 3;
        }
        return FinalizeMesh("QuavaDor Rotating Energy Arc", vertices, triangles);
    }

    /// <summary>
    /// Places columns × rows small squares across the unit square from -0.5 to 0.5; with 13 columns
    /// the step is 1/12, and a single row or column sits at 0. The square half size cycles through
    /// 0.00576, 0.00688 and 0.008 by (x + y) mod 3.
    /// </summary>
    private static Mesh CreateScanGridMesh(int columns, int rows)
    {
        int cells = columns * rows;
        var vertices = new Vector3[cells * 4];
        var triangles = new int[cells * 6];
        int cell = 0;
        for (int y = 0; y < rows; y++)
        {
            for (int x = 0; x < columns; x++)
            {
                float cx = columns <= 1 ? 0f : (float)x / (columns - 1) - 0.5f;
                float cy = rows <= 1 ? 0f : (float)y / (rows - 1) - 0.5f;
                float half = 0.008f * (0.72f + ((x + y) % 3) * 0.14f);
                int v = cell * 4;
                vertices[v] = new Vector3(cx - half, cy - half);
                vertices[v + 1] = new Vector3(cx + half, cy - half);
                vertices[v + 2] = new Vector3(cx + half, cy + half);
                vertices[v + 3] = new Vector3(cx - half, cy + half);
                int t = cell * 6;
                triangles[t] = v; triangles[t + 1] = v + 1; triangles[t + 2] = v + 2;
                triangles[t + 3] = v; triangles[t + 4] = v + 2; triangles[t + 5] = v + 3;
                cell++;
            }
        }
        return FinalizeMesh("QuavaDor Avatar Scan Dot Grid", vertices, triangles);
    }

    /// <summary>
    /// Builds four stacked rings at heights 0, 1/3, 2/3 and 1, widening from radius 0.075 to 0.5
    /// along a SmoothStep, with vertex alpha falling from 0.82 to 0.035 toward the wide end.
    /// Segments is clamped to 12..32.
    /// </summary>
    private static Mesh CreateProjectorConeMesh(int segments)
    {
        segments = Mathf.Clamp(segments, 12, 32);
        float[] alphaProfile = { 0.82f, 0.46f, 0.20f, 0.035f };
        var vertices = new Vector3[segments * 4];
        var colors = new Color[vertices.Length];
        var triangles = new int[segments * 3 * 6];
        for (int ring = 0; ring < 4; ring++)
        {
            float t = ring / 3f;
            float radius = Mathf.Lerp(0.075f, 0.50f,
                Mathf.SmoothStep(0f, 1f, t));
            for (int i = 0; i < segments; i++)
            {
                float angle = ((float)i / segments) * Mathf.PI * 2f;
                int v = ring * segments + i;
                vertices[v] = new Vector3(Mathf.Cos(angle) * radius, t, Mathf.Sin(angle) * radius);
                colors[v] = new Color(1f, 1f, 1f, alphaProfile[ring]);
            }
        }
        // Each band between neighbouring rings gets two triangles per segment, 3 × segments × 2 in
        // all; next wraps the last column back to the first.
        int tri = 0;
        for (int band = 0; band < 3; band++)
        for (int i = 0; i < segments; i++)
        {
            int next = (i + 1) % segments;
            int a = band * segments + i, b = band * segments + next;
            int c = (band + 1) * segments + i, d = (band + 1) * segments + next;
            triangles[tri++] = a; triangles[tri++] = d; triangles[tri++] = b;
            triangles[tri++] = a; triangles[tri++] = c; triangles[tri++] = d;
        }
        // Unlike the other meshes this one does not pass through FinalizeMesh, so only one winding
        // is stored.
        var mesh = new Mesh
        {
            name = "QuavaDor Smooth Volumetric Projector Cone",
            vertices = vertices,
            colors = colors,
            triangles = triangles
        };
        mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>
    /// Unit quad centred on the origin, scaled by ApplyGeometry into the thin reveal bar.
    /// </summary>
    private static Mesh CreateQuadMesh()
        => FinalizeMesh("QuavaDor Reveal Edge",
            new[] {
                new Vector3(-0.5f, -0.5f), new Vector3(0.5f, -0.5f),
                new Vector3(0.5f, 0.5f), new Vector3(-0.5f, 0.5f)
            },
            new[] { 0, 1, 2, 0, 2, 3 });

    /// <summary>
    /// Appends a copy of every triangle with its second and third indices swapped, reversing the
    /// winding so each face is drawn from both sides whatever the shader's culling; (0,1,2) also
    /// yields (0,2,1).
    /// </summary>
    private static Mesh FinalizeMesh(string name, Vector3[] vertices, int[] triangles)
    {
        var doubled = new int[triangles.Length * 2];
        Array.Copy(triangles, doubled, triangles.Length);
        for (int i = 0; i < triangles.Length; i += 3)
        {
            int r = triangles.Length + i;
            doubled[r] = triangles[i]; doubled[r + 1] = triangles[i + 2]; doubled[r + 2] = triangles[i + 1];
        }
        var mesh = new Mesh { name = name, vertices = vertices, triangles = doubled };
        mesh.RecalculateBounds();
        return mesh;
    }
}
