/*
 * Connects a portal feature to Fusion multiplayer. It shares the portal pair's state with clients,
 * searches for and joins public lobbies, drives a multi-step server switch, starts level travel
 * and opens Fusion's own menu. Portal data travels as module messages whose first byte is a
 * command (state, remove or snapshot request) followed by a JSON or integer body. Most public
 * entry points call EnsureRegistered first, which registers the module and handler once and makes
 * a client ask the host for a snapshot once per session. While hosting, the class keeps the last
 * published state so it can answer snapshot requests, and the network entity IDs of the marker
 * beacons it spawned.
 */
using System;
using System.Buffers.Binary;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using TeldeTec.Interaction;
using TeldeTec.Compatibility;
using LabFusion.Data;
using LabFusion.Entities;
using LabFusion.Marrow;
using LabFusion.Marrow.Patching;
using LabFusion.Menu;
using LabFusion.Network;
using LabFusion.RPC;
using LabFusion.SDK.Lobbies;
using LabFusion.SDK.Modules;
using LabFusion.Player;
using LabFusion.Scene;
using MelonLoader;
using UnityEngine;

namespace TeldeTec.Mod;

/// <summary>
/// Shares portal state over Fusion's module-message transport so late joiners and later changes
/// stay in sync. Only the host publishes or removes the shared portal.
/// </summary>
internal static class FusionPortalBridge
{
    /// <summary>
    /// Property names match without regard to case, and public fields are serialized too, so a
    /// field-based PortalLinkState round-trips.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true, IncludeFields = true };
    /// <summary>
    /// The first byte of every portal payload, read back in Receive to pick the handler.
    /// </summary>
    private const byte StateCommand = 1;
    private const byte RemoveCommand = 2;
    private const byte SnapshotCommand = 3;
    /// <summary>
    /// Receivers passed in by Attach, Publish and Remove; the last caller wins, and Receive invokes
    /// them for host messages.
    /// </summary>
    private static Action<PortalLinkState> _onState;
    private static Action<int> _onRemove;
    /// <summary>
    /// Last state this host published, re-sent when a client asks for a snapshot. It is null when
    /// nothing is published or after Remove, and the beacon code compares its Generation to drop
    /// stale spawns.
    /// </summary>
    private static PortalLinkState _hostState;
    /// <summary>
    /// Normalized destination code of the switch in progress; empty means no switch, and
    /// TickServerSwitch returns early in that case.
    /// </summary>
    private static string _pendingServerSwitchCode = string.Empty;
    /// <summary>
    /// Set once the module and message handler are registered, so registration happens a single
    /// time.
    /// </summary>
    private static bool _registered;
    /// <summary>
    /// Limits the snapshot request to one per ready session; EnsureRegistered clears it whenever
    /// the session is not ready.
    /// </summary>
    private static bool _snapshotRequested;

    /// <summary>
    /// Calling this also registers the module and may send the client's snapshot request.
    /// </summary>
    public static bool IsConnected
    {
        get
        {
            EnsureRegistered();
            return IsSessionReady;
        }
    }

    // Fusion reports a session as connected while its lobby handshake is still in flight. Expose
    // that intermediate state to the portal controller without presenting it as a finished switch.
    public static bool IsServerSwitchPending => ServerSwitch.Active;
    /// <summary>
    /// Set while a Fusion login started by a server search is in progress, so an overlapping search
    /// waits for it instead of calling LogIn again.
    /// </summary>
    private static bool _loginRequested;
    private static readonly FusionServerSwitchCoordinator ServerSwitch = new();
    /// <summary>
    /// Keeps the "restored network layer" message to one log line per switch, although the login is
    /// retried on each tick.
    /// </summary>
    private static bool _pendingServerSwitchLoginLogged;

    // A session is ready once Fusion has a server and this player either hosts it or has a local
    // player ID - never infer ownership from LocalID alone while connecting.
    private static bool IsSessionReady =>
        NetworkInfo.HasServer && (NetworkInfo.IsHost || PlayerIDManager.LocalID != null);

    /// <summary>
    /// With no server this returns true, so a solo player counts as the owner; in a session it
    /// follows Fusion's host flag.
    /// </summary>
    public static bool IsHost
    {
        get
        {
            EnsureRegistered();
            return !NetworkInfo.HasServer || NetworkInfo.IsHost;
        }
    }

    /// <summary>
    /// Stores the callbacks that Receive invokes for incoming state and removal messages.
    /// </summary>
    public static void Attach(Action<PortalLinkState> stateReceiver, Action<int> removeReceiver)
    {
        _onState = stateReceiver;
        _onRemove = removeReceiver;
        EnsureRegistered();
    }

    /// <summary>
    /// The receiver is stored even when nothing is sent, so a client that calls this still gets
    /// later host updates. Only a ready host broadcasts, and it sends to clients only, so the
    /// host's own Receive never sees its state.
    /// </summary>
    public static void Publish(PortalLinkState state, Action<PortalLinkState> receiver)
    {
        EnsureRegistered();
        _onState = receiver;
        if (!IsSessionReady) return; // preserve the local portal pair while Fusion is connecting
        if (!NetworkInfo.IsHost) return; // only the server-owned portal may mutate shared state
        // Stored before the beacons are spawned, because ShowCompatibilityBeacons checks this
        // generation against the state it is given.
        _hostState = state;
        byte[] body = JsonSerializer.SerializeToUtf8Bytes(state, JsonOptions);
        Broadcast(StateCommand, body);
        ShowCompatibilityBeacons(state);
    }

    /// <summary>
    /// Like Publish, but it clears the host's saved state, so later snapshot requests get no reply.
    /// </summary>
    public static void Remove(int generation, Action<int> receiver)
    {
        EnsureRegistered();
        _onRemove = receiver;
        if (!IsSessionReady || !NetworkInfo.IsHost) return;
        _hostState = null;
        // Four bytes, so the full payload is five bytes, the exact length Receive requires for a
        // remove command.
        byte[] body = BitConverter.GetBytes(generation);
        Broadcast(RemoveCommand, body);
        RemoveCompatibilityBeacons();
    }

    /// <summary>
    /// Barcodes that are empty or whitespace are ignored; the actual travel runs as a coroutine so
    /// it can wait across frames.
    /// </summary>
    public static void LoadLevel(string barcode, string loadingBarcode, bool leaveLobby, MelonLogger.Instance log)
    {
        if (string.IsNullOrWhiteSpace(barcode))
        {
            return;
        }

        // A null loading barcode becomes empty, which the routine then passes on as "no loading
        // scene".
        _ = MelonCoroutines.Start(LoadLevelRoutine(barcode, loadingBarcode ?? string.Empty, leaveLobby, log));
    }

    /// <summary>
    /// The result reaches the callback a few frames later, tagged with the caller's generation so
    /// it can tell stale results from fresh ones.
    /// </summary>
    public static void RequestPublicServers(
        int generation,
        Action<int, IReadOnlyList<FusionServerEntry>, string> completed)
    {
        ArgumentNullException.ThrowIfNull(completed);
        _ = MelonCoroutines.Start(RequestPublicServersRoutine(generation, completed));
    }

    /// <summary>
    /// Works in two phases: it makes sure Fusion is logged in (waiting up to 15 seconds), then asks
    /// the matchmaker for lobbies and waits up to 22 seconds for the callback. Every path calls
    /// completed exactly once, with an empty list and a message when it fails.
    /// </summary>
    private static IEnumerator RequestPublicServersRoutine(
        int generation,
        Action<int, IReadOnlyList<FusionServerEntry>, string> completed)
    {
        if (!NetworkLayerManager.LoggedIn || !NetworkInfo.HasLayer)
        {
            // When another search already started the login, this one skips LogIn and only waits
            // below.
            if (!_loginRequested)
            {
                try
                {
                    NetworkLayer layer = NetworkLayerManager.GetTargetLayer();
                    if (layer == null)
                    {
                        completed(
                            generation,
                            Array.Empty<FusionServerEntry>(),
                            "Fusion is installed but no network layer is available");
                        yield break;
                    }

                    // Set before LogIn so that an exception thrown by LogIn is caught and the flag
                    // cleared again.
                    _loginRequested = true;
                    NetworkLayerManager.LogIn(layer);
                }
                catch (Exception exception)
                {
                    _loginRequested = false;
                    completed(
                        generation,
                        Array.Empty<FusionServerEntry>(),
                        Clean(exception.Message, "Fusion login could not start", 96));
                    yield break;
                }
            }

            // Polls once per frame on unscaled real time, so a paused game does not stall the
            // deadline.
            float loginDeadline = Time.realtimeSinceStartup + 15f;
            while ((!NetworkLayerManager.LoggedIn || !NetworkInfo.HasLayer)
                   && Time.realtimeSinceStartup < loginDeadline)
            {
                yield return null;
            }

            if (!NetworkLayerManager.LoggedIn || !NetworkInfo.HasLayer)
            {
                _loginRequested = false;
                completed(
                    generation,
                    Array.Empty<FusionServerEntry>(),
                    "Fusion login timed out - open Fusion once, then refresh");
                yield break;
            }

            // Cleared once login succeeds, so a later search can log in again if the layer is
            // lost.
            _loginRequested = false;
        }

        // The matchmaker callback writes these locals and the coroutine polls requestComplete
        // below. The finally block sets the flag even when building the list throws, in which case
        // requestError carries the cause.
        bool requestComplete = false;
        IReadOnlyList<FusionServerEntry> result = Array.Empty<FusionServerEntry>();
        string requestError = string.Empty;
        string startupError = null;
        try
        {
            IMatchmaker matchmaker = NetworkInfo.Layer.Matchmaker;
            if (matchmaker == null)
            {
                startupError = "Fusion matchmaker is unavailable";
            }
            else
            {
                // Applies the standard matchmaker filters on the request, then the optional and
                // persistent filters again on each returned lobby below.
                matchmaker.RequestLobbies(LobbyFilterManager.CreateMatchmakerFilters(), info =>
                {
                    try
                    {
                        // The cap of 100 limits only the starting capacity; more lobbies can still
                        // be added.
                        var discovered = new List<FusionServerEntry>(Math.Min(info.Lobbies?.Length ?? 0, 100));
                if (info.Lobbies != null) foreach (IMatchmaker.LobbyInfo rawLobby in info.Lobbies)
                {
                    LobbyMetadataInfo lobby = rawLobby.Metadata;
                    LobbyInfo native = lobby.LobbyInfo;
                    // A lobby is listed only if it has lobby info, is open, has a valid code and
                    // passes both filter sets. Private and locked lobbies are dropped, and
                    // friends-only lobbies are kept only when the layer reports their ID as a
                    // friend.
                    if (!ReferenceEquals(native, null)
                        && lobby.HasLobbyOpen
                        && FusionServerEntry.IsValidCode(lobby.LobbyCode)
                        && LobbyFilterManager.CheckOptionalFilters(rawLobby.Lobby, lobby)
                        && LobbyFilterManager.CheckPersistentFilters(rawLobby.Lobby, lobby)
                        && native.Privacy != ServerPrivacy.PRIVATE
                        && native.Privacy != ServerPrivacy.LOCKED
                        && (native.Privacy != ServerPrivacy.FRIENDS_ONLY
                            || NetworkInfo.Layer.IsFriend(native.LobbyID)))
                    {
                        // Guards against bad counts: a lobby reporting MaxPlayers 0 and
                        // PlayerCount 5 gets max 1 and count 1, and is then marked full because
                        // count >= max.
                        int max = Math.Max(1, native.MaxPlayers);
                        int count = Math.Clamp(native.PlayerCount, 0, max);
                        // Null players are skipped, each text field is cleaned to a bounded
                        // length, and no more players than max are kept.
                        FusionServerPlayer[] visiblePlayers = native.PlayerList?.Players?
                            .Where(player => !ReferenceEquals(player, null))
                            .Select(player => new FusionServerPlayer(
                                Clean(player.Username, "Player", 32),
                                Clean(player.PermissionLevel.ToString(), "Player", 20),
                                Clean(player.AvatarTitle, "Unknown avatar", 48),
                                player.AvatarModID,
                                player.PlatformID))
                            .Take(max)
                            .ToArray()
                            ?? Array.Empty<FusionServerPlayer>();
                        // Drops blank names and case-insensitive duplicates, so "Sam" and "sam"
                        // appear once.
                        string[] names = visiblePlayers
                            .Select(player => player.Name)
                            .Where(name => !string.IsNullOrWhiteSpace(name))
                            .Distinct(StringComparer.OrdinalIgnoreCase)
                            .Take(max)
                            .ToArray()
                            ?? Array.Empty<string>();
                        string host = Clean(native.LobbyHostName, "Unknown host", 40);
                        // An unnamed lobby is shown under its host, for example host "Ana" gives
                        // "Ana's Server".
                        string visibleName = string.IsNullOrWhiteSpace(native.LobbyName)
                            ? $"{host}'s Server"
                            : Clean(native.LobbyName, $"{host}'s Server", 48);
                        // The code is trimmed and upper-cased here, so the duplicate check and the
                        // later joins work on one spelling.
                        var entry = new FusionServerEntry(
                            lobby.LobbyCode.Trim().ToUpperInvariant(),
                            visibleName,
                            host,
                            Clean(native.LevelTitle, "Unknown level", 48),
                            count,
                            max,
                            lobby.Full || count >= max,
                            lobby.ClientHasLevel,
                            native.LevelModID,
                            native.LevelBarcode ?? string.Empty,
                            Clean(native.GamemodeTitle, "Sandbox", 36),
                            native.LobbyVersion?.ToString() ?? string.Empty,
                            Clean(native.LobbyDescription, string.Empty, 240),
                            names,
                            visiblePlayers,
                            ParseLobbyId(native.LobbyID));
                        // The first lobby with a given code is kept and later ones with the same
                        // code, ignoring case, are skipped; entries failing their own IsValid
                        // check are dropped.
                        if (entry.IsValid && discovered.All(value =>
                                !value.Code.Equals(entry.Code, StringComparison.OrdinalIgnoreCase)))
                        {
                            discovered.Add(entry);
                        }
                    }
                }

                // Larger Players values come first, with ties ordered by name ignoring case; for
                // example 8 players sorts before 3, and two lobbies with 5 each sort
                // alphabetically.
                discovered.Sort((left, right) =>
                {
                    int byPopulation = right.Players.CompareTo(left.Players);
                    return byPopulation != 0
                        ? byPopulation
                        : string.Compare(left.Name, right.Name, StringComparison.OrdinalIgnoreCase);
                });
                        result = discovered;
                    }
                    catch (Exception exception)
                    {
                        requestError = Clean(exception.Message, "Fusion returned an invalid lobby list", 96);
                    }
                    finally
                    {
                        requestComplete = true;
                    }
                });
            }
        }
        catch (Exception exception)
        {
            startupError = Clean(exception.Message, "Could not request Fusion lobbies", 96);
        }

        if (startupError != null)
        {
            completed(generation, Array.Empty<FusionServerEntry>(), startupError);
            yield break;
        }

        // A second wait that starts only after the request was issued, separate from the login
        // wait.
        float deadline = Time.realtimeSinceStartup + 22f;
        while (!requestComplete && Time.realtimeSinceStartup < deadline)
        {
            yield return null;
        }

        if (!requestComplete)
        {
            completed(
                generation,
                Array.Empty<FusionServerEntry>(),
                "Fusion server search timed out - touch refresh to retry");
            yield break;
        }

        // On success requestError is empty; if the callback threw, result is still the empty list
        // and the message explains why.
        completed(generation, result, requestError);
    }

    /// <summary>
    /// A plain join with no switch tracking: nothing is recorded for TickServerSwitch, and any
    /// failure is logged and reported as false.
    /// </summary>
    public static bool JoinServer(string code, MelonLogger.Instance log)
    {
        if (!FusionServerEntry.TryNormalizeCode(code, out string normalized))
        {
            return false;
        }

        try
        {
            if (!NetworkInfo.HasLayer)
            {
                log.Warning("QuavaDor could not join the selected server because Fusion has no active network layer.");
                return false;
            }

            // Deliberately never disconnect first or retain a pending state.
            NetworkHelper.JoinServerByCode(normalized);
            log.Msg("QuavaDor handed the selected room to Fusion's fresh native join-by-code flow.");
            return true;
        }
        catch (Exception exception)
        {
            log.Error($"QuavaDor could not join the selected Fusion server: {exception}");
            return false;
        }
    }

    /// <summary>
    /// Starts a switch that TickServerSwitch finishes on later frames. It joins by lobby ID when a
    /// nonzero one is given and the layer accepts it, and otherwise joins by code. Returns false
    /// for an invalid code or when starting throws.
    /// </summary>
    public static bool BeginServerSwitch(string code, MelonLogger.Instance log, ulong lobbyId = 0)
    {
        if (!FusionServerEntry.TryNormalizeCode(code, out string normalized))
        {
            return false;
        }

        try
        {
            // Recorded before joining, so TickServerSwitch has the destination to compare against
            // once the join begins.
            _pendingServerSwitchCode = normalized;
            _pendingServerSwitchLoginLogged = false;
            // Zero means no known lobby ID, so the code resolver is used; ParseLobbyId also yields
            // zero for IDs that do not parse.
            bool joinedExactLobby = lobbyId != 0 && TryJoinLobbyId(lobbyId);
            if (!joinedExactLobby)
            {
                NetworkHelper.JoinServerByCode(normalized);
            }

            // The coordinator is told a join is already under way and no disconnect was requested,
            // because the join call above has just run.
            ServerSwitch.Begin(Time.unscaledTime, joinAlreadyStarted: true, disconnectAlreadyRequested: false);
            log.Msg(joinedExactLobby
                ? "QuavaDor handed the portal directly to Fusion's active lobby connection."
                : "QuavaDor asked Fusion to resolve and switch to the portal destination natively.");
            return true;
        }
        catch (Exception exception)
        {
            // Clearing the code and cancelling keeps TickServerSwitch from acting on a switch that
            // never started.
            _pendingServerSwitchCode = string.Empty;
            ServerSwitch.Cancel();
            log.Error($"QuavaDor could not begin the Fusion server switch: {exception}");
            return false;
        }
    }

    // Drives a pending portal server switch: restores Fusion's target network layer, leaves the
    // previous lobby, requests the destination, and finishes once the destination lobby is joined
    // with a registered local player.
    public static void TickServerSwitch(MelonLogger.Instance log)
    {
        if (string.IsNullOrWhiteSpace(_pendingServerSwitchCode) || !ServerSwitch.Active)
        {
            return;
        }

        // Copied up front because the completion and timeout branches clear the field.
        string destination = _pendingServerSwitchCode;
        FusionServerEntry current = NetworkInfo.HasLayer ? GetCurrentServer() : null;
        // The destination counts as reached only when the current lobby code matches, ignoring
        // case, and a local player ID exists, so a half-finished connection to the right lobby
        // does not count yet.
        bool exactLobby = current is not null
                          && current.Code.Equals(destination, StringComparison.OrdinalIgnoreCase)
                          && PlayerIDManager.LocalID != null;
        // The coordinator decides the next step from elapsed unscaled time and the current layer,
        // server and lobby state; each branch below carries out one action and then returns.
        FusionServerSwitchAction action = ServerSwitch.Evaluate(
            Time.unscaledTime,
            exactLobby,
            NetworkInfo.HasLayer,
            NetworkInfo.HasServer);
        if (action == FusionServerSwitchAction.Completed)
        {
            _pendingServerSwitchCode = string.Empty;
            _pendingServerSwitchLoginLogged = false;
            log.Msg("QuavaDor portal confirmed the destination Fusion lobby is connected.");
            return;
        }
        if (action == FusionServerSwitchAction.TimedOut)
        {
            log.Warning("QuavaDor portal server switch timed out before Fusion confirmed the destination lobby.");
            _pendingServerSwitchCode = string.Empty;
            _pendingServerSwitchLoginLogged = false;
            return;
        }
        if (action == FusionServerSwitchAction.RestoreNetworkLayer)
        {
            try
            {
                NetworkLayer layer = NetworkLayerManager.GetTargetLayer();
                if (layer != null)
                {
                    NetworkLayerManager.LogIn(layer);
                    // RestoreNetworkLayer may be returned on many ticks. The message is logged once per
                    // switch, while login is retried each time.
                    if (!_pendingServerSwitchLoginLogged)
                    {
                        _pendingServerSwitchLoginLogged = true;
                        log.Msg("QuavaDor portal restored Fusion's network layer for the destination lobby.");
                    }
                }
            }
            catch (Exception exception)
            {
                log.Error($"QuavaDor portal could not restore Fusion networking: {exception}");
            }

            return;
        }

        // Any action other than RestoreNetworkLayer resets the log flag, so a later layer loss is
        // reported again.
        _pendingServerSwitchLoginLogged = false;
        if (action == FusionServerSwitchAction.Disconnect)
        {
            try
            {
                NetworkHelper.Disconnect("Completing QuavaDor portal server switch");
            }
            catch (Exception exception)
            {
                log.Error($"QuavaDor portal could not leave the previous Fusion lobby: {exception}");
            }

            return;
        }

        if (action == FusionServerSwitchAction.JoinDestination)
        {
            try
            {
                NetworkHelper.JoinServerByCode(destination);
                // JoinAttempts counts the join requests the coordinator has issued; the first gets
                // the normal message and any later one the fallback message.
                log.Msg(ServerSwitch.JoinAttempts == 1
                    ? "QuavaDor portal requested the destination Fusion lobby."
                    : "QuavaDor portal used its single guarded Fusion join fallback.");
            }
            catch (Exception exception)
            {
                log.Error($"QuavaDor portal destination fallback failed: {exception}");
            }
        }
    }

    /// <summary>
    /// Builds an entry for the lobby this player is in, or returns null when the session is not
    /// ready, lobby info is missing or anything throws.
    /// </summary>
    public static FusionServerEntry GetCurrentServer()
    {
        EnsureRegistered();
        if (!IsSessionReady)
        {
            return null;
        }

        try
        {
            LobbyInfo lobby = LobbyInfoManager.LobbyInfo;
            if (ReferenceEquals(lobby, null))
            {
                return null;
            }

            int max = Math.Max(1, lobby.MaxPlayers);
            FusionServerPlayer[] visiblePlayers = lobby.PlayerList?.Players?
                                                      .Where(player => !ReferenceEquals(player, null))
                                                      .Select(player => new FusionServerPlayer(
                                                          Clean(player.Username, "Player", 32),
                                                          Clean(player.PermissionLevel.ToString(), "Player", 20),
                                                          Clean(player.AvatarTitle, "Unknown avatar", 48),
                                                          player.AvatarModID,
                                                          player.PlatformID))
                                                      .Take(max)
                                                      .ToArray()
                                                  ?? Array.Empty<FusionServerPlayer>();
            // Uses the lobby's code, else Fusion's server code, else "LOCAL", limited to 16
            // characters and upper-cased; any result that fails the code check becomes "LOCAL".
            string code = Clean(lobby.LobbyCode, NetworkHelper.GetServerCode() ?? "LOCAL", 16).ToUpperInvariant();
            if (!FusionServerEntry.IsValidCode(code))
            {
                code = "LOCAL";
            }

            // Full is always false and the level flag always true here, because the player is
            // already inside this lobby; no lobby ID is supplied.
            return new FusionServerEntry(
                code,
                Clean(lobby.LobbyName, "Fusion Lobby", 48),
                Clean(lobby.LobbyHostName, "Unknown host", 40),
                Clean(lobby.LevelTitle, "Unknown level", 48),
                Math.Clamp(lobby.PlayerCount, 0, max),
                max,
                false,
                true,
                lobby.LevelModID,
                lobby.LevelBarcode ?? string.Empty,
                Clean(lobby.GamemodeTitle, "Sandbox", 36),
                lobby.LobbyVersion?.ToString() ?? string.Empty,
                Clean(lobby.LobbyDescription, string.Empty, 240),
                visiblePlayers.Select(player => player.Name).ToArray(),
                visiblePlayers);
        }
        catch
        {
            return null;
        }
    }


    /// <summary>
    /// Returns false without acting when there is no server, and true once Fusion's disconnect has
    /// been requested.
    /// </summary>
    public static bool Disconnect(MelonLogger.Instance log)
    {
        try
        {
            if (!NetworkInfo.HasServer) return false;
            NetworkHelper.Disconnect("Disconnected from QuavaDorOS");
            log.Msg("QuavaDor handed disconnect to Fusion's native network layer.");
            return true;
        }
        catch (Exception exception)
        {
            log.Error($"QuavaDor could not disconnect from Fusion: {exception}");
            return false;
        }
    }

    /// <summary>
    /// Opens the game's preferences menu first, then calls Fusion's non-public menu handler by
    /// reflection. It returns true only when the menu object is active afterwards.
    /// </summary>
    public static bool OpenNativeFusionMenu(bool useLeftController, MelonLogger.Instance log)
    {
        try
        {
            // Fusion's menu page must already exist before it can be opened.
            if (MenuCreator.MenuPageIndex < 0 || MenuCreator.MenuGameObject == null)
            {
                return false;
            }

            if (!NativeMenuHostBridge.TryOpenPreferences(useLeftController, out string openError))
            {
                log.Warning($"QuavaDor could not activate BONELAB's menu for Fusion: {openError}");
                return false;
            }

            // Looked up by name as a non-public static method; if it cannot be found the method
            // returns false and nothing is invoked.
            MethodInfo handler = typeof(MenuCreator).GetMethod(
                "OnMenuButtonClicked",
                BindingFlags.Static | BindingFlags.NonPublic);
            if (handler == null)
            {
                return false;
            }

            handler.Invoke(null, null);
            // Checked again after the call, because the handler can run and still leave the menu
            // hidden.
            if (MenuCreator.MenuGameObject == null || !MenuCreator.MenuGameObject.activeInHierarchy)
            {
                return false;
            }

            // Re-center the opened menu in front of the player after Fusion's own layout.
            _ = MelonCoroutines.Start(NativeMenuHostBridge.RecenterInFrontRoutine());
            log.Msg("QuavaDor opened Fusion's native full menu for advanced features.");
            return true;
        }
        catch (Exception exception)
        {
            log.Error($"QuavaDor could not open Fusion's native menu: {exception}");
            return false;
        }
    }

    /// <summary>
    /// Reads any ID type through its string form: "76561198000000000" parses, while null or
    /// non-numeric text gives 0, which callers treat as "no ID".
    /// </summary>
    private static ulong ParseLobbyId(object value)
    {
        if (value == null)
        {
            return 0;
        }

        return ulong.TryParse(value.ToString(), out ulong parsed) ? parsed : 0;
    }

    /// <summary>
    /// Joins by numeric lobby ID through reflection. It uses the first public one-parameter
    /// JoinServer method on the current layer, and returns false whenever a needed member or value
    /// is missing. Exceptions from the final call reach BeginServerSwitch, which catches them.
    /// </summary>
    private static bool TryJoinLobbyId(ulong lobbyId)
    {
        NetworkLayer layer = NetworkInfo.Layer;
        if (layer == null || lobbyId == 0)
        {
            return false;
        }

        // The layer's JoinServer takes a lobby ID wrapper; convert through the wrapper's public
        // implicit numeric operator. Any missing member lets the caller fall back to the code resolver.
        MethodInfo joinMethod = layer.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public)
            .FirstOrDefault(method => method.Name == "JoinServer" && method.GetParameters().Length == 1);
        if (joinMethod == null)
        {
            return false;
        }

        // The parameter type of that overload is taken as the wrapper type to build.
        Type lobbyIdType = joinMethod.GetParameters()[0].ParameterType;
        // Only an implicit conversion from ulong that returns the wrapper type itself is accepted.
        MethodInfo implicitNumeric = lobbyIdType.GetMethods(BindingFlags.Public | BindingFlags.Static)
            .FirstOrDefault(method => method.Name == "op_Implicit"
                                      && method.ReturnType == lobbyIdType
                                      && method.GetParameters()?.Length == 1
                                      && method.GetParameters()[0].ParameterType == typeof(ulong));
        if (implicitNumeric == null)
        {
            return false;
        }

        // Static operator, so the target is null and the ID is the only argument.
        object convertedLobbyId = implicitNumeric.Invoke(null, new object[] { lobbyId });
        if (convertedLobbyId == null)
        {
            return false;
        }

        joinMethod.Invoke(layer, new[] { convertedLobbyId });
        return true;
    }

    /// <summary>
    /// Shared sanitizer for text shown to players. Blank input takes the fallback, which is then
    /// filtered and truncated like any other value.
    /// </summary>
    private static string Clean(string value, string fallback, int maximum)
    {
        string cleaned = string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
        // Control characters are removed rather than replaced, so "Lobby\tOne" becomes "LobbyOne".
        cleaned = new string(cleaned.Where(character => !char.IsControl(character)).ToArray());
        // Cuts to the first maximum characters, for example a 60-character name with maximum 48
        // keeps 48.
        return cleaned.Length <= maximum ? cleaned : cleaned[..maximum];
    }

    /// <summary>
    /// Waits 0.55 seconds, may take a non-host client out of its lobby, then starts the level load
    /// with Fusion's scene-streaming patches turned off for that call.
    /// </summary>
    private static IEnumerator LoadLevelRoutine(
        string barcode,
        string loadingBarcode,
        bool leaveLobby,
        MelonLogger.Instance log)
    {
        // Give the gate animation a moment before leaving the current world.
        float animationDeadline = Time.realtimeSinceStartup + 0.55f;
        while (Time.realtimeSinceStartup < animationDeadline)
        {
            yield return null;
        }

        // Only non-host clients in a server leave; a host or solo player loads straight away, and
        // for a host the log names it as Fusion's host travel.
        if (leaveLobby && NetworkInfo.HasServer && !NetworkInfo.IsHost)
        {
            try
            {
                // A non-host client leaves the lobby first so it can travel on its own.
                NetworkHelper.Disconnect("Traveling through a QuavaDor World Gate");
            }
            catch (Exception exception)
            {
                log.Error($"QuavaDor World Gate could not leave the Fusion lobby: {exception}");
                yield break;
            }

            // Waits up to 2 seconds for the server to go away and then loads whether or not it
            // did.
            float disconnectDeadline = Time.realtimeSinceStartup + 2f;
            while (NetworkInfo.HasServer && Time.realtimeSinceStartup < disconnectDeadline)
            {
                yield return null;
            }
        }

        try
        {
            // Cleared before loading so the new scene is not held in Fusion's purgatory state.
            NetworkSceneManager.Purgatory = false;
            // The load below is not routed through Fusion's patched streamer; the finally block
            // turns the patches back on even if Load throws.
            SceneStreamerPatches.IgnorePatches = true;
            try
            {
                // An empty loading barcode means no loading scene is passed.
                var loadingSceneBarcode = string.IsNullOrWhiteSpace(loadingBarcode)
                    ? null
                    : new Il2CppSLZ.Marrow.Warehouse.Barcode(loadingBarcode);
                Il2CppSLZ.Marrow.SceneStreaming.SceneStreamer.Load(
                    new Il2CppSLZ.Marrow.Warehouse.Barcode(barcode),
                    loadingSceneBarcode);
            }
            finally
            {
                SceneStreamerPatches.IgnorePatches = false;
            }

            // The message reflects the path taken: solo travel after leaving, host travel, or
            // plain travel.
            log.Msg(leaveLobby
                ? "QuavaDor World Gate disconnected the client and started solo level travel."
                : NetworkInfo.HasServer && NetworkInfo.IsHost
                    ? "QuavaDor World Gate started Fusion's native host level travel."
                    : "QuavaDor World Gate started native level travel.");
        }
        catch (Exception exception)
        {
            log.Error($"QuavaDor World Gate could not start level travel: {exception}");
        }
    }

    // Fusion invokes this for every received portal module message.
    internal static void Receive(ReceivedMessage message)
    {
        try
        {
            // Payloads are one command byte followed by the body; empty ones and those over 32768
            // bytes are dropped before any parsing.
            byte[] body = message.Bytes;
            if (body == null || body.Length < 1 || body.Length > 32768)
            {
                return;
            }

            byte command = body[0];
            // Snapshot requests are handled before the sender check, since they come from clients.
            // A host with saved state answers by broadcasting it to every client, not only to the
            // one that asked.
            if (command == SnapshotCommand)
            {
                if (NetworkInfo.IsHost && _hostState != null)
                {
                    Broadcast(StateCommand, JsonSerializer.SerializeToUtf8Bytes(_hostState, JsonOptions));
                }
                return;
            }

            // Clients accept portal state only from the host.
            if (NetworkInfo.IsHost || message.Sender.HasValue && message.Sender.Value != 0)
            {
                return;
            }

            // Skips the command byte and parses the rest as JSON; the callback runs only for a
            // non-null state that passes its own IsValid check.
            if (command == StateCommand)
            {
                var state = JsonSerializer.Deserialize<PortalLinkState>(body.AsSpan(1), JsonOptions);
                if (state?.IsValid == true)
                {
                    _onState?.Invoke(state);
                }
            }
            else if (command == RemoveCommand && body.Length == 5)
            {
                // Reads the generation from bytes 1 to 4, the same four bytes Remove wrote.
                _onRemove?.Invoke(BitConverter.ToInt32(body, 1));
            }
        }
        catch
        {
            // A malformed message should leave the receiving portal unchanged.
        }
    }

    /// <summary>
    /// Runs on most public calls, so registration happens on first use and the snapshot request
    /// goes out as soon as a client session becomes ready.
    /// </summary>
    private static void EnsureRegistered()
    {
        if (!_registered)
        {
            ModuleManager.RegisterModule<QuavaDorFusionModule>();
            ModuleMessageManager.RegisterHandler<QuavaDorPortalMessage>();
            _registered = true;
        }

        // A client that has just become ready asks the host once for the current portal, which
        // lets a late joiner see a portal published before it arrived.
        if (IsSessionReady && !NetworkInfo.IsHost && !_snapshotRequested)
        {
            _snapshotRequested = true;
            SendToServer(SnapshotCommand, Array.Empty<byte>());
        }
        // Clearing the flag while no session is ready makes the next session request its own
        // snapshot.
        if (!IsSessionReady)
        {
            _snapshotRequested = false;
        }
    }

    /// <summary>
    /// Routed to clients on the reliable channel; the message is disposed once it has been sent.
    /// </summary>
    private static void Broadcast(byte command, byte[] body)
    {
        using var message = CreateMessage(command, body, new MessageRoute(RelayType.ToClients, NetworkChannel.Reliable));
        MessageSender.BroadcastMessage(NetworkChannel.Reliable, message);
    }

    /// <summary>
    /// Used only for the snapshot request, which the host handles in Receive.
    /// </summary>
    private static void SendToServer(byte command, byte[] body)
    {
        using var message = CreateMessage(command, body, new MessageRoute(RelayType.ToServer, NetworkChannel.Reliable));
        MessageSender.SendToServer(NetworkChannel.Reliable, message);
    }

    /// <summary>
    /// Lays out the payload as the command byte followed by the body; with an empty body the
    /// payload is the single command byte.
    /// </summary>
    private static NetMessage CreateMessage(byte command, byte[] body, MessageRoute route)
    {
        byte[] payload = new byte[body.Length + 1];
        payload[0] = command;
        if (body.Length > 0)
        {
            System.Buffer.BlockCopy(body, 0, payload, 1, body.Length);
        }
        return NetMessage.ModuleCreate(typeof(QuavaDorPortalMessage), new ArraySegment<byte>(payload), route);
    }

    /// <summary>
    /// Entity IDs of beacons this host spawned, usually one for the entrance and one for the exit;
    /// RemoveCompatibilityBeacons despawns and clears them.
    /// </summary>
    private static readonly List<ushort> CompatibilityBeaconIds = new(2);

    /// <summary>
    /// Replaces any previous beacons with markers at the entrance and, when there is one, the exit.
    /// Any exception is swallowed, so the portal state already broadcast still applies.
    /// </summary>
    private static void ShowCompatibilityBeacons(PortalLinkState state)
    {
        // Only the host spawns the shared beacons.
        if (!IsSessionReady || !NetworkInfo.IsHost) return;
        // Old beacons go first so beacons from two generations never remain together.
        RemoveCompatibilityBeacons();
        try
        {
            var reference = FusionSpawnableReferences.LaserCursorReference;
            if (reference == null)
            {
                return;
            }

            var spawnable = new Il2CppSLZ.Marrow.Data.Spawnable { crateRef = reference };
            // Stops when the crate reference is not a valid spawnable or when a newer state
            // replaced this one before spawning began.
            if (!spawnable.IsValid() || _hostState?.Generation != state.Generation)
            {
                return;
            }

            // Spawning completes in a callback, so IDs are recorded there rather than here.
            SpawnCompatibilityBeacon(spawnable, state.Entrance, state.Generation);
            if (state.Exit is { } exit)
            {
                SpawnCompatibilityBeacon(spawnable, exit, state.Generation);
            }
        }
        catch
        {
            // A host may have no installed Laser Cursor crate; the portal data is still applied.
        }
    }

    /// <summary>
    /// Requests a networked spawn at the endpoint's position and rotation, copied field by field
    /// into Unity types.
    /// </summary>
    private static void SpawnCompatibilityBeacon(
        Il2CppSLZ.Marrow.Data.Spawnable spawnable,
        PortalEndpoint endpoint,
        int generation)
    {
        NetworkAssetSpawner.Spawn(new NetworkAssetSpawner.SpawnRequestInfo
        {
            Spawnable = spawnable,
            Position = new Vector3(endpoint.Position.X, endpoint.Position.Y, endpoint.Position.Z),
            Rotation = new Quaternion(
                endpoint.Rotation.X,
                endpoint.Rotation.Y,
                endpoint.Rotation.Z,
                endpoint.Rotation.W),
            SpawnEffect = true,
            SpawnSource = EntitySource.Mod,
            SpawnCallback = callback =>
            {
                if (callback.Entity != null)
                {
                    // By the time the spawn completes a newer state may be published or the portal
                    // removed; such a beacon is despawned at once and never recorded.
                    if (_hostState?.Generation != generation)
                    {
                        NetworkAssetSpawner.Despawn(new NetworkAssetSpawner.DespawnRequestInfo
                        {
                            EntityID = callback.Entity.ID,
                            DespawnEffect = true
                        });
                        return;
                    }

                    // Recorded only for the current generation, so a later removal cleans it up.
                    CompatibilityBeaconIds.Add(callback.Entity.ID);
                }

                if (callback.Spawned != null)
                {
                    // Shrinks the spawned object to 35% of its size, which runs even when no
                    // network entity was reported.
                    callback.Spawned.transform.localScale = Vector3.one * 0.35f;
                }
            }
        });
    }

    /// <summary>
    /// Each despawn has its own try, so one missing entity does not stop the rest.
    /// </summary>
    private static void RemoveCompatibilityBeacons()
    {
        for (int index = 0; index < CompatibilityBeaconIds.Count; index++)
        {
            try
            {
                NetworkAssetSpawner.Despawn(new NetworkAssetSpawner.DespawnRequestInfo
                {
                    EntityID = CompatibilityBeaconIds[index],
                    DespawnEffect = true
                });
            }
            catch
            {
                // A beacon may already have been removed by blast, level travel, or disconnect.
            }
        }
        // Cleared even when despawns failed, so stale IDs are never retried.
        CompatibilityBeaconIds.Clear();
    }
}
