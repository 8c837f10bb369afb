/*
 * Connects the mod to LabFusion and to the ModioModNetworker assembly, and draws peer markers on a
 * minimap. A Fusion module message handler passes each received message to
 * FusionPortalBridge.Receive. LobbyAvatarSharingBridge finds ModioModNetworker by assembly name
 * and reaches its static fields and methods only through reflection, so each query falls back to
 * false, zero or a logged warning when a member is missing or throws. Its TickPeerAvatarRecovery
 * is meant to be polled repeatedly: it watches the networker's download flags and, once a download
 * ends, re-marks ready remote avatar setters dirty for a 90-second window. MiniMapPeerOverlay owns
 * an RGBA texture shown through a RawImage; callers bind it to a parent, fill marker poses, then
 * call Render to rasterize and upload them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using MelonLoader;
using BoneLib.BoneMenu;
using TeldeTec.Interaction;
using LabFusion.Extensions;
using LabFusion.Network;
using LabFusion.SDK.Modules;
using LabFusion.Scene;
using LabFusion.Utilities;
using UnityEngine;

namespace TeldeTec.Mod
{
    /// <summary>
    /// Fusion module message type whose only job is to hand each received message to
    /// FusionPortalBridge.Receive.
    /// </summary>
    internal sealed class QuavaDorPortalMessage : ModuleMessageHandler
    {
        protected override void OnHandleMessage(ReceivedMessage message) =>
            FusionPortalBridge.Receive(message);
    }

    /// <summary>
    /// Declares the name, author, version 4.0.0 and console colour that this Fusion module reports.
    /// </summary>
    internal sealed class QuavaDorFusionModule : Module
    {
        public override string Name => "QuavaDor Shared Portals";
        public override string Author => "QuavaDor contributors";
        public override Version Version => new Version(4, 0, 0);
        public override ConsoleColor Color => ConsoleColor.Cyan;
    }

    /// <summary>
    /// Every lookup goes through ResolveAssembly, and members are found by name with public and
    /// non-public binding flags. Failures are swallowed, so callers get false, zero or a log line
    /// instead of an exception.
    /// </summary>
    internal sealed class LobbyAvatarSharingBridge
    {
        private readonly MelonLogger.Instance _log;

        /// <summary>
        /// Cached once found; while it is null the loaded assemblies are searched again on each
        /// call.
        /// </summary>
        private System.Reflection.Assembly _assembly;
        /// <summary>
        /// Keeps the missing-assembly warning to at most one log line per instance.
        /// </summary>
        private bool _reportedMissing;
        /// <summary>
        /// Throttle time for RequestRefresh, in seconds derived from Environment.TickCount64.
        /// </summary>
        private float _nextRefresh;

        /// <summary>
        /// Millisecond tick before which TickPeerAvatarRecovery returns at once, limiting
        /// download-state polls to one per 250 ms.
        /// </summary>
        private long _nextDownloadStateCheckAt;
        private long _nextPeerRecoveryAt;
        /// <summary>
        /// End of the recovery window in milliseconds; zero or a past value means no recovery is
        /// active.
        /// </summary>
        private long _peerRecoveryDeadline;
        /// <summary>
        /// Remembers that a download was seen busy, so the busy-to-idle edge can open a new
        /// recovery window.
        /// </summary>
        private bool _networkerDownloadWasBusy;
        private bool _peerRecoveryLogged;
        /// <summary>
        /// Player|barcode keys already made dirty in the current window; emptied whenever a
        /// download is busy again, so re-downloaded avatars can be recovered.
        /// </summary>
        private readonly HashSet<string> _recoveredAvatarTargets = new(StringComparer.OrdinalIgnoreCase);

        public LobbyAvatarSharingBridge(MelonLogger.Instance log) => _log = log;

        public bool Available => ResolveAssembly() != null;

        /// <summary>
        /// True only when the networker's static confirmedHostHasIt reads as boolean true; any
        /// reflection failure yields false.
        /// </summary>
        public bool LobbyReadyToAnnounce
        {
            get
            {
                try
                {
                    var main = ResolveAssembly()?.GetType("ModioModNetworker.MainClass");
                    return ReadStaticBoolean(main, "confirmedHostHasIt");
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// True while either handlingInstalled or refreshInstalledModsRequested reads as true on
        /// the networker's main class.
        /// </summary>
        public bool RegistrationRefreshBusy
        {
            get
            {
                try
                {
                    var main = ResolveAssembly()?.GetType("ModioModNetworker.MainClass");
                    return ReadStaticBoolean(main, "handlingInstalled")
                           || ReadStaticBoolean(main, "refreshInstalledModsRequested");
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Calls the networker's static RequestInstallCheck(float), throttled to once per second
        /// unless immediate is set.
        /// </summary>
        public void RequestRefresh(bool immediate = false)
        {
            // TickCount64 counts milliseconds, so dividing by 1000 gives seconds; e.g. 12345 ms
            // gives 12.345 s, and the next allowed call is at 13.345 s.
            float now = Environment.TickCount64 / 1000f;
            if (!immediate && now < _nextRefresh)
                return;
            // The throttle time moves forward even for immediate calls, so an immediate call also
            // blocks non-immediate ones for the next second.
            _nextRefresh = now + 1f;

            try
            {
                var main = ResolveAssembly()?.GetType("ModioModNetworker.MainClass");
                var method = main?.GetMethod("RequestInstallCheck",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static,
                    binder: null,
                    [typeof(float)],
                    modifiers: null);
                // Immediate requests pass 0 as the argument and others 0.25; if the method is not
                // found, the null-conditional makes this a no-op.
                method?.Invoke(null, new object[] { immediate ? 0f : 0.25f });
            }
            catch (Exception ex)
            {
                _log.Msg($"Warning: Fusion mod registration refresh failed: {ex.Message}");
            }
        }

        /// <summary>
        /// It polls at most every 250 ms, and after the networker's download work goes from busy to
        /// idle it retries handing ready remote avatars back every 750 ms for 90 seconds.
        /// isAvatarAssetReady decides, per avatar barcode, whether the asset can be used.
        /// </summary>
        public void TickPeerAvatarRecovery(Func<string, bool> isAvatarAssetReady)
        {
            long now = Environment.TickCount64;
            if (now < _nextDownloadStateCheckAt)
                return;
            _nextDownloadStateCheckAt = now + 250;

            try
            {
                var networkerAssembly = ResolveAssembly();
                var main = networkerAssembly?.GetType("ModioModNetworker.MainClass");
                var fileManager = networkerAssembly?.GetType("ModioModNetworker.ModFileManager");
                if (networkerAssembly == null
                    || main == null
                    || fileManager == null)
                {
                    return;
                }

                // Any of three signals counts as busy: a requested warehouse reload, the
                // isDownloading flag, or a non-null active queue element.
                bool downloadBusy = ReadStaticBoolean(main, "warehouseReloadRequested")
                                    || ReadStaticBoolean(fileManager, "isDownloading")
                                    || ReadStaticMember(fileManager, "activeDownloadQueueElement") != null;
                // While busy, any open window is cancelled and the recovered set emptied, so
                // targets handled earlier can be re-armed after this download.
                if (downloadBusy)
                {
                    _networkerDownloadWasBusy = true;
                    _peerRecoveryDeadline = 0;
                    _recoveredAvatarTargets.Clear();
                    return;
                }

                if (_networkerDownloadWasBusy)
                {
                    // The download finished; keep retrying the handover for a fixed window.
                    _networkerDownloadWasBusy = false;
                    // Example: idle seen at t = 10000 ms opens a window until 100000 ms, with the
                    // first attempt allowed at 10250 ms.
                    _peerRecoveryDeadline = now + 90_000L;
                    _nextPeerRecoveryAt = now + 250;
                    _peerRecoveryLogged = false;
                }

                // Outside a window (deadline zero or passed) or before the next attempt time,
                // nothing is done.
                if (_peerRecoveryDeadline <= now || now < _nextPeerRecoveryAt)
                    return;
                _nextPeerRecoveryAt = now + 750;

                int refreshed = RefreshReadyRemoteAvatarSetters(
                    networkerAssembly,
                    isAvatarAssetReady,
                    _recoveredAvatarTargets);
                // Only the first successful batch in a window is logged; the suffix reads "rig"
                // for 1 and "rigs" otherwise.
                if (refreshed > 0 && !_peerRecoveryLogged)
                {
                    _peerRecoveryLogged = true;
                    _log.Msg($"QuavaDor handed {refreshed} downloaded avatar rig{(refreshed == 1 ? string.Empty : "s")} back to Fusion after the native avatar asset became ready.");
                }
            }
            catch
            {
                // Native internals differ between Fusion/ModioModNetworker revisions. A failed
                // recovery must never surface as a portal lifecycle fault.
            }
        }

        /// <summary>
        /// True when any installed entry's palletBarcode (or PalletBarcode) matches one of the
        /// given barcodes, compared case-insensitively. Blank barcodes are ignored, an empty set
        /// gives false, and reflection errors also give false.
        /// </summary>
        public bool IsRegistered(IEnumerable<string> palletBarcodes)
        {
            var expected = palletBarcodes.Where(value => !string.IsNullOrWhiteSpace(value))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            if (expected.Count == 0)
                return false;
            try
            {
                var main = ResolveAssembly()?.GetType("ModioModNetworker.MainClass");
                object installed = main?.GetField("InstalledModInfos",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)?.GetValue(null);
                // Iterates a snapshot so that changes the networker makes to the collection during
                // the loop do not break enumeration.
                foreach (var item in SnapshotItems(installed))
                {
                    if (item != null)
                    {
                        string barcode = ReadString(item, "palletBarcode") ?? ReadString(item, "PalletBarcode");
                        if (barcode != null && expected.Contains(barcode))
                            return true;
                    }
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Stricter overload: the matching entry's ModInfo.numericalId must also equal modId as
        /// text, e.g. modId 1234 matches "1234". Non-positive ids give false.
        /// </summary>
        public bool IsRegistered(IEnumerable<string> palletBarcodes, long modId)
        {
            var expected = palletBarcodes.Where(value => !string.IsNullOrWhiteSpace(value))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            if (expected.Count == 0 || modId <= 0)
                return false;
            try
            {
                var main = ResolveAssembly()?.GetType("ModioModNetworker.MainClass");
                object installed = main?.GetField("InstalledModInfos",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)?.GetValue(null);
                foreach (var item in SnapshotItems(installed))
                {
                    if (item == null)
                        continue;
                    string barcode = ReadString(item, "palletBarcode") ?? ReadString(item, "PalletBarcode");
                    if (barcode == null || !expected.Contains(barcode))
                        continue;

                    object modInfo = ReadMember(item, "ModInfo");
                    // A missing ModInfo compares null with the id string and so fails; the loop
                    // then tries the next entry with a matching barcode.
                    if (string.Equals(modInfo == null ? null : ReadString(modInfo, "numericalId"), modId.ToString(), StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Compares each element of subscribedModIoNumericalIds with modId by string form, so
        /// numeric and string element types both match; a non-enumerable or missing field gives
        /// false.
        /// </summary>
        public bool IsSubscribed(long modId)
        {
            try
            {
                var main = ResolveAssembly()?.GetType("ModioModNetworker.MainClass");
                object subscriptions = main?.GetField("subscribedModIoNumericalIds",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)?.GetValue(null);
                if (subscriptions is not System.Collections.IEnumerable enumerable)
                    return false;
                foreach (object value in enumerable)
                {
                    if (string.Equals(value?.ToString(), modId.ToString(), StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// True when the networker's avatarMods dictionary has an entry for Fusion's local player
        /// id whose numericalId equals modId.
        /// </summary>
        public bool IsLocalAvatarAnnounced(long modId)
        {
            try
            {
                var protocol = ResolveAssembly()?.GetType("ModioModNetworker.ModlistMessage");
                if (protocol?.GetField("avatarMods",
                        System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)?.GetValue(null)
                    is not System.Collections.IDictionary avatars)
                    return false;

                // Fusion is also reached by reflection here; LocalID is read as a static property
                // first, and as a static field if that yields null.
                var fusionAssembly = AppDomain.CurrentDomain.GetAssemblies()
                    .FirstOrDefault(candidate => candidate.GetName().Name?.Equals("LabFusion", StringComparison.OrdinalIgnoreCase) == true);
                var localIdentityType = fusionAssembly?.GetType("LabFusion.Player.PlayerIDManager");
                object localId = localIdentityType?.GetProperty("LocalID",
                        System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)?.GetValue(null)
                    ?? localIdentityType?.GetField("LocalID",
                        System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)?.GetValue(null);
                // IDictionary.Contains uses key equality, so localId must be of the same type as
                // the dictionary's keys to be found.
                if (localId == null || !avatars.Contains(localId))
                    return false;
                object announced = avatars[localId];
                return string.Equals(announced == null ? null : ReadString(announced, "numericalId"), modId.ToString(), StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        public bool Unsubscribe(long modId) => InvokeManager("UnSubscribe", modId.ToString());

        public bool Subscribe(long modId) => InvokeManager("Subscribe", modId.ToString());

        /// <summary>
        /// Uses the first ModFileManager method with this name (case-insensitive) and one
        /// parameter, static or instance. True means the call returned without throwing, not that
        /// the subscription took effect.
        /// </summary>
        private bool InvokeManager(string name, string modId)
        {
            try
            {
                var manager = ResolveAssembly()?.GetType("ModioModNetworker.ModFileManager");
                var method = manager?.GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Instance)
                    .FirstOrDefault(candidate => candidate.Name.Equals(name, StringComparison.OrdinalIgnoreCase)
                        && candidate.GetParameters().Length == 1);
                if (method == null)
                    return false;
                // Instance methods run on a new ModFileManager built with its parameterless
                // constructor.
                object instance = method.IsStatic ? null : Activator.CreateInstance(manager);
                // The id arrives as a string so it fits either a long or a string parameter; it is
                // parsed back only when the parameter is long.
                object argument = method.GetParameters()[0].ParameterType == typeof(long)
                    ? (object)long.Parse(modId)
                    : modId;
                method.Invoke(instance, new[] { argument });
                return true;
            }
            catch (Exception ex)
            {
                _log.Msg($"Warning: Fusion subscription {name} failed: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Looks the assembly up by simple name among loaded assemblies. A hit is cached but a miss
        /// is not, so a later load is picked up; the warning is logged at most once.
        /// </summary>
        private System.Reflection.Assembly ResolveAssembly()
        {
            if (_assembly != null)
                return _assembly;
            _assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(assembly =>
                assembly.GetName().Name?.Equals("ModioModNetworker", StringComparison.OrdinalIgnoreCase) == true);
            if (_assembly == null && !_reportedMissing)
            {
                _reportedMissing = true;
                _log.Msg("Warning: ModioModNetworker is not loaded. Local installs work, but Fusion auto-download sharing is unavailable.");
            }
            return _assembly;
        }

        /// <summary>
        /// Instance field first, then a property of the same name; a field holding null also falls
        /// through to the property. Returns the value's ToString, or null.
        /// </summary>
        private static string ReadString(object value, string name)
        {
            var type = value.GetType();
            object result = type.GetField(name,
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)?.GetValue(value)
                ?? type.GetProperty(name,
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)?.GetValue(value);
            return result?.ToString();
        }

        /// <summary>
        /// Same field-then-property lookup as ReadString, returning the raw value.
        /// </summary>
        private static object ReadMember(object value, string name)
        {
            var type = value.GetType();
            return type.GetField(name,
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)?.GetValue(value)
                ?? type.GetProperty(name,
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)?.GetValue(value);
        }

        /// <summary>
        /// Static counterpart of ReadMember; a null type gives null.
        /// </summary>
        private static object ReadStaticMember(Type type, string name)
        {
            if (type == null)
                return null;
            return type.GetField(name,
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)?.GetValue(null)
                ?? type.GetProperty(name,
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)?.GetValue(null);
        }

        /// <summary>
        /// For each network player present in avatarMods, marks its avatar setter dirty once per
        /// player and barcode when that barcode's asset is ready, trying SetAvatarDirty and then
        /// SetDirty. Returns how many setters were marked; an error for one player is skipped so
        /// the rest are still tried.
        /// </summary>
        private static int RefreshReadyRemoteAvatarSetters(
            System.Reflection.Assembly assembly,
            Func<string, bool> isAvatarAssetReady,
            ISet<string> recoveredTargets)
        {
            var playerUtilities = assembly.GetType("ModioModNetworker.Utilities.NetworkPlayerUtilities");
            var getPlayers = playerUtilities?.GetMethod("GetAllNetworkPlayers",
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static,
                binder: null,
                Type.EmptyTypes,
                modifiers: null);
            var protocol = assembly.GetType("ModioModNetworker.ModlistMessage");
            if (protocol?.GetField("avatarMods",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)?.GetValue(null)
                is not System.Collections.IDictionary avatars)
                return 0;

            // If GetAllNetworkPlayers is missing, the invoke is skipped, the snapshot is empty and
            // the result is 0.
            var players = SnapshotItems(getPlayers?.Invoke(null, null));

            int refreshed = 0;
            foreach (object player in players)
            {
                if (player == null)
                    continue;
                try
                {
                    object playerId = ReadMember(player, "PlayerID");
                    if (playerId == null || !avatars.Contains(playerId))
                        continue;

                    object setter = ReadMember(player, "AvatarSetter");
                    if (setter == null)
                        continue;
                    string barcode = ReadString(setter, "AvatarBarcode");
                    if (string.IsNullOrWhiteSpace(barcode) || !isAvatarAssetReady(barcode))
                        continue;

                    // A stable player+barcode key prevents endless re-arming of a finished peer.
                    string target = $"{playerId}|{barcode}";
                    if (recoveredTargets.Contains(target))
                        continue;

                    var setAvatarDirty = setter.GetType().GetMethod("SetAvatarDirty",
                            System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance,
                            binder: null,
                            Type.EmptyTypes,
                            modifiers: null)
                        ?? setter.GetType().GetMethod("SetDirty",
                            System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance,
                            binder: null,
                            Type.EmptyTypes,
                            modifiers: null);
                    if (setAvatarDirty == null)
                        continue;
                    setAvatarDirty.Invoke(setter, null);
                    // The key is recorded only after the invoke returns, so a throwing call is
                    // tried again on the next attempt.
                    recoveredTargets.Add(target);
                    refreshed++;
                }
                catch
                {
                }
            }

            return refreshed;
        }

        /// <summary>
        /// Copies a collection into an array so callers can iterate while the source changes. Lists
        /// are copied by index, with up to two attempts; other enumerables are copied once and give
        /// empty if enumeration reports the collection changed. Null or non-enumerable values give
        /// an empty array.
        /// </summary>
        private static IReadOnlyList<object> SnapshotItems(object value)
        {
            if (value == null)
                return Array.Empty<object>();
            if (value is System.Collections.IList list)
            {
                for (int attempt = 0; attempt < 2; attempt++)
                {
                    try
                    {
                        // The count is read once per attempt; if the list shrinks meanwhile, an
                        // index past the end throws and the next attempt starts over.
                        int count = list.Count;
                        var snapshot = new object[count];
                        for (int index = 0; index < count; index++)
                            snapshot[index] = list[index];
                        return snapshot;
                    }
                    catch (ArgumentOutOfRangeException)
                    {
                        // The list may shrink while it is being copied. Retry once from the
                        // current count rather than faulting.
                    }
                }
                // When both attempts fail, the result is empty rather than a partial copy.
                return Array.Empty<object>();
            }
            if (value is not System.Collections.IEnumerable enumerable)
                return Array.Empty<object>();
            try { return enumerable.Cast<object>().ToArray(); }
            catch (InvalidOperationException) { return Array.Empty<object>(); }
        }

        /// <summary>
        /// True only when a static field or property of this name holds boolean true; a missing
        /// member, null type or non-bool value gives false.
        /// </summary>
        private static bool ReadStaticBoolean(Type type, string name) =>
            (type?.GetField(name, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)?.GetValue(null)
             ?? type?.GetProperty(name, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)?.GetValue(null)) is bool value
            && value;
    }

    /// <summary>
    /// Draws markers into a CPU-side RGBA byte buffer and uploads it to a texture shown by a
    /// RawImage on top of its parent. Bind creates the Unity objects, UpdatePose stores poses,
    /// Render rasterizes and uploads, Clear blanks everything and Dispose destroys the objects.
    /// </summary>
    internal sealed class MiniMapPeerOverlay : IDisposable
    {
        public const int MaximumMarkers = 17; // Local marker plus Fusion's sixteen simultaneous players.

        /// <summary>
        /// Four bytes per pixel for RGBA32, sized to match the texture so LoadRawTextureData
        /// receives exactly the expected byte count.
        /// </summary>
        private readonly byte[] _pixels = new byte[MiniMapPeerOverlayRaster.DefaultTextureSize * MiniMapPeerOverlayRaster.DefaultTextureSize * 4];
        /// <summary>
        /// Render draws only the first markerCount entries, so callers fill indices from 0 upward.
        /// </summary>
        private readonly MiniMapOverlayMarker[] _markers = new MiniMapOverlayMarker[MaximumMarkers];
        private GameObject _root;
        private UnityEngine.Texture2D _texture;
        private UnityEngine.UI.RawImage _image;

        public bool IsReady => _root != null && _texture != null && _image != null;

        public int LastOpaquePixels { get; private set; }
        public int LastMarkerCount { get; private set; }

        /// <summary>
        /// Creates the overlay once under parent; later calls only move it to the end of the
        /// sibling list. A partly built overlay is disposed and rebuilt.
        /// </summary>
        public void Bind(Transform parent)
        {
            if (IsReady)
            {
                // Keep the overlay last without allocating a replacement texture or component.
                _root.transform.SetAsLastSibling();
                return;
            }

            // Discards any partial state, where one of the three objects is null, before
            // allocating new ones.
            Dispose();
            _texture = new UnityEngine.Texture2D(MiniMapPeerOverlayRaster.DefaultTextureSize, MiniMapPeerOverlayRaster.DefaultTextureSize, UnityEngine.TextureFormat.RGBA32, false)
            {
                name = "QuavaDor Guaranteed Fusion Player Overlay",
                filterMode = UnityEngine.FilterMode.Bilinear,
                wrapMode = UnityEngine.TextureWrapMode.Clamp,
                hideFlags = UnityEngine.HideFlags.DontUnloadUnusedAsset,
            };
            _root = new GameObject("Guaranteed Fusion Player Overlay");
            _root.transform.SetParent(parent, false);
            _image = _root.AddComponent<UnityEngine.UI.RawImage>();
            _image.texture = _texture;
            _image.color = UnityEngine.Color.white;
            // Not a raycast target, so the overlay does not take UI pointer hits from what lies
            // beneath it.
            _image.raycastTarget = false;
            var rect = _image.rectTransform;
            // Centred in the parent at a fixed 158 by 158 size, independent of texture resolution;
            // bilinear filtering scales the texture to fit.
            rect.pivot = rect.anchorMin = rect.anchorMax = new UnityEngine.Vector2(.5f, .5f);
            rect.anchoredPosition = UnityEngine.Vector2.zero;
            rect.sizeDelta = new UnityEngine.Vector2(158, 158);
            rect.localScale = UnityEngine.Vector3.one;
            rect.localRotation = UnityEngine.Quaternion.identity;
            // Uploads the zeroed buffer so the new texture starts fully transparent, with every
            // alpha at 0.
            Clear();
            _root.transform.SetAsLastSibling();
        }

        /// <summary>
        /// Stores a marker at index. Out-of-range indices and non-finite position or rotation
        /// return false and leave the old marker in place; scale is not checked.
        /// </summary>
        public bool UpdatePose(
            int index,
            System.Numerics.Vector2 normalizedPosition,
            float rotationDegrees,
            MiniMapOverlayColor color,
            float scale = 1f)
        {
            if (index < 0 || index >= _markers.Length
                || !float.IsFinite(normalizedPosition.X)
                || !float.IsFinite(normalizedPosition.Y)
                || !float.IsFinite(rotationDegrees))
            {
                return false;
            }

            _markers[index] = new MiniMapOverlayMarker(normalizedPosition, rotationDegrees, color, scale);
            return true;
        }

        /// <summary>
        /// Rasterizes the first markerCount markers, clamped to 0..17 (e.g. 20 becomes 17, -1
        /// becomes 0), and returns the raster's opaque pixel count. Returns 0 without drawing until
        /// Bind has created the texture and image.
        /// </summary>
        public int Render(int markerCount)
        {
            if (_texture == null || _image == null)
                return 0;

            markerCount = Math.Clamp(markerCount, 0, _markers.Length);
            LastOpaquePixels = MiniMapPeerOverlayRaster.Render(_pixels, MiniMapPeerOverlayRaster.DefaultTextureSize, MiniMapPeerOverlayRaster.DefaultTextureSize, _markers.AsSpan(0, markerCount));
            LastMarkerCount = markerCount;
            // makeNoLongerReadable false keeps the texture's CPU-side copy, so later
            // LoadRawTextureData calls can replace it.
            _texture.LoadRawTextureData(_pixels);
            _texture.Apply(updateMipmaps: false, makeNoLongerReadable: false);
            _image.enabled = true;
            // Moving to last sibling again keeps the overlay above siblings added since Bind.
            _image.transform.SetAsLastSibling();
            return LastOpaquePixels;
        }

        /// <summary>
        /// Zeroes pixels and markers and uploads the blank buffer when a texture exists; before
        /// Bind only the buffers are cleared.
        /// </summary>
        public void Clear()
        {
            Array.Clear(_pixels, 0, _pixels.Length);
            Array.Clear(_markers, 0, _markers.Length);
            LastOpaquePixels = 0;
            LastMarkerCount = 0;
            if (_texture == null)
                return;
            _texture.LoadRawTextureData(_pixels);
            _texture.Apply(updateMipmaps: false, makeNoLongerReadable: false);
        }

        /// <summary>
        /// Destroys the root, which carries the image, and the texture, ignoring errors, then nulls
        /// the references so IsReady is false and the next Bind rebuilds. The marker and pixel
        /// buffers keep their contents.
        /// </summary>
        public void Dispose()
        {
            try { if (_root != null) UnityEngine.Object.Destroy(_root); } catch { }
            try { if (_texture != null) UnityEngine.Object.Destroy(_texture); } catch { }
            _root = null;
            _texture = null;
            _image = null;
            LastOpaquePixels = 0;
            LastMarkerCount = 0;
        }
    }
}
