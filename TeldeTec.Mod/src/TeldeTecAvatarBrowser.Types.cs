/*
 * Nested helper types for the avatar browser: enums that pick icon shapes, portal placement steps,
 * catalog and spawnable browse modes, and what the wrist keyboard is typing for. Three adapters
 * hand work back to the browser through delegates or its fields. The manager control runs stored
 * callbacks, the SDK host queues notifications and open requests on the owner for later handling,
 * and the wrist app forwards only Open.
 */
using System;
using System.Collections.Concurrent;
using System.Text.Json;
using TeldeTec.Avatars;
using TeldeTec.Downloads;
using TeldeTec.Interaction;
using TeldeTec.Models;
using TeldeTec.Persistence;
using MelonLoader;
using Il2CppSLZ.Marrow.Authentication;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.SceneStreaming;
using Il2CppSLZ.Marrow.Utilities;
using Il2CppSLZ.Marrow.Warehouse;
using Il2CppTMPro;
using BoneLib.Marrow;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using QuavaDor.SDK;

namespace TeldeTec.Mod;

internal sealed partial class TeldeTecAvatarBrowser : IDisposable
{
    private enum ButtonIconKind
    {
        None,
        Back,
        Forward,
        Close,
        Search,
        Settings,
        Download,
        Avatar,
        Apps,
        Map,
        Compass,
        Portal,
        Fusion,
        Players,
        Gamemode,
        QuickJoin,
        Home,
        Refresh,
        Equip,
        Delete,
        Join
    }

    private enum IconPrimitiveType
    {
        Line,
        Ring,
        Disc,
        Box
    }

    private enum PortalPlacementStage
    {
        None,
        LocalEntrance,
        LocalExit,
        WorldEntrance,
        FusionServerEntrance
    }

    private enum CodeModCatalogMode
    {
        All,
        Community,
        Managers,
        BoneMenu,
        Loaded
    }

    private enum SpawnableBrowseMode
    {
        All,
        Groups,
        Recent,
        Favorites
    }

    private enum WristKeyboardPurpose
    {
        Avatars,
        CodeMods,
        Spawnables,
        PortalLevels,
        FusionServerCode,
        CodeModString,
        SdkText
    }

    /// <summary>
    /// Wraps a menu entry whose text and behaviour come from callbacks supplied at construction, so
    /// one class serves every control.
    /// </summary>
    private sealed class ReflectedManagerControl
    {
        private readonly Func<string> _detail;
        private readonly Action _activate;
        private readonly Action<int>? _adjust;

        public ReflectedManagerControl(string label, Func<string> detail, Action activate,
            Action<int>? adjust = null)
        {
            Label = label;
            _detail = detail;
            _activate = activate;
            _adjust = adjust;
        }

        public string Label { get; }
        /// <summary>
        /// Calls the detail callback on every read, so the text follows current state rather than a
        /// value captured when the control was built.
        /// </summary>
        public string Detail => _detail();
        /// <summary>
        /// True only when an adjust callback was passed; controls built with the default null
        /// cannot be adjusted.
        /// </summary>
        public bool Adjustable => _adjust is not null;

        public void Activate() => _activate();

        public void Adjust(int direction)
        {
            // With no adjust callback this does nothing, so calling it on a non-adjustable control
            // is harmless.
            _adjust?.Invoke(direction);
        }
    }

    private sealed class RuntimeSdkHost : IQuavaDorHost
    {
        private readonly TeldeTecAvatarBrowser _owner;

        public RuntimeSdkHost(TeldeTecAvatarBrowser owner)
        {
            _owner = owner;
        }

        /// <summary>
        /// Builds a new info value on each read from the owner's current rendering mode, Fusion
        /// connection and theme; the first argument is always true.
        /// </summary>
        public QuavaDorRuntimeInfo Runtime => new(
            true, _owner._constrainedRendering, IsFusionConnected(),
            _owner._preferences.HologramTheme.ToString(), QuavaDorApi.ApiVersion);

        public void Notify(string appId, string message, QuavaDorNotificationKind kind)
        {
            // Enqueues rather than showing anything, so the notification only appears once the
            // owner reads the queue.
            _owner._sdkNotifications.Enqueue(new SdkNotification(appId, message, kind));
        }

        public void RequestOpen(string appId)
        {
            // Only records the app id; the open itself waits until the owner processes the request
            // queue.
            _owner._sdkOpenRequests.Enqueue(appId);
        }
    }

    private readonly record struct SdkNotification(
        string AppId, string Message, QuavaDorNotificationKind Kind);

    private sealed class RuntimeWristOsApp : TeldeTec.Interaction.IWristOsApp
    {
        private readonly Action _open;

        public RuntimeWristOsApp(TeldeTec.Interaction.WristOsAppId id, string name, Action open)
        {
            Id = id;
            DisplayName = name;
            _open = open;
        }

        public TeldeTec.Interaction.WristOsAppId Id { get; }

        public string DisplayName { get; }

        /// <summary>
        /// Always available and never shows a badge, because the app has no state of its own.
        /// </summary>
        public bool IsAvailable => true;

        public int NotificationCount => 0;

        public void Open()
        {
            _open();
        }

        /// <summary>
        /// Close and Tick are empty because all behaviour lives in the open delegate.
        /// </summary>
        public void Close()
        {
        }

        public void Tick(double nowSeconds)
        {
        }

        /// <summary>
        /// Reports the back press as not handled, so it is left to the caller.
        /// </summary>
        public bool HandleBack() => false;
    }
}
