// Stands in for the multiplayer library's players: ids, the networked players with their rigs and
// avatars, the local avatar, the avatar sender and permission levels.
using LabFusion.Data;
using LabFusion.Entities;
using LabFusion.Network;
using LabFusion.Representation;
using LabFusion.Utilities;
using UnityEngine;

namespace LabFusion.Player
{
    public sealed class PlayerID
    {
        internal PlayerID(byte smallId, ulong platformId)
        {
            SmallID = smallId;
            PlatformID = platformId;
        }

        public byte SmallID { get; }
        public ulong PlatformID { get; }
        public bool IsMe => ReferenceEquals(this, PlayerIDManager.LocalID);
        public bool IsHost => SmallID == 0;
        public override string ToString() => SmallID.ToString();
    }

    public static class PlayerIDManager
    {
        public static PlayerID LocalID { get; internal set; }
    }

    public static class LocalAvatar
    {
        // Set while a gamemode forces an avatar; changing avatars is then refused.
        public static string AvatarOverride { get; set; }

        public static string AvatarBarcode => GameAccess.LocalAvatarBarcode();

        public static void SwapAvatarCrate(string barcode)
        {
            if (!string.IsNullOrEmpty(AvatarOverride) && !AvatarOverride.Equals(barcode, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("An avatar override is active.");
            GameAccess.SwapLocalAvatar(barcode, success =>
            {
                if (success && NetworkInfo.HasServer)
                    Senders.PlayerSender.SendPlayerAvatar(RigData.RigAvatarStats, barcode);
                else if (!success)
                    FusionLogger.Log($"avatar swap to {barcode} failed");
            });
        }
    }
}

namespace LabFusion.Data
{
    public sealed record AvatarStats(string Barcode, float Height);

    public static class RigData
    {
        public static string RigAvatarId => GameAccess.LocalAvatarBarcode();

        // Measured from the rig's current avatar while a session is running.
        public static AvatarStats RigAvatarStats =>
            NetworkInfo.HasServer && RigAvatarId is { } barcode ? new AvatarStats(barcode, GameAccess.LocalAvatarHeight()) : null;
    }
}

namespace LabFusion.Senders
{
    public static class PlayerSender
    {
        public static void SendPlayerAvatar(AvatarStats stats, string barcode)
        {
            ArgumentNullException.ThrowIfNull(stats);
            var local = NetworkPlayer.All.FirstOrDefault(player => player.PlayerID.IsMe)
                        ?? throw new InvalidOperationException("No session is running.");
            // Here the avatar is only recorded on the local player and the peer count is printed;
            // nothing reaches the peers. Fusion itself sends the avatar to the other players.
            local.AvatarSetter.AvatarBarcode = barcode;
            FusionLogger.Log($"avatar sent to {NetworkPlayer.All.Count - 1} peers: {barcode} (height {stats.Height:0.00} m)");
            FusionSession.Raise();
        }
    }
}

namespace LabFusion.Entities
{
    using LabFusion.Player;

    public sealed class NetworkPlayer
    {
        internal static readonly List<NetworkPlayer> All = new();
        private GameObject _peerRig;

        internal NetworkPlayer(PlayerID id)
        {
            PlayerID = id;
            AvatarSetter = new AvatarSetter(this);
        }

        public static IReadOnlyList<NetworkPlayer> Players => All;
        public PlayerID PlayerID { get; }
        public string Username { get; internal set; }
        public PermissionLevel PermissionLevel { get; internal set; }
        public RigRefs RigRefs { get; private set; }
        public bool HasRig => RigRefs?.IsValid == true;
        public bool ReceivedPose { get; private set; }
        public AvatarSetter AvatarSetter { get; }

        internal void AttachLocalRig()
        {
            var (rig, head) = GameAccess.LocalRig();
            RigRefs = new RigRefs(rig, head);
            ReceivedPose = true;
            AvatarSetter.AvatarBarcode = GameAccess.LocalAvatarBarcode();
        }

        internal void Pose(Vector3 feet, float headingDegrees)
        {
            if (_peerRig == null)
            {
                var (root, rig, head) = GameAccess.CreatePeerRig($"Fusion Player {PlayerID.SmallID}");
                _peerRig = root;
                RigRefs = new RigRefs(rig, head);
            }
            GameAccess.PosePeerRig(RigRefs.RigManager, feet, headingDegrees);
            ReceivedPose = true;
        }

        internal void Release()
        {
            if (_peerRig != null)
                UnityEngine.Object.Destroy(_peerRig);
            _peerRig = null;
            RigRefs = null;
            ReceivedPose = false;
        }

        internal PlayerInfo Describe() => new()
        {
            Username = Username,
            PermissionLevel = PermissionLevel,
            AvatarTitle = GameAccess.CrateTitle(AvatarSetter.AvatarBarcode) ?? AvatarSetter.AvatarBarcode,
            PlatformID = PlayerID.PlatformID,
            AvatarBarcode = AvatarSetter.AvatarBarcode,
        };
    }

    public sealed class RigRefs
    {
        internal RigRefs(Il2CppSLZ.Marrow.RigManager rig, Transform head)
        {
            RigManager = rig;
            Head = head;
        }

        public Il2CppSLZ.Marrow.RigManager RigManager { get; }
        public Transform Head { get; }
        public bool IsValid => RigManager != null && Head != null;
    }

    public sealed class AvatarSetter
    {
        private readonly NetworkPlayer _owner;

        internal AvatarSetter(NetworkPlayer owner) => _owner = owner;

        public string AvatarBarcode { get; internal set; }

        // Puts the announced avatar on a peer's rig again, once its crate is installed.
        public void SetAvatarDirty()
        {
            if (_owner.PlayerID.IsMe || string.IsNullOrEmpty(AvatarBarcode))
                return;
            bool applied = _owner.RigRefs?.IsValid == true && GameAccess.ApplyPeerAvatar(_owner.RigRefs.RigManager, AvatarBarcode);
            FusionLogger.Log($"player {_owner.PlayerID.SmallID} avatar {AvatarBarcode}: {(applied ? "loaded" : "crate not installed")}");
        }
    }
}

namespace LabFusion.Representation
{
    public enum PermissionLevel { DEFAULT, OPERATOR, OWNER }

    public static class FusionPermissions
    {
        public static void FetchPermissionLevel(ulong platformId, out PermissionLevel level, out Color color)
        {
            level = NetworkPlayer.All.FirstOrDefault(player => player.PlayerID.PlatformID == platformId)?.PermissionLevel
                    ?? PermissionLevel.DEFAULT;
            color = level switch
            {
                PermissionLevel.OWNER => new Color(1f, 0.85f, 0.2f),
                PermissionLevel.OPERATOR => new Color(0.2f, 0.9f, 1f),
                _ => Color.white,
            };
        }
    }
}
