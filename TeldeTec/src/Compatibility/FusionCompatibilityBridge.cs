/*
 * Finds the LabFusion assembly among the loaded assemblies and reads or invokes its static types
 * and members by name through reflection. Each public member calls Refresh first. Once the
 * assembly is found it is cached for good; until then the scan is retried at most once per second.
 * SessionActive gates equip-sync checks, avatar swaps and resends, and most lookups yield null,
 * false or a neutral answer when a type or member is absent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace TeldeTec.Compatibility;

/// <summary>
/// Reflection-only facade for LabFusion. There is no compile-time dependency on a
/// particular Fusion build; the version-specific types and methods are resolved on use.
/// </summary>
public sealed class FusionCompatibilityBridge
{
    /// <summary>
    /// Source of assemblies to scan. It can be injected, and the default reads the current
    /// AppDomain on every scan.
    /// </summary>
    private readonly Func<IEnumerable<Assembly>> _assemblies;
    private Assembly? _fusionAssembly;
    private Type? _networkInfoType;
    private Type? _playerIdManagerType;
    private Type? _localAvatarType;
    private Type? _rigDataType;
    private Type? _playerSenderType;
    /// <summary>
    /// Environment.TickCount64 millisecond deadline before which another scan is skipped. It
    /// matters only while the assembly has not been found.
    /// </summary>
    private long _nextRefreshAt;

    public FusionCompatibilityBridge(Func<IEnumerable<Assembly>>? assemblies = null)
    {
        _assemblies = assemblies ?? (() => AppDomain.CurrentDomain.GetAssemblies());
    }

    public bool Installed { get { Refresh(); return _fusionAssembly is not null; } }
    public bool SessionActive
    {
        get
        {
            Refresh();
            // A session needs a server, and then either host status or an assigned local id.
            if (!ReadStaticBool(_networkInfoType, "HasServer"))
                return false;
            return ReadStaticBool(_networkInfoType, "IsHost") || ReadStaticMember(_playerIdManagerType, "LocalID") is not null;
        }
    }
    public string Version
    {
        get
        {
            Refresh();
            // Any missing type, field or value along the chain yields "unknown".
            return _fusionAssembly?.GetType("LabFusion.FusionVersion")?
                .GetField("VersionString", BindingFlags.Public | BindingFlags.Static)?.GetValue(null)?.ToString() ?? "unknown";
        }
    }
    public string Status => Installed ? "Fusion " + Version + (SessionActive ? " session · avatar sync active" : " detected · ready") : "Fusion not detected · solo mode";

    public bool CanEquip(string barcode, out string? error)
    {
        error = null;
        Refresh();
        // Without Fusion's local avatar type nothing can block the equip.
        if (_localAvatarType is null)
            return true;
        var currentOverride = ReadStaticProperty(_localAvatarType, "AvatarOverride")?.ToString();
        // No override, or an override equal to the requested barcode ignoring case, allows the
        // equip.
        if (string.IsNullOrWhiteSpace(currentOverride) || string.Equals(currentOverride, barcode, StringComparison.OrdinalIgnoreCase))
            return true;
        error = "Fusion currently has an avatar override. Disable the active Fusion gamemode/override before changing avatars.";
        return false;
    }

    public bool IsAvatarSynchronized(string barcode)
    {
        Refresh();
        // Outside a session there is nothing to keep in step, so any barcode counts as
        // synchronized.
        if (!SessionActive || _localAvatarType is null)
            return true;
        var fusionBarcode = ReadStaticProperty(_localAvatarType, "AvatarBarcode")?.ToString();
        return string.Equals(fusionBarcode, barcode, StringComparison.OrdinalIgnoreCase);
    }

    public bool TrySwapAvatar(string barcode, out string? error)
    {
        error = null;
        Refresh();
        // Returns false with error still null, which callers can tell apart from a failed call.
        if (!SessionActive || _localAvatarType is null)
            return false;
        try
        {
            var method = _localAvatarType.GetMethod("SwapAvatarCrate", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(string) }, null);
            if (method is null) { error = "The installed Fusion version does not expose its avatar broadcast method."; return false; }
            // Exceptions from the invoked method arrive wrapped, so the catch reports the inner
            // message when there is one.
            method.Invoke(null, new object[] { barcode });
            return true;
        }
        catch (Exception exception) { error = exception.InnerException?.Message ?? exception.Message; return false; }
    }

    public bool TryResendCurrentAvatar(string barcode, out string? error)
    {
        error = null;
        Refresh();
        if (!SessionActive || _rigDataType is null || _playerSenderType is null)
        {
            error = "Fusion's avatar sender is not ready.";
            return false;
        }
        try
        {
            // Prefers RigData's RigAvatarId and uses LocalAvatar's AvatarBarcode only when that is
            // null.
            var currentId = ReadStaticMember(_rigDataType, "RigAvatarId")?.ToString()
                ?? ReadStaticProperty(_localAvatarType, "AvatarBarcode")?.ToString();
            if (!string.Equals(currentId, barcode, StringComparison.OrdinalIgnoreCase))
            {
                error = "Fusion is synchronized to a different avatar.";
                return false;
            }
            // The stats object is the first argument of the send, so it must exist before
            // resending.
            var stats = ReadStaticMember(_rigDataType, "RigAvatarStats");
            if (stats is null)
            {
                error = "Fusion has not produced synchronized avatar statistics yet.";
                return false;
            }
            // Matched only by name and a parameter count of two, of any visibility. The first such
            // overload wins and its parameter types are not checked.
            var method = _playerSenderType.GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic)
                .FirstOrDefault(candidate => candidate.Name == "SendPlayerAvatar" && candidate.GetParameters().Length == 2);
            if (method is null)
            {
                error = "The installed Fusion version does not expose its avatar sender.";
                return false;
            }
            // Argument order is stats, then barcode.
            method.Invoke(null, new object[] { stats, barcode });
            return true;
        }
        catch (Exception exception) { error = exception.InnerException?.Message ?? exception.Message; return false; }
    }

    /// <summary>
    /// Clearing the deadline forces an immediate scan even inside the one-second window. It does
    /// nothing once the assembly is cached.
    /// </summary>
    public void ForceRefresh() { _nextRefreshAt = 0; Refresh(); }

    private void Refresh()
    {
        var now = Environment.TickCount64;
        // A found assembly is never re-scanned, so the type fields stay as first resolved.
        if (_fusionAssembly is not null || now < _nextRefreshAt) return;
        // The deadline is set before scanning, so a scan that throws is also held off for 1000 ms.
        _nextRefreshAt = now + 1000;
        try
        {
            // The assembly name is compared ignoring case. If none matches, every type below
            // becomes null.
            _fusionAssembly = _assemblies().FirstOrDefault(assembly => string.Equals(assembly.GetName().Name, "LabFusion", StringComparison.OrdinalIgnoreCase));
            _networkInfoType = _fusionAssembly?.GetType("LabFusion.Network.NetworkInfo");
            _playerIdManagerType = _fusionAssembly?.GetType("LabFusion.Player.PlayerIDManager");
            _localAvatarType = _fusionAssembly?.GetType("LabFusion.Player.LocalAvatar");
            _rigDataType = _fusionAssembly?.GetType("LabFusion.Data.RigData");
            _playerSenderType = _fusionAssembly?.GetType("LabFusion.Senders.PlayerSender");
        }
        catch
        {
            // Any failure clears all fields, so no partly resolved set of types is kept.
            _fusionAssembly = null;
            _networkInfoType = null;
            _playerIdManagerType = null;
            _localAvatarType = null;
            _rigDataType = null;
            _playerSenderType = null;
        }
    }

    /// <summary>
    /// A missing property or a non-bool value reads as false.
    /// </summary>
    private static bool ReadStaticBool(Type? type, string property) => ReadStaticProperty(type, property) is bool value && value;

    private static object? ReadStaticProperty(Type? type, string property)
    {
        // Only public static properties are read here, unlike ReadStaticMember.
        try { return type?.GetProperty(property, BindingFlags.Public | BindingFlags.Static)?.GetValue(null); }
        catch { return null; }
    }

    private static object? ReadStaticMember(Type? type, string name)
    {
        try
        {
            // Tries a property first, then a field of the same name. A property that returns null
            // also falls through to the field lookup.
            return type?.GetProperty(name, BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic)?.GetValue(null)
                ?? type?.GetField(name, BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic)?.GetValue(null);
        }
        catch { return null; }
    }
}
