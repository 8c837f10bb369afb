// Stands in for the multiplayer library's session, network layer and lobby browser: one local
// session the host program starts as host or joins as a client, peers it adds, and lobbies it
// lists. Nothing goes over a network; changes are printed to the console.
using LabFusion.Entities;
using LabFusion.Network;
using LabFusion.Player;
using LabFusion.Representation;
using LabFusion.SDK.Lobbies;
using LabFusion.Utilities;
using UnityEngine;

namespace LabFusion
{
    public static class FusionVersion
    {
        public const string VersionString = "1.4.0";
        internal static readonly Version Current = Version.Parse(VersionString);
    }

    // The host program's entry points.
    public static class FusionSession
    {
        private static ulong _nextPlatformId = 1001;
        internal const ulong LocalPlatformId = 1000;
        internal static readonly List<LobbyInfo> Lobbies = new();
        internal static LobbyInfo Current;
        internal static bool Hosting;

        // A host's level loads take its clients along, so the lobby shows the new level.
        static FusionSession() => GameAccess.OnLevelLoaded(() =>
        {
            if (!NetworkInfo.IsHost)
                return;
            (Current.LevelBarcode, Current.LevelTitle) = GameAccess.CurrentLevel();
            FusionLogger.Log($"level {Current.LevelTitle} sent to {NetworkPlayer.All.Count - 1} clients");
            Raise();
        });

        public static string LocalName { get; set; } = "Player";

        // Raised after any change of the session, its players or their avatars.
        public static event Action Changed;

        public static LobbyInfo StartHost(string lobbyName = null, int maxPlayers = 8, ServerPrivacy privacy = ServerPrivacy.PUBLIC)
        {
            if (Current != null)
                NetworkHelper.Disconnect("Starting a new server");
            var (levelBarcode, levelTitle) = GameAccess.CurrentLevel();
            Current = new LobbyInfo
            {
                LobbyID = LocalPlatformId,
                LobbyCode = NewCode(),
                LobbyName = string.IsNullOrWhiteSpace(lobbyName) ? $"{LocalName}'s Server" : lobbyName,
                LobbyHostName = LocalName,
                MaxPlayers = Math.Max(1, maxPlayers),
                Privacy = privacy,
                LevelBarcode = levelBarcode,
                LevelTitle = levelTitle,
            };
            Hosting = true;
            AddLocal(0);
            FusionLogger.Log($"hosting '{Current.LobbyName}' (code {Current.LobbyCode}, {privacy}, max {Current.MaxPlayers})");
            Raise();
            return Current;
        }

        public static bool Join(string code)
        {
            NetworkHelper.JoinServerByCode(code);
            return Current != null && Current.LobbyCode.Equals(code?.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        public static void End() => NetworkHelper.Disconnect("Session ended");

        // Adds a peer, or updates the peer with that id: its name, where it stands, its heading and avatar.
        public static NetworkPlayer AddPeer(byte id, string name, Vector3 position, string avatarBarcode,
            float headingDegrees = 0f, PermissionLevel permission = PermissionLevel.DEFAULT)
        {
            if (Current == null)
                throw new InvalidOperationException("Start or join a session before adding peers.");
            if (PlayerIDManager.LocalID.SmallID == id)
                throw new ArgumentException($"Player id {id} is this player.");
            var player = NetworkPlayer.All.FirstOrDefault(candidate => candidate.PlayerID.SmallID == id);
            if (player == null)
            {
                if (Current.PlayerCount >= Current.MaxPlayers)
                    throw new InvalidOperationException($"The server is full ({Current.MaxPlayers} players).");
                player = new NetworkPlayer(new PlayerID(id, _nextPlatformId++));
                NetworkPlayer.All.Add(player);
                FusionLogger.Log($"player {id} '{name}' joined");
            }
            player.Username = string.IsNullOrWhiteSpace(name) ? $"Player {id}" : name.Trim();
            player.PermissionLevel = id == 0 && !Hosting ? PermissionLevel.OWNER : permission;
            player.Pose(position, headingDegrees);
            if (!string.Equals(player.AvatarSetter.AvatarBarcode, avatarBarcode, StringComparison.OrdinalIgnoreCase))
            {
                player.AvatarSetter.AvatarBarcode = avatarBarcode;
                player.AvatarSetter.SetAvatarDirty();
            }
            Raise();
            return player;
        }

        public static bool RemovePeer(byte id)
        {
            var player = NetworkPlayer.All.FirstOrDefault(candidate => candidate.PlayerID.SmallID == id && !candidate.PlayerID.IsMe);
            if (player == null)
                return false;
            if (id == 0 && !Hosting)
            {
                NetworkHelper.Disconnect("The host left");
                return true;
            }
            player.Release();
            NetworkPlayer.All.Remove(player);
            FusionLogger.Log($"player {id} '{player.Username}' left");
            Raise();
            return true;
        }

        // Lists a lobby for the server browser; its host and the named players are in it.
        public static LobbyInfo AddLobby(string code, string name, string hostName, string levelTitle, string levelBarcode,
            int maxPlayers = 8, ServerPrivacy privacy = ServerPrivacy.PUBLIC, params string[] otherPlayers)
        {
            code = code?.Trim().ToUpperInvariant();
            if (string.IsNullOrEmpty(code) || Lobbies.Any(lobby => lobby.LobbyCode == code))
                throw new ArgumentException($"Lobby code '{code}' is empty or already listed.");
            var lobby = new LobbyInfo
            {
                LobbyID = _nextPlatformId++,
                LobbyCode = code,
                LobbyName = name,
                LobbyHostName = hostName,
                LevelTitle = levelTitle,
                LevelBarcode = levelBarcode,
                MaxPlayers = Math.Max(1, maxPlayers),
                Privacy = privacy,
            };
            lobby.PlayerList.Players.Add(new PlayerInfo { Username = hostName, PermissionLevel = PermissionLevel.OWNER, PlatformID = lobby.LobbyID });
            foreach (var player in otherPlayers ?? Array.Empty<string>())
                lobby.PlayerList.Players.Add(new PlayerInfo { Username = player, PlatformID = _nextPlatformId++ });
            Lobbies.Add(lobby);
            return lobby;
        }

        // Hands a module message from a peer to the handler registered under that type name.
        public static bool ReceiveFromPeer(byte sender, string handlerName, byte[] bytes) =>
            MessageSender.DeliverFromPeer(sender, handlerName, bytes);

        internal static void JoinLobby(LobbyInfo lobby)
        {
            if (Current != null)
                NetworkHelper.Disconnect("Joining another server");
            Current = lobby;
            Hosting = false;
            byte next = 0;
            foreach (var member in lobby.PlayerList.Players.ToArray())
            {
                var player = new NetworkPlayer(new PlayerID(next++, member.PlatformID))
                {
                    Username = member.Username,
                    PermissionLevel = member.PermissionLevel,
                };
                player.AvatarSetter.AvatarBarcode = member.AvatarBarcode;
                NetworkPlayer.All.Add(player);
            }
            AddLocal(next);
            FusionLogger.Log($"joined '{lobby.LobbyName}' (code {lobby.LobbyCode}) as player {next}, {NetworkPlayer.All.Count} players");
            Raise();
        }

        internal static void Leave(string reason)
        {
            foreach (var player in NetworkPlayer.All)
                player.Release();
            NetworkPlayer.All.Clear();
            Current?.PlayerList.Players.RemoveAll(info => info.PlatformID == LocalPlatformId);
            FusionLogger.Log($"left '{Current?.LobbyName}': {reason}");
            Current = null;
            Hosting = false;
            PlayerIDManager.LocalID = null;
            Raise();
        }

        internal static void Raise()
        {
            if (Current != null)
            {
                Current.PlayerList.Players.Clear();
                Current.PlayerList.Players.AddRange(NetworkPlayer.All.Select(player => player.Describe()));
            }
            Changed?.Invoke();
        }

        private static void AddLocal(byte id)
        {
            var local = new NetworkPlayer(new PlayerID(id, LocalPlatformId))
            {
                Username = LocalName,
                PermissionLevel = Hosting ? PermissionLevel.OWNER : PermissionLevel.DEFAULT,
            };
            PlayerIDManager.LocalID = local.PlayerID;
            local.AttachLocalRig();
            NetworkPlayer.All.Add(local);
        }

        private static string NewCode()
        {
            const string letters = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
            return new string(Enumerable.Range(0, 6).Select(_ => letters[System.Random.Shared.Next(letters.Length)]).ToArray());
        }
    }
}

namespace LabFusion.Network
{
    public enum ServerPrivacy { PUBLIC, PRIVATE, FRIENDS_ONLY, LOCKED }

    public static class NetworkInfo
    {
        // Fusion has its target layer logged in once it has started.
        public static NetworkLayer Layer { get; internal set; } = NetworkLayerManager.GetTargetLayer();
        public static bool HasLayer => Layer != null;
        public static bool HasServer => FusionSession.Current != null;
        public static bool IsHost => FusionSession.Current != null && FusionSession.Hosting;
    }

    public static class NetworkLayerManager
    {
        private static readonly NetworkLayer Target = new();

        /// <summary>
        /// This starts true here without any login, while Fusion's layers only report being logged
        /// in after their platform login completes.
        /// </summary>
        public static bool LoggedIn { get; private set; } = true;

        public static NetworkLayer GetTargetLayer() => Target;

        public static void LogIn(NetworkLayer layer)
        {
            if (LoggedIn && NetworkInfo.Layer == layer)
                return;
            NetworkInfo.Layer = layer ?? throw new ArgumentNullException(nameof(layer));
            LoggedIn = true;
            FusionLogger.Log($"logged in as '{FusionSession.LocalName}'");
        }
    }

    // A lobby id as the layer's join call takes it.
    public readonly struct LobbyHandle
    {
        public ulong Value { get; }
        private LobbyHandle(ulong value) => Value = value;
        public static implicit operator LobbyHandle(ulong value) => new(value);
    }

    public class NetworkLayer
    {
        public IMatchmaker Matchmaker { get; } = new LocalMatchmaker();

        // Players whose lobbies marked friends-only are shown in the browser.
        public HashSet<ulong> Friends { get; } = new();

        public bool IsFriend(ulong userId) => Friends.Contains(userId);

        public void JoinServer(LobbyHandle lobbyId)
        {
            var lobby = FusionSession.Lobbies.FirstOrDefault(candidate => candidate.LobbyID == lobbyId.Value);
            if (lobby == null)
                FusionLogger.Log($"no lobby with id {lobbyId.Value}");
            else
                NetworkHelper.Join(lobby);
        }
    }

    public static class NetworkHelper
    {
        public static void JoinServerByCode(string code)
        {
            if (!NetworkInfo.HasLayer)
                throw new InvalidOperationException("No network layer is logged in.");
            code = code?.Trim();
            if (FusionSession.Current != null && FusionSession.Current.LobbyCode.Equals(code, StringComparison.OrdinalIgnoreCase))
                return;
            var lobby = FusionSession.Lobbies.FirstOrDefault(candidate => candidate.LobbyCode.Equals(code, StringComparison.OrdinalIgnoreCase));
            if (lobby == null)
                FusionLogger.Log($"no lobby with code '{code}'");
            else
                Join(lobby);
        }

        internal static void Join(LobbyInfo lobby)
        {
            if (lobby.Privacy == ServerPrivacy.LOCKED)
                FusionLogger.Log($"'{lobby.LobbyName}' is locked");
            else if (lobby.PlayerCount >= lobby.MaxPlayers)
                FusionLogger.Log($"'{lobby.LobbyName}' is full");
            else
                FusionSession.JoinLobby(lobby);
        }

        public static void Disconnect(string reason = null)
        {
            if (NetworkInfo.HasServer)
                FusionSession.Leave(reason ?? "Disconnected");
        }

        public static string GetServerCode() => FusionSession.Current?.LobbyCode;
    }

    public sealed class PlayerInfo
    {
        public string Username { get; set; }
        public PermissionLevel PermissionLevel { get; set; }
        public string AvatarTitle { get; set; }
        public long AvatarModID { get; set; } = -1;
        public ulong PlatformID { get; set; }
        internal string AvatarBarcode { get; set; }
    }

    public sealed class PlayerList
    {
        public List<PlayerInfo> Players { get; } = new();
    }

    public sealed class LobbyInfo
    {
        public ulong LobbyID { get; set; }
        public string LobbyCode { get; set; }
        public string LobbyName { get; set; }
        public string LobbyHostName { get; set; }
        public string LobbyDescription { get; set; } = string.Empty;
        public Version LobbyVersion { get; set; } = FusionVersion.Current;
        public ServerPrivacy Privacy { get; set; }
        public int MaxPlayers { get; set; }
        public int PlayerCount => PlayerList.Players.Count;
        public PlayerList PlayerList { get; } = new();
        public string LevelTitle { get; set; }
        public string LevelBarcode { get; set; }
        public long LevelModID { get; set; } = -1;
        public string GamemodeTitle { get; set; } = "Sandbox";
    }

    public static class LobbyInfoManager
    {
        public static LobbyInfo LobbyInfo => FusionSession.Current;
    }

    public readonly struct LobbyMetadataInfo
    {
        internal LobbyMetadataInfo(LobbyInfo lobby)
        {
            LobbyInfo = lobby;
            LobbyCode = lobby.LobbyCode;
            HasLobbyOpen = lobby.PlayerCount > 0;
            Full = lobby.PlayerCount >= lobby.MaxPlayers;
            ClientHasLevel = !string.IsNullOrWhiteSpace(lobby.LevelBarcode) && GameAccess.HasCrate(lobby.LevelBarcode);
        }

        public LobbyInfo LobbyInfo { get; }
        public string LobbyCode { get; }
        public bool HasLobbyOpen { get; }
        public bool Full { get; }
        public bool ClientHasLevel { get; }
    }

    public sealed record MatchmakerFilters(Version Version);

    public interface IMatchmaker
    {
        void RequestLobbies(MatchmakerFilters filters, Action<MatchmakerCallbackInfo> callback);

        public readonly record struct LobbyInfo(Network.LobbyInfo Lobby, LobbyMetadataInfo Metadata);

        public sealed record MatchmakerCallbackInfo(LobbyInfo[] Lobbies);
    }

    internal sealed class LocalMatchmaker : IMatchmaker
    {
        // Lobbies of another major version are not returned, as a lobby service would filter them.
        public void RequestLobbies(MatchmakerFilters filters, Action<IMatchmaker.MatchmakerCallbackInfo> callback)
        {
            var found = FusionSession.Lobbies
                .Where(lobby => filters == null || lobby.LobbyVersion?.Major == filters.Version.Major)
                .Select(lobby => new IMatchmaker.LobbyInfo(lobby, new LobbyMetadataInfo(lobby)))
                .ToArray();
            FusionLogger.Log($"lobby search: {found.Length} of {FusionSession.Lobbies.Count} listed lobbies");
            // The callback runs before RequestLobbies returns in this stub, whereas Fusion's
            // layers call it later, once the lobby service has answered.
            callback(new IMatchmaker.MatchmakerCallbackInfo(found));
        }
    }
}

namespace LabFusion.SDK.Lobbies
{
    public static class LobbyFilterManager
    {
        public static MatchmakerFilters CreateMatchmakerFilters() => new(FusionVersion.Current);

        // No optional filter (such as hiding full lobbies) is ever set here, so every lobby passes.
        public static bool CheckOptionalFilters(LobbyInfo lobby, LobbyMetadataInfo metadata) => true;

        // A lobby must run the same major and minor version as this player.
        public static bool CheckPersistentFilters(LobbyInfo lobby, LobbyMetadataInfo metadata) =>
            lobby?.LobbyVersion is { } version
            && version.Major == FusionVersion.Current.Major
            && version.Minor == FusionVersion.Current.Minor;
    }
}
