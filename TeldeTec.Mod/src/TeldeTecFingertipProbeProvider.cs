/*
 * Builds and caches, once per rendered frame, up to two fingertip probes (one per player hand)
 * carrying index-tip, thumb, pinch, grip-anchor and aim-ray data. GetProbes first compares the rig
 * and hand instance ids with the stored ones and clears the cached finger bones when any differ.
 * It then re-resolves bones from a humanoid Animator under the rig at most once per unscaled
 * second, or at once when both index distal bones are null, before rebuilding the list. A hand
 * whose index distal bone is missing or inactive gets a controller-based fallback probe instead of
 * a bone-based one.
 */
using BoneLib;
using TeldeTec.Interaction;
using Il2CppSLZ.Marrow;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Vector3 = UnityEngine.Vector3;

namespace TeldeTec.Mod;

/// <summary>
/// One hand's sample for a single frame; positions and rotations are world-space values copied from
/// transforms when the probe was built.
/// </summary>
internal readonly record struct TeldeTecFingertipProbe(
    Hand Hand,
    Vector3 Position,
    Vector3 ThumbPosition,
    bool HasTrackedFingers,
    bool IsLeft,
    Vector3 GripAnchorPosition,
    Quaternion GripAnchorRotation,
    bool GripAnchorTracked,
    Vector3 PinchPosition,
    Quaternion PinchRotation,
    Vector3 PointingDirection,
    Vector3 AimOrigin,
    Vector3 AimDirection,
    bool AimTracked)
{
    /// <summary>
    /// On the controller fallback path Position and ThumbPosition are the same point, so this is 0
    /// there.
    /// </summary>
    public float PinchDistance => Vector3.Distance(Position, ThumbPosition);

    /// <summary>
    /// Picks the pinch pose or the grip pose; the out values are always assigned, even when the
    /// method returns false.
    /// </summary>
    public bool TryGetDragAnchor(bool pinch, out Vector3 position, out Quaternion rotation)
    {
        position = pinch ? PinchPosition : GripAnchorPosition;
        rotation = pinch ? PinchRotation : GripAnchorRotation;
        // The pinch pose needs HasTrackedFingers and the grip pose needs GripAnchorTracked, and
        // NaN or infinite components reject either one.
        return (pinch ? HasTrackedFingers : GripAnchorTracked) &&
               IsFinite(position) &&
               IsFinite(rotation);
    }

    private static bool IsFinite(Vector3 value) =>
        float.IsFinite(value.x) && float.IsFinite(value.y) && float.IsFinite(value.z);

    private static bool IsFinite(Quaternion value) =>
        float.IsFinite(value.x) && float.IsFinite(value.y) &&
        float.IsFinite(value.z) && float.IsFinite(value.w);
}

internal sealed class TeldeTecFingertipProbeProvider
{
    /// <summary>
    /// A single process-wide instance, so callers share one cache and one bone lookup.
    /// </summary>
    public static TeldeTecFingertipProbeProvider Shared { get; } = new();

    /// <summary>
    /// Capacity 2, one slot per hand; the same list object is returned to callers and refilled on
    /// later frames.
    /// </summary>
    private readonly List<TeldeTecFingertipProbe> _probes = new(2);
    /// <summary>
    /// -1 never equals Time.frameCount, so the first call always builds probes.
    /// </summary>
    private int _lastProbeFrame = -1;
    private Transform? _leftIntermediate;
    private Transform? _leftDistal;
    private Transform? _leftThumbIntermediate;
    private Transform? _leftThumbDistal;
    private Transform? _rightIntermediate;
    private Transform? _rightDistal;
    private Transform? _rightThumbIntermediate;
    private Transform? _rightThumbDistal;
    /// <summary>
    /// Unscaled time after which bones are looked up again; ClearBones sets it to 0 so the next
    /// GetProbes resolves straight away.
    /// </summary>
    private float _nextResolveTime;
    /// <summary>
    /// 0 stands for a null or unreadable object, as returned by SafeInstanceId.
    /// </summary>
    private int _rigInstanceId;
    private int _leftHandInstanceId;
    private int _rightHandInstanceId;

    public IReadOnlyList<TeldeTecFingertipProbe> GetProbes()
    {
        // Repeat calls within one frame get the list that was already built, with no transform
        // reads.
        if (_lastProbeFrame == Time.frameCount)
            return _probes;

        _lastProbeFrame = Time.frameCount;
        // Must run before the resolve check, because a changed rig clears the bones and that
        // forces ResolveBones below.
        RefreshRigIdentity();

        if (Time.unscaledTime >= _nextResolveTime ||
            (_leftDistal == null && _rightDistal == null))
            ResolveBones();

        _probes.Clear();
        AddProbe(Player.LeftHand, true, _leftIntermediate, _leftDistal, _leftThumbIntermediate, _leftThumbDistal, _probes);
        AddProbe(Player.RightHand, false, _rightIntermediate, _rightDistal, _rightThumbIntermediate, _rightThumbDistal, _probes);
        return _probes;
    }

    public void Invalidate()
    {
        ClearBones();
        _rigInstanceId = 0;
        _leftHandInstanceId = 0;
        _rightHandInstanceId = 0;
        // Resets the frame stamp so a call later in this same frame rebuilds rather than returning
        // stale probes.
        _lastProbeFrame = -1;
    }

    private void ClearBones()
    {
        _leftIntermediate = null;
        _leftDistal = null;
        _leftThumbIntermediate = null;
        _leftThumbDistal = null;
        _rightIntermediate = null;
        _rightDistal = null;
        _rightThumbIntermediate = null;
        _rightThumbDistal = null;
        _nextResolveTime = 0f;
    }

    private void RefreshRigIdentity()
    {
        var rigInstanceId = SafeInstanceId(Player.RigManager);
        var leftHandInstanceId = SafeInstanceId(Player.LeftHand);
        var rightHandInstanceId = SafeInstanceId(Player.RightHand);
        // Any one id differing, including one going to 0, drops every cached bone, because they
        // may belong to a destroyed or replaced rig.
        if (rigInstanceId == _rigInstanceId &&
            leftHandInstanceId == _leftHandInstanceId &&
            rightHandInstanceId == _rightHandInstanceId)
            return;

        ClearBones();
        _rigInstanceId = rigInstanceId;
        _leftHandInstanceId = leftHandInstanceId;
        _rightHandInstanceId = rightHandInstanceId;
    }

    /// <summary>
    /// Unity's overloaded == makes destroyed objects compare equal to null here; a throwing
    /// GetInstanceID is also mapped to 0.
    /// </summary>
    private static int SafeInstanceId(UnityEngine.Object? value)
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

    private void ResolveBones()
    {
        // Set before the try, so a lookup that finds no animator also waits one second before
        // retrying.
        _nextResolveTime = Time.unscaledTime + 1f;
        try
        {
            // Includes inactive children and takes the first humanoid Animator that has a left
            // index distal bone.
            var animator = Player.RigManager?
                .GetComponentsInChildren<Animator>(true)
                .FirstOrDefault(candidate =>
                    candidate != null &&
                    candidate.isHuman &&
                    candidate.GetBoneTransform(HumanBodyBones.LeftIndexDistal) != null);
            // Returning here keeps whatever bone fields were already set.
            if (animator == null)
                return;

            _leftIntermediate = animator.GetBoneTransform(HumanBodyBones.LeftIndexIntermediate);
            _leftDistal = animator.GetBoneTransform(HumanBodyBones.LeftIndexDistal);
            _leftThumbIntermediate = animator.GetBoneTransform(HumanBodyBones.LeftThumbIntermediate);
            _leftThumbDistal = animator.GetBoneTransform(HumanBodyBones.LeftThumbDistal);
            _rightIntermediate = animator.GetBoneTransform(HumanBodyBones.RightIndexIntermediate);
            _rightDistal = animator.GetBoneTransform(HumanBodyBones.RightIndexDistal);
            _rightThumbIntermediate = animator.GetBoneTransform(HumanBodyBones.RightThumbIntermediate);
            _rightThumbDistal = animator.GetBoneTransform(HumanBodyBones.RightThumbDistal);
        }
        catch
        {
            // Invalidate calls ClearBones, which zeroes _nextResolveTime, so the next line
            // restores the one-second delay.
            Invalidate();
            _nextResolveTime = Time.unscaledTime + 1f;
        }
    }

    private static void AddProbe(
        Hand? hand,
        bool isLeft,
        Transform? intermediate,
        Transform? distal,
        Transform? thumbIntermediate,
        Transform? thumbDistal,
        ICollection<TeldeTecFingertipProbe> probes)
    {
        // A null hand adds nothing, so the list can hold zero, one or two probes.
        if (hand == null)
            return;

        Transform visiblePositionTransform = hand.transform;
        var hasVisibleControllerTransform = false;
        try
        {
            // Failures reading the controller are ignored and the hand's own transform stays in
            // use.
            if (hand.Controller != null && hand.Controller.transform != null)
            {
                visiblePositionTransform = hand.Controller.transform;
                hasVisibleControllerTransform = true;
            }
        }
        catch
        {
        }

        // Grip anchor order of preference: palmPositionTransform, then the controller transform,
        // else the hand transform.
        Transform gripAnchorTransform = hand.transform;
        var hasGripAnchorTransform = gripAnchorTransform != null;
        try
        {
            if (hand.palmPositionTransform != null)
            {
                gripAnchorTransform = hand.palmPositionTransform;
                hasGripAnchorTransform = true;
            }
            else if (hasVisibleControllerTransform)
            {
                gripAnchorTransform = visiblePositionTransform;
                hasGripAnchorTransform = true;
            }
        }
        catch
        {
            // After an exception the anchor counts as tracked only if a controller transform was
            // found.
            gripAnchorTransform = visiblePositionTransform;
            hasGripAnchorTransform = hasVisibleControllerTransform;
        }

        // Without a usable index bone the probe is built from the controller transform alone.
        if (distal == null || !distal.gameObject.activeInHierarchy)
        {
            var controllerTransform = visiblePositionTransform;
            var position = FingertipProbeMath.ControllerTip(
                new System.Numerics.Vector3(
                    controllerTransform.position.x,
                    controllerTransform.position.y,
                    controllerTransform.position.z),
                new System.Numerics.Vector3(
                    controllerTransform.forward.x,
                    controllerTransform.forward.y,
                    controllerTransform.forward.z),
                0.075f);
            var fallbackPosition = new Vector3(position.X, position.Y, position.Z);
            // HasTrackedFingers is false here, so TryGetDragAnchor with pinch fails, and the pinch
            // pose is just a copy of the grip anchor. Aim origin sits 0.035 along forward:
            // controller at (0,1,0) facing (0,0,1) gives (0,1,0.035).
            probes.Add(new TeldeTecFingertipProbe(
                hand,
                fallbackPosition,
                fallbackPosition,
                false,
                isLeft,
                gripAnchorTransform.position,
                gripAnchorTransform.rotation,
                hasGripAnchorTransform,
                gripAnchorTransform.position,
                gripAnchorTransform.rotation,
                controllerTransform.forward.normalized,
                controllerTransform.position + controllerTransform.forward * 0.035f,
                controllerTransform.forward.normalized,
                hasVisibleControllerTransform));
            return;
        }

        var tipPosition = Extrapolate(
            intermediate,
            distal,
            hand.transform.forward);
        // An active thumb is extrapolated, an inactive one uses its raw position, and a missing
        // one is placed 0.05 along the hand's right from the tip.
        var thumbPosition = thumbDistal != null && thumbDistal.gameObject.activeInHierarchy
            ? Extrapolate(thumbIntermediate, thumbDistal, hand.transform.forward)
            : thumbDistal?.position ?? tipPosition + hand.transform.right * 0.05f;
        // Pinch point is the midpoint: tip (0,0,0) and thumb (0.04,0,0) give (0.02,0,0).
        var drag = Vector3.Lerp(tipPosition, thumbPosition, 0.5f);
        // HasTrackedFingers only checks that the thumb bone exists, so an inactive thumb still
        // counts.
        probes.Add(new TeldeTecFingertipProbe(
            hand,
            tipPosition,
            thumbPosition,
            thumbDistal != null,
            isLeft,
            gripAnchorTransform.position,
            gripAnchorTransform.rotation,
            hasGripAnchorTransform,
            drag,
            hand.transform.rotation,
            ResolveFingerDirection(intermediate, distal, hand.transform.forward),
            visiblePositionTransform.position + visiblePositionTransform.forward * 0.035f,
            visiblePositionTransform.forward.normalized,
            hasVisibleControllerTransform));
    }

    /// <summary>
    /// Squared length 0.000001 equals a length of 0.001; shorter bone spans are treated as
    /// degenerate and the hand's forward is used instead.
    /// </summary>
    private static Vector3 ResolveFingerDirection(Transform? intermediate, Transform distal, Vector3 fallback)
    {
        var direction = intermediate == null ? fallback : (distal.position - intermediate.position);
        return direction.sqrMagnitude > 0.000001f ? direction.normalized : fallback.normalized;
    }

    private static Vector3 Extrapolate(Transform? intermediate, Transform distal, Vector3 fallbackForward)
    {
        // Without an intermediate bone the tip is the distal position pushed 0.015 along the
        // fallback direction.
        if (intermediate == null)
            return distal.position + fallbackForward * 0.015f;
        // Both joint positions and a 0.65 factor go through the shared System.Numerics math, then
        // are converted back to a Unity vector.
        var extrapolated = FingertipProbeMath.Extrapolate(
            new System.Numerics.Vector3(intermediate.position.x, intermediate.position.y, intermediate.position.z),
            new System.Numerics.Vector3(distal.position.x, distal.position.y, distal.position.z),
            0.65f);
        return new Vector3(extrapolated.X, extrapolated.Y, extrapolated.Z);
    }
}
