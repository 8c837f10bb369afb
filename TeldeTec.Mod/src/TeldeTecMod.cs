/*
 * Wires up an avatar download and equip mod for a Unity game running under MelonLoader, and runs
 * only on Android. Startup builds the options and the download, install and service objects, then
 * the runtime, thumbnail cache, browser, wrist watch and menu, and links them through events.
 * Events and background work post actions to one shared main-thread queue, and OnUpdate drains
 * that queue each frame before ticking the components. After a successful equip, a pending
 * announcement record is polled over several frames to re-send the avatar to the multiplayer lobby
 * once sharing registration is ready.
 */
using TeldeTec.Api;
using TeldeTec.Compatibility;
using TeldeTec.Configuration;
using TeldeTec.Downloads;
using TeldeTec.Installation;
using TeldeTec.Interaction;
using MelonLoader;
using MelonLoader.Utils;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;

namespace TeldeTec.Mod
{
    public sealed class TeldeTecMod : MelonMod
    {
        /// <summary>
        /// Thread-safe queue of work that must run on the Unity main thread; the runtime, thumbnail
        /// cache, browser and menu share it, and OnUpdate drains it.
        /// </summary>
        private readonly ConcurrentQueue<Action> _mainThread = new();
        /// <summary>
        /// Shared throttle for repeated failures from queued UI actions and from the before-render
        /// callback, keyed by a failure string.
        /// </summary>
        private readonly ErrorLogThrottle _uiErrorThrottle = new();
        private TeldeTecService _service;
        private TeldeTecMenu _menu;
        private TeldeTecWristWatch _watch;
        private TeldeTecRuntime _runtime;
        private TeldeTecAvatarBrowser _browser;
        private TeldeTecThumbnailCache _thumbnails;
        private LobbyAvatarSharingBridge _sharing;
        /// <summary>
        /// Holds at most one in-flight lobby announcement; null when nothing is being announced.
        /// </summary>
        private PendingFusionAnnouncement _pendingFusionAnnouncement;
        /// <summary>
        /// Callback object currently registered for the before-render hook, kept so the same
        /// instance can be unregistered later.
        /// </summary>
        private object _beforeRenderCallback;
        private System.Reflection.MethodInfo _beforeRenderUnregister;

        public override void OnInitializeMelon()
        {
            try
            {
                // Off Android every field stays null, so the null-conditional calls in the other
                // Unity callbacks skip the components.
                if (Application.platform != RuntimePlatform.Android)
                {
                    LoggerInstance.Error("This is the standalone Quest build of QuavaDor. Install the PCVR QuavaDor package on Windows.");
                    return;
                }

                TeldeTecOptions options = CreateOptions();
                var client = new ModIoClient(options, null);
                var downloads = new DownloadManager(client, new SafeModInstaller(options), options);
                _service = new TeldeTecService(client, downloads, options);
                // Service events may come from background threads. Every handler is queued and
                // then run on the Unity main thread in OnUpdate, unless the job has left the state
                // it was raised in (a later event carries the newer state).
                _service.DownloadChanged += job => { var state = job.State; _mainThread.Enqueue(() =>
                {
                    if (job.State != state) return;
                    _menu?.OnDownloadChanged(job);
                    _watch?.OnDownloadChanged(job);
                    _browser?.OnDownloadChanged(job);
                    if (job.State == DownloadState.Completed && job.Result != null)
                    {
                        _runtime?.LoadInstallation(job.Result);
                        _sharing?.RequestRefresh(immediate: true);
                        if (!string.IsNullOrWhiteSpace(job.Result.Sharing?.Warning)) LoggerInstance.Msg($"Warning: {job.Result.Sharing.Warning}");
                    }
                }); };
                // Pending deletions are handed to the runtime before the installed list, the same
                // order used during startup below.
                _service.InstalledChanged += () => _mainThread.Enqueue(() => { _runtime?.SetPendingDeletions(_service.PendingDeletionModIds); _runtime?.RegisterInstalled(_service.Installed); _browser?.Refresh(); _menu?.OnInstalledChanged(); });
                // Startup blocks on these async calls, so the installed state and queued deletions
                // are settled before any UI is built.
                _service.InitializeAsync().GetAwaiter().GetResult();
                var pendingDeletions = _service.ProcessPendingDeletionsAsync().GetAwaiter().GetResult();
                if (pendingDeletions.Completed > 0)
                    LoggerInstance.Msg($"Finished {pendingDeletions.Completed} queued avatar-pack deletion{(pendingDeletions.Completed == 1 ? string.Empty : "s")} before Asset Warehouse startup.");
                if (pendingDeletions.Remaining > 0)
                    LoggerInstance.Warning($"{pendingDeletions.Remaining} queued avatar-pack deletion{(pendingDeletions.Remaining == 1 ? string.Empty : "s")} could not finish yet: {string.Join("; ", pendingDeletions.Problems.Take(3))}");
                TeldeTecTheme.Initialize(LoggerInstance);
                _sharing = new LobbyAvatarSharingBridge(LoggerInstance);
                _runtime = new TeldeTecRuntime(_mainThread, options.ModsDirectory, LoggerInstance);
                // Asks the runtime to re-equip the last avatar barcode saved by the service.
                _runtime.RequestAvatarRestore(_service.LastEquippedAvatarBarcode);
                _thumbnails = new TeldeTecThumbnailCache(
                    System.IO.Path.Combine(options.DataDirectory, "cache", "thumbnails"),
                    _mainThread,
                    LoggerInstance);
                _browser = new TeldeTecAvatarBrowser(
                    _service,
                    _runtime,
                    _thumbnails,
                    _mainThread,
                    _service.Preferences,
                    options.ConstrainedRendering,
                    LoggerInstance,
                    _sharing);
                // The watch gets browser delegates rather than the browser itself; the lambdas
                // read IsLauncherOpen and IsClosing live on each call.
                _watch = new TeldeTecWristWatch(
                    _browser.OpenLauncher,
                    _browser.Close,
                    () => _browser.IsLauncherOpen,
                    () => _browser.IsClosing,
                    _service.Preferences,
                    LoggerInstance);
                // When the browser closes, the watch is told to require a look-away.
                _browser.Closed += _watch.RequireLookAway;
                // Seeds the runtime with the state loaded at startup; later changes arrive through
                // InstalledChanged.
                _runtime.SetPendingDeletions(_service.PendingDeletionModIds);
                _runtime.RegisterInstalled(_service.Installed);
                _runtime.AvatarsChanged += (modId, avatars) =>
                {
                    _browser?.OnAvatarsChanged(modId, avatars);
                    _menu?.OnAvatarsChanged(modId, avatars);
                };
                _runtime.EquipFinished += (avatar, success, error) =>
                {
                    _menu?.OnEquipFinished(avatar, success, error);
                    _browser?.OnEquipFinished(avatar, success);
                    if (!success)
                    {
                        // A failed equip cancels the pending announcement only when it is for the
                        // same barcode, compared case-insensitively, so a failure on another
                        // avatar leaves it running.
                        if (_pendingFusionAnnouncement != null && string.Equals(_pendingFusionAnnouncement.Avatar.Barcode, avatar.Barcode, StringComparison.OrdinalIgnoreCase))
                            _pendingFusionAnnouncement = null;
                        return;
                    }

                    // Sharing metadata comes from the installed record with the same mod id; it is
                    // null when there is no such record, and BeginFusionAnnouncement then only
                    // clears the old announcement.
                    ModIoSharingMetadata sharing = _service.Installed
                        .FirstOrDefault(record => record.ModId == avatar.ModId)?.Sharing;
                    BeginFusionAnnouncement(avatar, sharing);
                    // Saving the equipped barcode runs off the main thread and the task is
                    // discarded; the browser refresh that follows is queued back onto the main
                    // thread.
                    _ = Task.Run(async () =>
                    {
                        await _service.MarkAvatarEquippedAsync(avatar.Barcode).ConfigureAwait(false);
                        _mainThread.Enqueue(() => _browser?.Refresh());
                    });
                };
                _runtime.StatusChanged += status =>
                {
                    _watch?.SetStatus(status, error: false);
                    _menu?.OnRuntimeStatusChanged(status);
                    _browser?.OnRuntimeStatusChanged(status);
                };
                // The menu is built last because its constructor takes the service, watch,
                // runtime, browser, thumbnails and sharing bridge.
                _menu = new TeldeTecMenu(_service, _mainThread, _watch, _runtime, _browser, _thumbnails, options.PlatformDisplayName, LoggerInstance, _sharing);
                _menu.Create();
                // Hooked after the watch and browser exist, since the callback ticks both.
                HookFinalWristPose();
                _sharing.RequestRefresh(immediate: true);
                // Repair runs in the background; the sharing refresh and log message are queued
                // only when at least one registration was repaired.
                _ = Task.Run(async () =>
                {
                    int repaired = await _service.RepairSharingRegistrationsAsync().ConfigureAwait(false);
                    if (repaired <= 0) return;
                    _mainThread.Enqueue(() =>
                    {
                        _sharing?.RequestRefresh(immediate: true);
                        LoggerInstance.Msg($"Repaired Fusion sharing registration for {repaired} QuavaDor download{(repaired == 1 ? string.Empty : "s")}.");
                    });
                });
                LoggerInstance.Msg($"QuavaDorV4 4.0.1 BETA — now running on QuavaDorOS for {options.PlatformDisplayName}. Native mod apps, legacy BoneMenu compatibility, themes, shared portals, and guarded performance systems are ready.");
            }
            catch (Exception exception)
            {
                // Any failure aborts the rest of startup; fields assigned before the failure keep
                // their objects.
                LoggerInstance.Error($"QuavaDor could not initialize: {exception}");
            }
        }

        public override void OnUpdate()
        {
            // At most 32 queued actions run per frame; the rest wait for later frames so a burst
            // of events cannot stall one frame.
            for (int drained = 0; drained < 32 && _mainThread.TryDequeue(out Action action); drained++)
            {
                try { action(); }
                catch (Exception exception)
                {
                    // The failure key is the exception type plus the first stack line, so the same
                    // failure from the same place is throttled as one.
                    string failureShape = $"{exception.GetType().FullName}|{exception.StackTrace?.Split('\n')[0]}";
                    // Time is passed in seconds: a tick count of 12345 ms becomes 12.345.
                    if (_uiErrorThrottle.ShouldLog(failureShape, Environment.TickCount64 / 1000d, 5d))
                        LoggerInstance.Error($"QuavaDor UI action failed (repeated copies are suppressed): {exception}");
                }
            }

            _watch?.Tick();
            _menu?.Tick();
            FusionPortalBridge.TickServerSwitch(LoggerInstance);
            // Physical palletization happens before the official portal destroys the old World manager.
            bool mapTransitionGateActive = FusionPortalBridge.IsServerSwitchPending;
            _runtime?.Tick(paused: mapTransitionGateActive);
            // While a server switch is pending, the runtime is paused and peer recovery,
            // announcement and browser ticks are skipped; the selector line still ticks.
            if (!mapTransitionGateActive && _sharing != null && _runtime != null)
                _sharing.TickPeerAvatarRecovery(_runtime.IsAvatarAssetReadyForFusionRecovery);
            if (!mapTransitionGateActive)
                TickFusionAnnouncement();
            if (!mapTransitionGateActive)
                _browser?.Tick();
            NativeMenuHostBridge.TickSelectorLine();
        }

        public override void OnLateUpdate()
        {
            // Ticks the watch and browser after all Update calls; ApplyFinalWristPose runs the
            // same ticks again just before rendering when that hook is installed.
            _watch?.LateTick();
            _browser?.LateTick();
        }

        /// <summary>
        /// Runs from the before-render hook to place the watch, browser and selector line with the
        /// final pose of the frame.
        /// </summary>
        private void ApplyFinalWristPose()
        {
            try
            {
                _watch?.LateTick();
                _browser?.LateTick();
                NativeMenuHostBridge.TickSelectorLine();
            }
            catch (Exception exception)
            {
                // Keyed by exception type alone under a "before-render|" prefix, and only the
                // message is logged, keeping these errors separate from queued-action failures.
                string failureShape = "before-render|" + exception.GetType().FullName;
                if (_uiErrorThrottle.ShouldLog(failureShape, Environment.TickCount64 / 1000d, 5d))
                    LoggerInstance.Error("QuavaDor final wrist pose recovered: " + exception.Message);
            }
        }

        private void HookFinalWristPose()
        {
            // Removes any earlier registration first so repeated calls never leave two callbacks
            // hooked.
            UnhookFinalWristPose();

            // Current Quest Unity runtimes expose this event directly. The private
            // helper fallback preserves compatibility with the Mono desktop API.
            try
            {
                // Looks for a static onBeforeRender event on Application, public or not; the add
                // and remove accessors are fetched including non-public ones.
                var directEvent = typeof(Application).GetEvent("onBeforeRender", System.Reflection.BindingFlags.Public |
                                                                               System.Reflection.BindingFlags.Static |
                                                                               System.Reflection.BindingFlags.NonPublic);
                var directAdd = directEvent?.GetAddMethod(true);
                var directRemove = directEvent?.GetRemoveMethod(true);
                if (directEvent?.EventHandlerType != null && directAdd != null)
                {
                    _beforeRenderCallback = CreateFinalPoseCallback(directEvent.EventHandlerType);
                    directAdd.Invoke(null, new[] { _beforeRenderCallback });
                    _beforeRenderUnregister = directRemove;
                    // The event path wins; the helper fallback below is tried only when no such
                    // event or add accessor is found.
                    return;
                }

                Type helper = typeof(Application).Assembly.GetType("UnityEngine.BeforeRenderHelper");
                var register = helper?.GetMethod("RegisterCallback",
                                                 System.Reflection.BindingFlags.Public |
                                                 System.Reflection.BindingFlags.Static |
                                                 System.Reflection.BindingFlags.NonPublic);
                var unregister = helper?.GetMethod("UnregisterCallback",
                                                   System.Reflection.BindingFlags.Public |
                                                   System.Reflection.BindingFlags.Static |
                                                   System.Reflection.BindingFlags.NonPublic);
                var parameter = register?.GetParameters().FirstOrDefault();
                // With no register method or parameter type, nothing is hooked and no warning is
                // logged; LateUpdate positioning still runs.
                if (register == null || parameter?.ParameterType == null) return;

                _beforeRenderCallback = CreateFinalPoseCallback(parameter.ParameterType);

                register.Invoke(null, new[] { _beforeRenderCallback });
                _beforeRenderUnregister = unregister;
            }
            catch (Exception exception)
            {
                // Any reflection or invoke failure leaves nothing recorded as hooked, so
                // UnhookFinalWristPose later does nothing.
                _beforeRenderCallback = null;
                _beforeRenderUnregister = null;
                LoggerInstance.Warning("QuavaDor will use its LateUpdate wrist lock because the final XR pose callback was unavailable: " +
                                       exception.GetBaseException().Message);
            }
        }

        /// <summary>
        /// Builds a callback of the type the hook expects that calls ApplyFinalWristPose on this
        /// instance.
        /// </summary>
        private object CreateFinalPoseCallback(Type callbackType)
        {
            // Delegate types are bound directly to the instance method by name.
            if (typeof(Delegate).IsAssignableFrom(callbackType))
                return Delegate.CreateDelegate(callbackType, this, nameof(ApplyFinalWristPose));

            // ApplicationOnRenderHandler is a value struct on current Quest IL2CPP.
            // Its invocation list is traversed as an Action, so box an Action whose
            // implicit implementation conversion points to this managed method.
            Action invoker = ApplyFinalWristPose;
            // Otherwise searches the type's static op_Implicit methods for one that returns the
            // callback type and takes a single parameter an Action can be passed to.
            var implicitConversion = callbackType.GetMethods(System.Reflection.BindingFlags.Public |
                                                             System.Reflection.BindingFlags.NonPublic |
                                                             System.Reflection.BindingFlags.Static)
                .FirstOrDefault(method =>
                {
                    if (method.Name != "op_Implicit" || method.ReturnType != callbackType) return false;
                    var parameters = method.GetParameters();
                    return parameters.Length == 1 && parameters[0].ParameterType.IsAssignableFrom(typeof(Action));
                });
            object callback = implicitConversion?.Invoke(null, new object[] { invoker });
            if (callback != null) return callback;
            // Throwing here is caught by HookFinalWristPose, which then logs the LateUpdate
            // fallback warning.
            throw new InvalidOperationException($"No managed callback conversion exists for {callbackType.FullName}.");
        }

        private void UnhookFinalWristPose()
        {
            // Nothing was hooked, so there is nothing to remove.
            if (_beforeRenderCallback == null) return;
            // Unregister errors are ignored; the fields are cleared afterwards either way so a
            // later hook starts clean.
            try { _beforeRenderUnregister?.Invoke(null, new[] { _beforeRenderCallback }); }
            catch { }
            _beforeRenderCallback = null;
            _beforeRenderUnregister = null;
        }

        public override void OnSceneWasLoaded(int buildIndex, string sceneName)
        {
            _runtime?.OnSceneChanged();
            _browser?.OnSceneChanged(sceneName);
            _watch?.Recenter();
            // Zeroing the times makes the next announcement tick poll, refresh and send without
            // waiting, and resetting the mismatch marker restarts its 12-second grace period.
            if (_pendingFusionAnnouncement != null)
            {
                // A failed loader reference may now be valid in the newly loaded World.
                _pendingFusionAnnouncement.NextPollAt = 0;
                _pendingFusionAnnouncement.NextRefreshAt = 0;
                _pendingFusionAnnouncement.NextSendAt = 0;
                _pendingFusionAnnouncement.AvatarMismatchSince = -1;
            }
        }

        public override void OnDeinitializeMelon()
        {
            // Unhooked first so the before-render callback cannot run against the browser and
            // watch after they are disposed.
            UnhookFinalWristPose();
            _pendingFusionAnnouncement = null;
            // Components that hold the runtime and service are disposed before the runtime and
            // service themselves.
            _browser?.Dispose();
            _watch?.Dispose();
            _menu?.Dispose();
            _runtime?.Dispose();
            _service?.Dispose();
            NativeMenuHostBridge.DisposeSelectorLine();
        }

        /// <summary>
        /// Mutable state for one lobby announcement; times are in seconds from
        /// Environment.TickCount64 / 1000, and the send counters drive backoff and reporting.
        /// </summary>
        private sealed class PendingFusionAnnouncement
        {
            public PendingFusionAnnouncement(TeldeTecAvatar avatar, ModIoSharingMetadata sharing, double waitingSince)
            {
                Avatar = avatar;
                Sharing = sharing;
                WaitingSince = waitingSince;
            }
            public TeldeTecAvatar Avatar { get; }
            public ModIoSharingMetadata Sharing { get; }
            public double NextPollAt { get; set; }
            public double NextRefreshAt { get; set; }
            public double NextSendAt { get; set; }
            public double WaitingSince { get; }
            /// <summary>
            /// -1 means the runtime's current avatar matches; any other value is when a mismatch
            /// was first seen.
            /// </summary>
            public double AvatarMismatchSince { get; set; } = -1;
            public int SuccessfulSends { get; set; }
            public int FailedSends { get; set; }
            public bool WaitingReported { get; set; }
            public bool NetworkerMissingReported { get; set; }
        }

        private void BeginFusionAnnouncement(TeldeTecAvatar avatar, ModIoSharingMetadata sharing)
        {
            // Any earlier announcement is dropped, even when the new one does not qualify.
            _pendingFusionAnnouncement = null;
            // Announcing needs metadata with at least one pallet barcode, a positive mod id, and
            // both the sharing bridge and runtime.
            if (sharing == null || sharing.PalletBarcodes.Count == 0 || sharing.ModId <= 0 ||
                _sharing == null || _runtime == null) return;
            double now = Environment.TickCount64 / 1000d;
            // NextPollAt 0 polls on the next tick; NextRefreshAt now+5 keeps the tick's retry
            // refresh from firing within 5 seconds of the refresh requested here.
            _pendingFusionAnnouncement = new PendingFusionAnnouncement(avatar, sharing, now)
            {
                NextPollAt = 0,
                NextRefreshAt = now + 5d,
                NextSendAt = now + FusionAvatarAnnouncementPlan.InitialDelaySeconds
            };
            // A refresh is requested only when the pallets are not yet registered and no refresh
            // is already running.
            if (!_sharing.IsRegistered(sharing.PalletBarcodes, sharing.ModId) && !_sharing.RegistrationRefreshBusy)
                _sharing.RequestRefresh(immediate: true);
            // Keep early feedback non-committal; the positive peer-load toast waits for Fusion to
            // actually accept the official registered send below.
            if (_runtime.FusionSessionActive)
                _runtime.ReportSharingStatus($"Equipped {avatar.Title} - multiplayer sharing preparing.");
        }

        private void TickFusionAnnouncement()
        {
            // Reads the field once into a local, because branches below may set the field to null.
            PendingFusionAnnouncement pending = _pendingFusionAnnouncement;
            if (pending == null || _sharing == null || _runtime == null) return;
            double now = Environment.TickCount64 / 1000d;
            if (!_runtime.IsCurrentAvatar(pending.Avatar.Barcode))
            {
                if (pending.AvatarMismatchSince < 0) pending.AvatarMismatchSince = now;
                // The announcement is abandoned after 12 seconds of continuous mismatch: first
                // seen at 100.0, it is dropped on the first tick at 112.0 or later.
                if (now - pending.AvatarMismatchSince >= 12) _pendingFusionAnnouncement = null;
                return;
            }
            pending.AvatarMismatchSince = -1;
            if (!_runtime.FusionSessionActive || now < pending.NextPollAt) return;
            // While a session is active, the rest of this method runs at most every half second.
            pending.NextPollAt = now + 0.5;

            if (!_sharing.Available)
            {
                // The missing-sharing status is reported once per announcement, not on every poll.
                if (!pending.NetworkerMissingReported)
                {
                    pending.NetworkerMissingReported = true;
                    _runtime.ReportSharingStatus("Equipped locally - ModioModNetworker is required for peer downloads.");
                }
                return;
            }
            if (!_sharing.IsRegistered(pending.Sharing.PalletBarcodes, pending.Sharing.ModId))
            {
                // Newly subscribed or just-downloaded avatars need one explicit PEM/install/register cycle.
                // The installer refreshes Fusion when its async registration completes; this narrow retry
                // repairs races without forcing re-verification of every already-valid avatar.
                if (now >= pending.NextRefreshAt && !_sharing.RegistrationRefreshBusy)
                {
                    _sharing.RequestRefresh(immediate: true);
                    pending.NextRefreshAt = now + 5;
                }
                // WaitingSince is the equip time, so the still-preparing message appears once, 30
                // seconds or more after the equip.
                if (!pending.WaitingReported && now - pending.WaitingSince >= 30)
                {
                    pending.WaitingReported = true;
                    _runtime.ReportSharingStatus("Equipped locally - multiplayer sharing is still preparing.");
                    LoggerInstance.Msg("QuavaDor is still waiting for Fusion and ModioModNetworker registration; background retry remains active.");
                }
                return;
            }
            // Sends wait for the lobby to be ready and for the scheduled send time set at start,
            // after each success and after each failure.
            if (!_sharing.LobbyReadyToAnnounce || now < pending.NextSendAt) return;

            if (_runtime.ResendCurrentAvatarToFusion(pending.Avatar.Barcode, out string error))
            {
                pending.SuccessfulSends++;
                // A success resets the failure count, so a later failure backs off from 0.75
                // seconds again.
                pending.FailedSends = 0;
                if (pending.SuccessfulSends == 1)
                {
                    // Fusion's host-registry request occurs only after its async ModioModNetworker callback,
                    // so accepted current-avatar sends are the most specific QuavaDor-side success evidence.
                    _runtime.ReportSharingStatus($"Equipped {pending.Avatar.Title} - shared with the Fusion lobby.");
                    LoggerInstance.Msg("QuavaDor announced the registered avatar through Fusion's official sender; bounded peer-load recovery is active.");
                }
                // The plan gives a delay for each success count until it returns false; the
                // announcement then ends with a ready status and the field is cleared.
                if (FusionAvatarAnnouncementPlan.TryGetDelayAfterSuccessfulSend(
                        pending.SuccessfulSends, out double nextDelay))
                    pending.NextSendAt = now + nextDelay;
                else
                {
                    _runtime.ReportSharingStatus($"Equipped {pending.Avatar.Title} - multiplayer sharing ready.");
                    LoggerInstance.Msg("QuavaDor completed the bounded Fusion peer-load recovery announcements.");
                    _pendingFusionAnnouncement = null;
                }
                return;
            }

            pending.FailedSends++;
            // Backoff grows 0.75 seconds per consecutive failure up to 5: the 1st waits 0.75, the
            // 4th 3.0, the 7th would be 5.25 and is capped at 5.
            pending.NextSendAt = now + Math.Min(5, 0.75 * pending.FailedSends);
            // Reports on the 1st failure and every 8th after it (8, 16, 24...) to limit status and
            // log noise.
            if (pending.FailedSends == 1 || pending.FailedSends % 8 == 0)
            {
                _runtime.ReportSharingStatus($"Equipped locally - multiplayer sharing is retrying: {error}");
                LoggerInstance.Msg($"Warning: Fusion avatar re-announcement is retrying: {error}");
            }
        }

        private static TeldeTecOptions CreateOptions()
        {
            bool questHardware = Application.platform == RuntimePlatform.Android;
            TeldeTecPlatformProfile platformProfile = TeldeTecPlatformProfile.Detect(questHardware);
            string persistent = Application.persistentDataPath;
            // When Unity gives no persistent data path, a path under the user profile folder is
            // built instead.
            if (string.IsNullOrWhiteSpace(persistent))
            {
                string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                persistent = System.IO.Path.Combine(profile, "AppData", "LocalLow", "Stress Level Zero", "BONELAB");
            }
            string userData = MelonEnvironment.UserDataDirectory;
            string data = System.IO.Path.Combine(userData, "QuavaDor");
            string legacyData = System.IO.Path.Combine(userData, "TeldeTec");
            // If migration from the legacy folder fails, the legacy folder is kept as the data
            // directory so existing state is not lost.
            if (!TryMigrateLegacyData(legacyData, data)) data = legacyData;
            System.IO.Directory.CreateDirectory(data);
            // Key sources in order: the first environment variable, the second, then the key file;
            // ReadApiKeyFile returns an empty string, never null, so the Trim below has a value.
            string apiKey = Environment.GetEnvironmentVariable("QUAVADOR_MODIO_API_KEY")
                ?? Environment.GetEnvironmentVariable("TELDETEC_MODIO_API_KEY")
                ?? ReadApiKeyFile(data);
            // Mods go under the persistent data path, while the platform profile supplies the
            // platform header, compatible platforms, size limits and rendering mode.
            return new TeldeTecOptions
            {
                ApiKey = apiKey.Trim(),
                ApiKeyFilePath = System.IO.Path.Combine(data, "modio-api-key.txt"),
                HostedServiceBaseUrl = Environment.GetEnvironmentVariable("QUAVADOR_SERVICE_URL")
                    ?? "https://service-api.example/v1",
                ModsDirectory = System.IO.Path.Combine(persistent, "Mods"),
                DataDirectory = data,
                TargetPlatform = platformProfile.ModIoHeader,
                CompatiblePlatforms = platformProfile.CompatibleModIoPlatforms,
                PlatformDisplayName = platformProfile.DisplayName,
                MaximumDownloadBytes = platformProfile.MaximumDownloadBytes,
                MaximumExtractedBytes = platformProfile.MaximumExtractedBytes,
                ConstrainedRendering = platformProfile.ConstrainedRendering
            };
        }

        /// <summary>
        /// Reads a stored key, returning an empty string when the file is missing or its trimmed
        /// text fails IsValidApiKey.
        /// </summary>
        private static string ReadApiKeyFile(string dataDirectory)
        {
            string file = System.IO.Path.Combine(dataDirectory, "modio-api-key.txt");
            if (System.IO.File.Exists(file))
            {
                string key = System.IO.File.ReadAllText(file).Trim();
                return TeldeTecOptions.IsValidApiKey(key) ? key : string.Empty;
            }
            // A missing file is created with placeholder text for the user to replace, and this
            // run continues with no key.
            System.IO.File.WriteAllText(file, "PASTE_YOUR_32_CHARACTER_MOD_IO_API_KEY_HERE");
            return string.Empty;
        }

        private static bool TryMigrateLegacyData(string legacyDirectory, string targetDirectory)
        {
            // With no legacy folder there is nothing to migrate, and the new folder is used.
            if (!System.IO.Directory.Exists(legacyDirectory)) return true;
            try
            {
                System.IO.Directory.CreateDirectory(targetDirectory);
                // Copies every file recursively, keeping relative paths: legacy/sub/a.txt goes to
                // target/sub/a.txt.
                foreach (string source in System.IO.Directory.EnumerateFiles(legacyDirectory, "*", System.IO.SearchOption.AllDirectories))
                {
                    string relative = System.IO.Path.GetRelativePath(legacyDirectory, source);
                    string target = System.IO.Path.Combine(targetDirectory, relative);
                    string targetFolder = System.IO.Path.GetDirectoryName(target);
                    if (!string.IsNullOrWhiteSpace(targetFolder)) System.IO.Directory.CreateDirectory(targetFolder);
                    // Existing target files are never overwritten, so data already in the new
                    // folder wins.
                    if (!System.IO.File.Exists(target)) System.IO.File.Copy(source, target);
                }
                // Migration counts as done when the legacy folder has no state.json or the target
                // now has one; any exception returns false and keeps the legacy folder in use.
                return !System.IO.File.Exists(System.IO.Path.Combine(legacyDirectory, "state.json")) ||
                       System.IO.File.Exists(System.IO.Path.Combine(targetDirectory, "state.json"));
            }
            catch { return false; }
        }
    }
}
