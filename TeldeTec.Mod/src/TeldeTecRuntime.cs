/*
 * Tracks installed avatar packs by mod id and turns their folders into Asset Warehouse pallets and
 * avatar lists. Packs are recorded first and loaded later: callers ask the LibraryRefreshGate for
 * a pass, and Tick, once unpaused with the warehouse ready, loads each unloaded pack that is not
 * queued for deletion and raises AvatarsChanged. Equip checks with Fusion, then swaps through
 * Fusion or directly on the rig. Rig callbacks come back through the shared main-thread queue, a
 * Fusion swap is settled by Tick, and every outcome ends in Finish and EquipFinished. A restore
 * request is also recorded here and carried out by Tick through AvatarRestorePolicy.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using BoneLib;
using Il2CppSLZ.Marrow.Warehouse;
using MelonLoader;
using TeldeTec.Compatibility;
using TeldeTec.Interaction;
using UnityEngine;

namespace TeldeTec.Mod;

/// <summary>
/// Joins the installed packs to the game: registers their pallets with the Asset Warehouse, lists
/// their avatar crates, equips and restores avatars, and reads Fusion through the reflection bridge.
/// Every member runs on the Unity main thread.
/// </summary>
internal sealed class TeldeTecRuntime : IDisposable
{
    /// <summary>The game's own blank avatar, worn while a pack's files are removed.</summary>
    private const string PolyBlankBarcode = "c3534c5a-94b2-40a4-912a-24a8506f6c79";
    /// <summary>
    /// The time TickRestore lets the game put back its own saved avatar before telling
    /// AvatarRestorePolicy the wait is over. It is counted from the first Tick after the request,
    /// not from RequestAvatarRestore.
    /// </summary>
    private const double NativeRestoreWaitSeconds = 3;
    /// <summary>
    /// If the rig is still not wearing the avatar this long after Equip handed it to Fusion, Tick
    /// reports the equip as failed.
    /// </summary>
    private const double FusionSwapTimeoutSeconds = 10;

    /// <summary>
    /// SwapAvatarCrate callbacks push their continuation onto this queue instead of running it
    /// directly, so done and Finish run from whatever drains the queue.
    /// </summary>
    private readonly ConcurrentQueue<Action> _mainThread;
    /// <summary>
    /// Relative pack folders are combined with this in Load; rooted folders are used as they are.
    /// </summary>
    private readonly string _modsDirectory;
    private readonly MelonLogger.Instance _log;
    private readonly FusionCompatibilityBridge _fusion = new();
    private readonly LibraryRefreshGate _refresh = new();
    private readonly Dictionary<long, Pack> _packs = new();
    /// <summary>
    /// Replaced as a whole by SetPendingDeletions. Packs listed here stay in _packs with their
    /// pallets loaded, but every listing hides them and Tick's load pass skips them.
    /// </summary>
    private HashSet<long> _pendingDeletions = new();
    /// <summary>
    /// An empty string means no restore is pending.
    /// </summary>
    private string _restoreBarcode = string.Empty;
    /// <summary>
    /// -1 means the restore wait has not started; TickRestore sets it on its first pass.
    /// </summary>
    private double _restoreWaitEnds = -1;
    /// <summary>
    /// Holds at most one unresolved Fusion equip; a later Fusion equip replaces it.
    /// </summary>
    private TeldeTecAvatar? _fusionSwap;
    private double _fusionSwapDeadline;
    private bool _disposed;

    public TeldeTecRuntime(ConcurrentQueue<Action> mainThread, string modsDirectory, MelonLogger.Instance log)
    {
        _mainThread = mainThread;
        _modsDirectory = modsDirectory;
        _log = log;
    }

    /// <summary>
    /// Carries the mod id and the avatars it now lists, which is empty when the pack is removed or
    /// newly queued for deletion.
    /// </summary>
    public event Action<long, IReadOnlyList<TeldeTecAvatar>>? AvatarsChanged;
    /// <summary>
    /// Carries the avatar, success, and an error that is null on success.
    /// </summary>
    public event Action<TeldeTecAvatar, bool, string?>? EquipFinished;
    public event Action<string>? StatusChanged;

    public bool FusionSessionActive => _fusion.SessionActive;
    public string FusionStatus => _fusion.Status;
    public bool WarehouseReady => AssetWarehouse.ready;

    public IReadOnlyList<TeldeTecAvatar> GetAllAvatars() => _packs
        .Where(pair => !_pendingDeletions.Contains(pair.Key))
        .SelectMany(pair => pair.Value.Avatars)
        .OrderBy(avatar => avatar.Title, StringComparer.OrdinalIgnoreCase)
        .ToArray();

    /// <summary>A pack queued for deletion stays registered but lists no avatars.</summary>
    public IReadOnlyList<TeldeTecAvatar> GetAvatars(long modId) =>
        !_pendingDeletions.Contains(modId) && _packs.TryGetValue(modId, out var pack) ? pack.Avatars.ToArray() : Array.Empty<TeldeTecAvatar>();

    /// <summary>
    /// When two packs share a barcode, the first pack in the dictionary's enumeration wins.
    /// </summary>
    public TeldeTecAvatar? FindAvatar(string barcode) => _packs
        .Where(pair => !_pendingDeletions.Contains(pair.Key))
        .SelectMany(pair => pair.Value.Avatars)
        .FirstOrDefault(avatar => string.Equals(avatar.Barcode, barcode, StringComparison.OrdinalIgnoreCase));

    public bool IsModInstalled(long modId) => _packs.ContainsKey(modId) && !_pendingDeletions.Contains(modId);

    /// <summary>
    /// Unlike the listings, this does not skip packs queued for deletion, so LeavePackForDeletion
    /// still sees that such a pack is worn.
    /// </summary>
    public bool IsWearingPack(long modId) =>
        _packs.TryGetValue(modId, out var pack) && pack.Avatars.Any(avatar => IsCurrentAvatar(avatar.Barcode));

    /// <summary>
    /// A missing rig or crate gives a null ID, which never equals a non-blank barcode, so the
    /// result is false.
    /// </summary>
    public bool IsCurrentAvatar(string barcode) =>
        !string.IsNullOrWhiteSpace(barcode) &&
        string.Equals(Player.RigManager?.AvatarCrate?.Barcode?.ID, barcode, StringComparison.OrdinalIgnoreCase);

    public IReadOnlyList<string> GetPackDirectories(long modId) =>
        _packs.TryGetValue(modId, out var pack) ? pack.Directories.ToArray() : Array.Empty<string>();

    /// <summary>
    /// Only records the packs. The single refresh request afterwards lets the next ready Tick load
    /// them.
    /// </summary>
    public void RegisterInstalled(IEnumerable<TeldeTec.Persistence.InstalledModRecord> records)
    {
        foreach (var record in records)
            Track(record.ModId, record.Name, record.InstalledDirectories);
        _refresh.Request(Time.unscaledTime, 0);
    }

    public void SetPendingDeletions(IEnumerable<long> modIds)
    {
        // The old set is kept so the symmetric difference yields every id that entered or left the
        // set. For example, old {1,2} and new {2,3} give {1,3}: 1 is reported with its avatars
        // again, and 3 is reported empty.
        var changed = _pendingDeletions;
        _pendingDeletions = modIds.ToHashSet();
        changed.SymmetricExceptWith(_pendingDeletions);
        foreach (var modId in changed)
            AvatarsChanged?.Invoke(modId, GetAvatars(modId));
    }

    /// <summary>A finished download is registered at once when the warehouse is up.</summary>
    public void LoadInstallation(TeldeTec.Downloads.InstalledModRecord record)
    {
        // Track keeps the existing Pack when its folders are unchanged. Load then rescans it
        // whether or not it was loaded before.
        var pack = Track(record.ModId, record.Name, record.InstalledDirectories);
        if (AssetWarehouse.ready) Load(record.ModId, pack);
        else _refresh.Request(Time.unscaledTime, 0);
    }

    public void RefreshLocalLibrary()
    {
        // Marks every pack unloaded so the next consumed refresh reloads all of them except those
        // pending deletion.
        foreach (var pack in _packs.Values) pack.Loaded = false;
        _refresh.Request(Time.unscaledTime);
    }

    /// <summary>Queues a rescan of one pack; false when its folders are unknown.</summary>
    public bool RetryInstallation(long modId)
    {
        // A pack with no folders has nothing to rescan.
        if (!_packs.TryGetValue(modId, out var pack) || pack.Directories.Count == 0) return false;
        pack.Loaded = false;
        _refresh.Request(Time.unscaledTime, 0);
        return true;
    }

    public void RemovePack(long modId)
    {
        // Unloads the pallet barcodes recorded by the last Load; a pack that was never loaded has
        // none.
        if (!_packs.Remove(modId, out var pack)) return;
        foreach (var barcode in pack.Pallets) AssetWarehouse.Instance.UnloadPallet(new Barcode(barcode));
        AvatarsChanged?.Invoke(modId, Array.Empty<TeldeTecAvatar>());
    }

    /// <summary>
    /// Edits the lists in place without unloading pallets or raising AvatarsChanged. A later Load
    /// of the pack rebuilds its list, and the avatars come back.
    /// </summary>
    public void ForgetAvatars(string[] barcodes)
    {
        foreach (var pack in _packs.Values)
            pack.Avatars.RemoveAll(avatar => barcodes.Contains(avatar.Barcode, StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>Moves the player onto the game's blank avatar when the pack is being worn.</summary>
    public void LeavePackForDeletion(long modId, Action<bool, string?> done)
    {
        // Not wearing the pack means nothing to switch, so done is called synchronously with
        // success.
        if (!IsWearingPack(modId))
        {
            done(true, null);
            return;
        }
        Player.RigManager.SwapAvatarCrate(new Barcode(PolyBlankBarcode), true, success => _mainThread.Enqueue(() =>
            done(success, success ? null : "Could not switch to PolyBlank.")));
    }

    public void Equip(TeldeTecAvatar avatar)
    {
        // The order is Fusion permission, then rig and crate presence, then a Fusion swap, then a
        // direct swap. Each failure goes through Finish.
        if (!_fusion.CanEquip(avatar.Barcode, out var blocked))
        {
            Finish(avatar, false, blocked);
            return;
        }
        var rig = Player.RigManager;
        // A null Crate means the warehouse holds no avatar crate for this barcode.
        if (rig == null || new AvatarCrateReference(avatar.Barcode).Crate == null)
        {
            Finish(avatar, false, rig == null ? "The player rig is not ready." : $"{avatar.Title} is not loaded in the Asset Warehouse.");
            return;
        }
        StatusChanged?.Invoke("Equipping " + avatar.Title);
        // In a Fusion session the swap goes through Fusion so peers are told; Tick waits for it.
        if (_fusion.TrySwapAvatar(avatar.Barcode, out var fusionError))
        {
            _fusionSwap = avatar;
            _fusionSwapDeadline = Time.unscaledTime + FusionSwapTimeoutSeconds;
            return;
        }
        // False with a null error means Fusion is not taking the swap, so the rig swap below is
        // used. A non-null error is a failure.
        if (fusionError != null)
        {
            Finish(avatar, false, fusionError);
            return;
        }
        rig.SwapAvatarCrate(new Barcode(avatar.Barcode), true, success => _mainThread.Enqueue(() =>
            Finish(avatar, success, success ? null : $"Could not equip {avatar.Title}.")));
    }

    /// <summary>The last equipped avatar is put back once the warehouse is ready.</summary>
    public void RequestAvatarRestore(string barcode)
    {
        // A null barcode clears any pending restore. Resetting the wait makes a new request start
        // its own window.
        _restoreBarcode = barcode ?? string.Empty;
        _restoreWaitEnds = -1;
    }

    public void ReportSharingStatus(string status) => StatusChanged?.Invoke(status);

    public bool ResendCurrentAvatarToFusion(string barcode, out string error)
    {
        var sent = _fusion.TryResendCurrentAvatar(barcode, out var failure);
        // A null failure becomes an empty string.
        error = failure ?? string.Empty;
        return sent;
    }

    public bool IsAvatarAssetReadyForFusionRecovery(string barcode) =>
        AssetWarehouse.ready && new AvatarCrateReference(barcode).Crate != null;

    public void Tick(bool paused)
    {
        // While disposed, paused or before the warehouse is ready, refresh requests and restore
        // and Fusion checks are held. The Fusion deadline keeps running in unscaled time
        // meanwhile.
        if (_disposed || paused || !AssetWarehouse.ready) return;
        var now = Time.unscaledTime;
        if (_refresh.TryConsume(now))
            foreach (var pair in _packs.Where(pair => !pair.Value.Loaded && !_pendingDeletions.Contains(pair.Key)).ToArray())
                Load(pair.Key, pair.Value);
        TickRestore(now);
        // Settled when the avatar is worn or the deadline passes; success is rechecked, and Finish
        // drops the error text on success.
        if (_fusionSwap != null && (IsCurrentAvatar(_fusionSwap.Barcode) || now >= _fusionSwapDeadline))
        {
            var avatar = _fusionSwap;
            _fusionSwap = null;
            Finish(avatar, IsCurrentAvatar(avatar.Barcode), $"Fusion did not finish equipping {avatar.Title}.");
        }
    }

    /// <summary>Packs not loaded yet are tried again; packs that stay loaded are not read again.</summary>
    public void OnSceneChanged() => _refresh.Request(Time.unscaledTime);

    /// <summary>
    /// Clears the packs without unloading their pallets and drops all subscribers, so later queued
    /// callbacks raise no events.
    /// </summary>
    public void Dispose()
    {
        _disposed = true;
        _packs.Clear();
        AvatarsChanged = null;
        EquipFinished = null;
        StatusChanged = null;
    }

    private void TickRestore(double now)
    {
        if (_restoreBarcode.Length == 0) return;
        // Example: a first pass at t=10 sets the window to end at 13.
        if (_restoreWaitEnds < 0) _restoreWaitEnds = now + NativeRestoreWaitSeconds;
        // WaitForNativeSave keeps the request. Any other decision consumes it, and only
        // RestorePrivateFallback equips.
        var decision = AvatarRestorePolicy.Decide(Player.RigManager?.AvatarCrate != null, now >= _restoreWaitEnds, _restoreBarcode);
        if (decision == AvatarRestoreDecision.WaitForNativeSave) return;
        var barcode = _restoreBarcode;
        _restoreBarcode = string.Empty;
        if (decision != AvatarRestoreDecision.RestorePrivateFallback) return;
        // FindAvatar skips packs pending deletion, so their avatars are not restored.
        var avatar = FindAvatar(barcode);
        if (avatar == null)
        {
            _log.Msg("The last equipped avatar is no longer installed; nothing was restored.");
            return;
        }
        _log.Msg("Restoring the last equipped avatar: " + avatar.Title);
        Equip(avatar);
    }

    private Pack Track(long modId, string name, IEnumerable<string> directories)
    {
        // Blank folder entries are dropped. An existing pack is kept only when its folders match
        // in order, ignoring case; otherwise a fresh unloaded Pack replaces it without its old
        // pallets being unloaded here.
        var folders = directories.Where(path => !string.IsNullOrWhiteSpace(path)).ToList();
        if (!_packs.TryGetValue(modId, out var pack) || !pack.Directories.SequenceEqual(folders, StringComparer.OrdinalIgnoreCase))
            _packs[modId] = pack = new Pack(name, folders);
        return pack;
    }

    private void Load(long modId, Pack pack)
    {
        var pallets = pack.Directories
            .Select(folder => System.IO.Path.IsPathRooted(folder) ? folder : System.IO.Path.Combine(_modsDirectory, folder))
            .SelectMany(folder => AssetWarehouse.Instance.LoadPalletsFromFolder(folder))
            .ToArray();
        // Set even when no pallets were found, so a pass does not retry the pack until
        // RefreshLocalLibrary, RetryInstallation or LoadInstallation.
        pack.Loaded = true;
        // These barcodes are what RemovePack later unloads.
        pack.Pallets = pallets.Select(pallet => pallet.Barcode.ID).ToArray();
        pack.Avatars = pallets
            .SelectMany(pallet => pallet.Crates.OfType<AvatarCrate>().Select(crate => new TeldeTecAvatar(
                modId, crate.Barcode.ID, crate.Title, pack.Name, pallet.Author, crate.Description, string.Empty)))
            .ToList();
        // All is true for an empty sequence, so a pack whose folders gave no pallets also warns.
        if (pallets.All(pallet => pallet.Crates.Count == 0)) _log.Warning($"{pack.Name} has no crates the Asset Warehouse could read.");
        // A pack pending deletion is reported only when it leaves that set, through
        // SetPendingDeletions.
        if (!_pendingDeletions.Contains(modId)) AvatarsChanged?.Invoke(modId, pack.Avatars.ToArray());
    }

    private void Finish(TeldeTecAvatar avatar, bool success, string? error)
    {
        // A failure with a null error logs the fallback message, but listeners still get null.
        if (!success) _log.Warning(error ?? "Could not equip " + avatar.Title);
        EquipFinished?.Invoke(avatar, success, success ? null : error);
    }

    private sealed class Pack(string name, List<string> directories)
    {
        public string Name { get; } = name;
        public List<string> Directories { get; } = directories;
        public bool Loaded { get; set; }
        public string[] Pallets { get; set; } = Array.Empty<string>();
        public List<TeldeTecAvatar> Avatars { get; set; } = new();
    }
}
