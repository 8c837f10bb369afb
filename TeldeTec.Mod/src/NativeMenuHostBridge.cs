/*
 * Opens BONELAB's native popup menu straight to its preferences page from a chosen hand, places it
 * in front of the player's view, and keeps its cursor showing. TryOpenPreferences activates the
 * popup if needed, bypasses to preferences, then calls EnableNativeCursor and TryRecenterInFront.
 * RecenterInFrontRoutine repeats the recenter over later frames, and TickSelectorLine re-asserts
 * the controller menu flags and cursor parts on each call. The static fields are shared by all
 * calls: the last usable horizontal view direction carries over between recenters, and the cursor
 * request stays set until DisposeSelectorLine runs or a tick finds the popup closed.
 */
using System;
using System.Collections;
using TeldeTec.Interaction;
using BoneLib;
using Il2CppSLZ.Bonelab;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Utilities;
using UnityEngine;
using UnityTransform = UnityEngine.Transform;

namespace TeldeTec.Mod;

internal static class NativeMenuHostBridge
{
    /// <summary>
    /// Last horizontal view direction that was far enough from vertical to normalize, used while
    /// the player looks nearly straight up or down; it is read only after _hasStableForward is set.
    /// </summary>
    private static Vector3 _lastStableForward = Vector3.forward;
    private static bool _hasStableForward;
    /// <summary>
    /// Set by EnableNativeCursor; while it is set, TickSelectorLine keeps forcing the menu flags
    /// and cursor parts on.
    /// </summary>
    private static bool _nativeCursorRequested;

    public static bool TryOpenPreferences(bool useLeftController, out string error)
    {
        error = string.Empty;
        try
        {
            var uiRig = Player.UIRig;
            if (uiRig == null)
            {
                uiRig = UIRig.Instance;
            }

            var popup = uiRig?.popUpMenu;
            if (uiRig == null || popup == null)
            {
                error = "BONELAB's popup menu is not ready";
                return false;
            }

            var controller = useLeftController ? uiRig.leftUIController : uiRig.rightUIController;
            var hand = useLeftController ? Player.LeftController : Player.RightController;
            // If the requested side lacks its UI controller or its hand, both are swapped to the
            // other side together, so the pair always comes from one side; the swapped pair is
            // checked only when the popup still needs activating.
            if (controller == null || hand == null)
            {
                controller = useLeftController ? uiRig.rightUIController : uiRig.leftUIController;
                hand = useLeftController ? Player.RightController : Player.LeftController;
            }

            if (!popup.m_IsActivated)
            {
                if (Player.Head == null || Player.ControllerRig == null || controller == null || hand == null)
                {
                    error = "BONELAB's menu controller is not ready";
                    return false;
                }

                popup.Activate(Player.Head, Player.ControllerRig.transform, controller, hand);
            }

            popup.UpdateStartPosition();
            popup.BypassToPreferences();
            // Activation is checked again after the bypass, so a menu that failed to open is
            // reported instead of getting a cursor and a recenter.
            if (!popup.m_IsActivated)
            {
                error = "BONELAB did not activate its popup menu";
                return false;
            }

            EnableNativeCursor(uiRig, popup, useLeftController);
            // A failed recenter is ignored here, because the menu is already open.
            TryRecenterInFront(out _);
            return true;
        }
        catch (Exception exception)
        {
            error = exception.GetBaseException().Message;
            return false;
        }
    }

    public static bool TryRecenterInFront(out string error)
    {
        error = string.Empty;
        try
        {
            var uiRig = Player.UIRig;
            if (uiRig == null)
            {
                uiRig = UIRig.Instance;
            }

            var popup = uiRig?.popUpMenu;
            var viewTransform = ResolveViewTransform();
            var bodyTransform = Player.ControllerRig?.transform;
            if (popup == null || viewTransform == null || bodyTransform == null || !popup.m_IsActivated)
            {
                error = "BONELAB's native menu is not active";
                return false;
            }

            float avatarHeight;
            try
            {
                // A null anywhere in the chain, or an exception while reading it, falls back to
                // the reference height, so a missing avatar never blocks placement.
                avatarHeight = Player.RigManager?.avatar?.height ?? AvatarUiScaleMath.ReferencePlayerHeightMeters;
            }
            catch
            {
                avatarHeight = AvatarUiScaleMath.ReferencePlayerHeightMeters;
            }

            var playerForward = new System.Numerics.Vector3(
                viewTransform.forward.x,
                viewTransform.forward.y,
                viewTransform.forward.z);
            // Squared length of the view direction on the horizontal plane. With the 0.04
            // threshold, the horizontal part must be at least 0.2 long: a forward of (0, 0.99,
            // 0.14) gives about 0.0196, so the stored direction is kept rather than normalizing a
            // near-vertical vector.
            var projectedForward = viewTransform.forward.x * viewTransform.forward.x +
                                   viewTransform.forward.z * viewTransform.forward.z;
            if (projectedForward >= 0.04f)
            {
                _lastStableForward = Vector3.ProjectOnPlane(
                    viewTransform.forward,
                    Vector3.up).normalized;
                _hasStableForward = true;
            }
            var bodyForward = _hasStableForward ? _lastStableForward : Vector3.ProjectOnPlane(
                bodyTransform.forward,
                Vector3.up).normalized;
            var preferredForward = new System.Numerics.Vector3(
                bodyForward.x,
                bodyForward.y,
                bodyForward.z);
            var forward = NativeMenuPlacementMath.ResolveForward(playerForward, preferredForward);
            var placement = NativeMenuPlacementMath.Resolve(
                new System.Numerics.Vector3(
                    viewTransform.position.x,
                    viewTransform.position.y,
                    viewTransform.position.z),
                forward,
                avatarHeight);
            var position = new Vector3(placement.Position.X, placement.Position.Y, placement.Position.Z);
            var direction = new Vector3(placement.Forward.X, placement.Forward.Y, placement.Forward.Z);
            var rotation = Quaternion.LookRotation(direction, Vector3.up);
            var uiTransform = new SimpleTransform(position, rotation);

            // The placement is written into the popup's own fields: the body transform becomes the
            // root, the UI pose is converted into the body's local space, and the start plane
            // passes through the panel with its normal pointing back along -direction.
            popup.m_RootTransform = bodyTransform;
            popup.m_UITransform = SimpleTransform.InverseTransform(
                bodyTransform,
                uiTransform);
            popup.m_StartUIDirection = direction;
            popup.m_StartUIPlane = new Plane(-direction, position);
            popup.uiDistanceFromPlayer = placement.DistanceMeters;
            popup.transform.SetPositionAndRotation(position, rotation);
            return true;
        }
        catch (Exception exception)
        {
            error = exception.GetBaseException().Message;
            return false;
        }
    }

    /// <summary>
    /// Yields before each attempt, so the first recenter runs on the next frame. The count is
    /// clamped to 1–45: 30 gives 30 attempts, 0 gives 1 and 100 gives 45. The loop stops at the
    /// first failure, for example once the menu has closed.
    /// </summary>
    public static IEnumerator RecenterInFrontRoutine(int frameCount = 30)
    {
        frameCount = Math.Clamp(frameCount, 1, 45);
        for (var frame = 0; frame < frameCount; frame++)
        {
            yield return null;
            if (!TryRecenterInFront(out _))
            {
                yield break;
            }
        }
    }

    public static void TickSelectorLine()
    {
        if (!_nativeCursorRequested)
        {
            return;
        }

        // Exceptions are swallowed so this per-tick call never throws; the request stays set and
        // the next tick tries again.
        try
        {
            var uiRig = Player.UIRig;
            if (uiRig == null)
            {
                uiRig = UIRig.Instance;
            }

            var popup = uiRig?.popUpMenu;
            // Once the popup has closed, the menu flags are cleared on both controllers and the
            // request is dropped, so later ticks return at once.
            if (popup == null || !popup.m_IsActivated)
            {
                SetNativeInputsActive(uiRig, false);
                _nativeCursorRequested = false;
                return;
            }

            SetNativeInputsActive(uiRig, true);
            SetCursorPartActive(popup.cursorStart, true);
            SetCursorPartActive(popup.cursorMid, true);
            SetCursorPartActive(popup.cursorEnd, true);
        }
        catch
        {
        }
    }

    public static void DisposeSelectorLine()
    {
        // Only the request is cleared; the controller flags and cursor objects are left as they
        // are.
        _nativeCursorRequested = false;
    }

    private static void EnableNativeCursor(
        UIRig uiRig,
        PopUpMenuView popup,
        bool useLeftController)
    {
        _nativeCursorRequested = true;
        SetNativeInputsActive(uiRig, true);

        var controller = useLeftController ? uiRig.leftUIController : uiRig.rightUIController;
        // Unlike TryOpenPreferences, there is no switch to the other side here: if the requested
        // controller is missing, the popup keeps its previous cursor.
        if (controller != null)
        {
            popup._lastCursor = controller;
        }
        popup.ShowCursor();

        SetCursorPartActive(popup.cursorStart, true);
        SetCursorPartActive(popup.cursorMid, true);
        SetCursorPartActive(popup.cursorEnd, true);
    }

    private static void SetNativeInputsActive(UIRig uiRig, bool active)
    {
        if (uiRig?.leftUIController != null)
        {
            uiRig.leftUIController.m_IsMenuActive = active;
        }

        if (uiRig?.rightUIController != null)
        {
            uiRig.rightUIController.m_IsMenuActive = active;
        }
    }

    private static void SetCursorPartActive(Component part, bool active)
    {
        if (part != null && part.gameObject != null)
        {
            part.gameObject.SetActive(active);
        }
    }

    private static UnityTransform ResolveViewTransform()
    {
        try
        {
            // The active main camera is preferred as the view. If it is missing, disabled or
            // throws, the head transform is used, and that may also be null.
            var camera = Camera.main;
            if (camera != null && camera.isActiveAndEnabled)
            {
                return camera.transform;
            }
        }
        catch
        {
        }

        return Player.Head;
    }

}
