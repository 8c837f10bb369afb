/*
 * Computes a point on the outer surface of the player's forearm near the wrist, with a normal that
 * faces the head. TryGet reads forearm and hand bones from the rig's humanoid animator and uses
 * the controller hand transform when they are missing. It measures the surface radius once per
 * side by casting a ray inward against the rig's own colliders, caches it as a fraction of the
 * height ratio, and uses a height-based estimate until a hit is accepted. Bones and collider IDs
 * are re-resolved at most once per second while found, and all caches reset when the rig or either
 * controller hand changes.
 */
using System.Collections.Generic;
using System.Linq;
using BoneLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace TeldeTec.Mod;

/// <summary>
/// Result of TryGet, holding the bones used, the surface point, unit normal and arm direction, the
/// height ratio applied, and the source of the radius. TryGet returns Valid true; the default value
/// has Valid false.
/// </summary>
internal readonly record struct WatchSurfaceAnchor(
    Transform ForearmSource,
    Transform HandSource,
    Vector3 SurfacePosition,
    Vector3 OutwardNormal,
    Vector3 ForearmDirection,
    float AvatarHeightRatio,
    WatchClearanceSource ClearanceSource,
    bool Valid);

/// <summary>
/// Tells whether the radius came from a rig collider hit (now or cached) or from the height-based
/// estimate.
/// </summary>
internal enum WatchClearanceSource
{
    RigCollider = 0,
    EstimatedForearm = 1
}

internal sealed class WatchSurfaceAnchorProvider
{
    private const float SurfaceClearanceMeters = 0.0015f;
    /// <summary>
    /// Instance IDs of the rig's colliders, so that hits on anything else are skipped.
    /// </summary>
    private readonly HashSet<int> _localColliderIds = [];
    /// <summary>
    /// Reused hit buffer; hits beyond 16 on one ray are lost.
    /// </summary>
    private readonly Il2CppStructArray<RaycastHit> _hits = new Il2CppStructArray<RaycastHit>(16);
    private Animator? _animator;
    private Transform? _leftForearm;
    private Transform? _leftHand;
    private Transform? _rightForearm;
    private Transform? _rightHand;
    private int _rigId;
    private int _leftControllerHandId;
    private int _rightControllerHandId;
    private float _nextResolveAt;
    /// <summary>
    /// Measured radius divided by the height ratio, so the cached value scales with later height
    /// changes.
    /// </summary>
    private float _leftSurfaceRadiusRatio;
    private float _rightSurfaceRadiusRatio;
    private bool _leftSurfaceRadiusValid;
    private bool _rightSurfaceRadiusValid;

    public bool TryGet(bool left, float heightRatio, out WatchSurfaceAnchor anchor)
    {
        anchor = default;
        RefreshIdentity();

        // Resolves once the interval has passed, and on every call while the animator or this
        // side's forearm is missing.
        if (Time.unscaledTime >= _nextResolveAt ||
            _animator == null ||
            (left ? _leftForearm == null : _rightForearm == null))
        {
            ResolveRig();
        }

        var forearm = left ? _leftForearm : _rightForearm;
        var hand = left ? _leftHand : _rightHand;
        var controllerHand = left ? Player.LeftHand : Player.RightHand;
        var controllerHandTransform = controllerHand == null ? null : controllerHand.transform;
        // Missing bones are replaced by the controller hand transform. If it fills both ends, the
        // positions coincide and the direction falls back to forearm.forward.
        if (forearm == null)
        {
            forearm = controllerHandTransform;
        }
        if (hand == null)
        {
            hand = controllerHandTransform;
        }
        if (forearm == null || hand == null)
        {
            return false;
        }

        // A zero, negative or non-finite height ratio is treated as 1.
        var safeHeight = float.IsFinite(heightRatio) && heightRatio > 0f
            ? heightRatio
            : 1f;
        var rawDir = hand.position - forearm.position;
        // Points closer than 1 cm (squared 0.0001) use the forearm's forward axis; world forward
        // is the last resort.
        var dir = rawDir.sqrMagnitude > 0.0001f
            ? rawDir.normalized
            : forearm.forward;
        if (dir.sqrMagnitude < 0.01f)
        {
            dir = Vector3.forward;
        }

        // The root lies 90% of the way from the forearm bone to the hand.
        var root = Vector3.Lerp(forearm.position, hand.position, 0.9f);
        var head = Player.Head;
        var headDirection = head == null ? forearm.up : head.position - root;
        // Outward is the direction to the head with its along-arm part removed. When the head lies
        // near the arm's line, forearm up and then a cross with forearm right are tried, and the
        // result is flipped toward the head.
        var outward = Vector3.ProjectOnPlane(headDirection, dir).normalized;
        if (outward.sqrMagnitude < 0.01f)
        {
            outward = Vector3.ProjectOnPlane(forearm.up, dir).normalized;
        }
        if (outward.sqrMagnitude < 0.01f)
        {
            outward = Vector3.Cross(dir, forearm.right).normalized;
        }
        if (Vector3.Dot(outward, headDirection) < 0f)
        {
            outward = -outward;
        }

        var fallbackRadius = 0.026f * safeHeight;
        var measuredSurface = left ? _leftSurfaceRadiusValid : _rightSurfaceRadiusValid;
        var surfaceRadius = measuredSurface
            ? (left ? _leftSurfaceRadiusRatio : _rightSurfaceRadiusRatio) * safeHeight
            : fallbackRadius;

        // The ray starts outside the arm and points inward, so a rig hit marks the outer surface.
        // At ratio 1 it starts 0.0624 m out and runs 0.1092 m, ending 0.0468 m past the root.
        var rayOrigin = root + outward * (fallbackRadius * 2.4f);
        var rayLength = fallbackRadius * 4.2f;
        var source = measuredSurface
            ? WatchClearanceSource.RigCollider
            : WatchClearanceSource.EstimatedForearm;
        // A side is raycast only until it has a measurement; after that the cached ratio is used
        // until Invalidate. A physics exception keeps the estimate.
        if (!measuredSurface)
        {
            try
            {
                var count = Physics.RaycastNonAlloc(
                    rayOrigin,
                    -outward,
                    _hits,
                    rayLength,
                    ~0,
                    QueryTriggerInteraction.Ignore);
                var nearest = float.MaxValue;
                // The hits are not sorted, so the loop keeps the nearest acceptable one.
                for (var index = 0; index < count; index++)
                {
                    var hit = _hits[index];
                    var collider = hit.collider;
                    if (collider == null ||
                        !_localColliderIds.Contains(collider.GetInstanceID()) ||
                        !float.IsFinite(hit.distance) ||
                        hit.distance >= nearest)
                    {
                        continue;
                    }

                    // Distance of the hit from the root along outward, accepted from 0.010 to
                    // 0.075 m per unit of height ratio.
                    var radius = Vector3.Dot(hit.point - root, outward);
                    if (!float.IsFinite(radius) ||
                        radius < 0.010f * safeHeight ||
                        radius > 0.075f * safeHeight)
                    {
                        continue;
                    }

                    nearest = hit.distance;
                    surfaceRadius = radius;
                    if (left)
                    {
                        // A 0.03 m radius at ratio 1.2 stores 0.025, which later gives 0.025 m at
                        // ratio 1.
                        _leftSurfaceRadiusRatio = radius / safeHeight;
                        _leftSurfaceRadiusValid = true;
                    }
                    else
                    {
                        _rightSurfaceRadiusRatio = radius / safeHeight;
                        _rightSurfaceRadiusValid = true;
                    }
                    source = WatchClearanceSource.RigCollider;
                }
            }
            catch
            {
            }
        }

        // With ratio 1.2 and a 0.03 m radius, the point lies 0.03 + 0.0018 = 0.0318 m from the
        // root.
        var surfacePosition = root +
                              outward * surfaceRadius +
                              outward * (SurfaceClearanceMeters * safeHeight);
        // A NaN or infinity from degenerate poses rejects the anchor.
        if (!Finite(surfacePosition) || !Finite(outward) || !Finite(dir))
        {
            return false;
        }

        anchor = new WatchSurfaceAnchor(
            forearm,
            hand,
            surfacePosition,
            outward.normalized,
            dir.normalized,
            safeHeight,
            source,
            true);
        return true;
    }

    /// <summary>
    /// Also clears the measured radii, so the next TryGet resolves the bones and measures again.
    /// </summary>
    public void Invalidate()
    {
        _animator = null;
        _leftForearm = null;
        _leftHand = null;
        _rightForearm = null;
        _rightHand = null;
        _localColliderIds.Clear();
        _rigId = 0;
        _leftControllerHandId = 0;
        _rightControllerHandId = 0;
        _nextResolveAt = 0f;
        _leftSurfaceRadiusRatio = 0f;
        _rightSurfaceRadiusRatio = 0f;
        _leftSurfaceRadiusValid = false;
        _rightSurfaceRadiusValid = false;
    }

    private void RefreshIdentity()
    {
        // A change in the rig ID or either hand ID wipes all state, then the new IDs are stored.
        var rigId = SafeId(Player.RigManager);
        var leftHandId = SafeId(Player.LeftHand);
        var rightHandId = SafeId(Player.RightHand);
        if (rigId == _rigId &&
            leftHandId == _leftControllerHandId &&
            rightHandId == _rightControllerHandId)
        {
            return;
        }

        Invalidate();
        _rigId = rigId;
        _leftControllerHandId = leftHandId;
        _rightControllerHandId = rightHandId;
    }

    private void ResolveRig()
    {
        // The next resolve time is set before anything can throw, but it only throttles while
        // bones are found.
        _nextResolveAt = Time.unscaledTime + 1f;
        try
        {
            var rig = Player.RigManager;
            // Takes the first humanoid animator with a left lower arm bone, including inactive
            // ones; the other three bones come from that animator and may be null.
            _animator = rig == null
                ? null
                : rig
                    .GetComponentsInChildren<Animator>(true)
                    .FirstOrDefault(candidate =>
                        candidate != null &&
                        candidate.isHuman &&
                        candidate.GetBoneTransform(HumanBodyBones.LeftLowerArm) != null);
            if (_animator != null)
            {
                _leftForearm = _animator.GetBoneTransform(HumanBodyBones.LeftLowerArm);
                _leftHand = _animator.GetBoneTransform(HumanBodyBones.LeftHand);
                _rightForearm = _animator.GetBoneTransform(HumanBodyBones.RightLowerArm);
                _rightHand = _animator.GetBoneTransform(HumanBodyBones.RightHand);
            }

            _localColliderIds.Clear();
            var colliderRig = Player.RigManager;
            if (colliderRig == null)
            {
                return;
            }
            foreach (var collider in colliderRig.GetComponentsInChildren<Collider>(true))
            {
                if (collider != null)
                {
                    _localColliderIds.Add(collider.GetInstanceID());
                }
            }
        }
        catch
        {
            // Bones and collider IDs are cleared, but cached radii are kept.
            _animator = null;
            _leftForearm = null;
            _leftHand = null;
            _rightForearm = null;
            _rightHand = null;
            _localColliderIds.Clear();
        }
    }

    private static bool Finite(Vector3 value)
    {
        return float.IsFinite(value.x) && float.IsFinite(value.y) && float.IsFinite(value.z);
    }

    /// <summary>
    /// Null and failed lookups both give 0, the same value Invalidate stores.
    /// </summary>
    private static int SafeId(UnityEngine.Object? value)
    {
        try
        {
            return value == null ? 0 : value.GetInstanceID();
        }
        catch
        {
            return 0;
        }
    }
}
