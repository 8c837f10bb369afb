// Stands in for the mod.io sharing mod that the multiplayer session uses to share avatar packs:
// subscriptions kept in memory, install checks read from the pallets installed under the mods
// folder (each pack folder's modinfo.json and pallet manifests), each player's announced avatar
// pack, its settings and its mod lists. Nothing is downloaded; actions are printed.
using System.Text.Json.Nodes;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow.Warehouse;
using LabFusion;
using LabFusion.Entities;
using LabFusion.Player;
using MelonLoader;
using ModIoModNetworker.Ui;

[assembly: MelonInfo(typeof(ModioModNetworker.MainClass), "ModIo Mod Networker", "1.0.0", "stand-in")]

namespace ModioModNetworker
{
    public sealed class ModInfo
    {
        public string numericalId;
        public string modId;
        public string modName;
        public string author;
        public string version;
        public bool mature;

        internal static ModInfo Read(string path)
        {
            try
            {
                var json = JsonNode.Parse(File.ReadAllText(path));
                return new ModInfo
                {
                    numericalId = json?["numericalId"]?.ToString(),
                    modId = json?["modId"]?.ToString(),
                    modName = json?["modName"]?.ToString(),
                    author = json?["author"]?.ToString(),
                    version = json?["version"]?.ToString(),
                    mature = json?["mature"]?.GetValue<bool>() == true,
                };
            }
            catch (Exception exception) when (exception is IOException or System.Text.Json.JsonException or InvalidOperationException)
            {
                return null;
            }
        }
    }

    public sealed class InstalledModInfo
    {
        public string palletBarcode;
        public ModInfo ModInfo;
        public string directory;
    }

    public class MainClass : MelonMod
    {
        private static string _modsDirectory;

        // The folder whose sub-folders hold the installed pallets: the warehouse's unless the host sets one.
        public static string ModsDirectory
        {
            get => _modsDirectory ?? AssetWarehouse.Instance.ModsDirectory;
            set => _modsDirectory = value;
        }

        public static bool handlingInstalled;
        public static bool refreshInstalledModsRequested;
        public static bool warehouseReloadRequested;
        public static List<InstalledModInfo> InstalledModInfos = new();
        public static HashSet<string> subscribedModIoNumericalIds = new();
        private static readonly List<ModInfo> Received = new();

        // The host of the session runs this mod too, so it can serve what peers ask for.
        public static bool confirmedHostHasIt => LabFusion.Network.NetworkInfo.HasServer;

        public override void OnInitializeMelon()
        {
            Page.Root.CreatePage("ModIo Mod Networker", new UnityEngine.Color(0.2f, 0.6f, 1f));
            RequestInstallCheck(0f);
        }

        // Checks run at once; the delay the caller asks for only coalesces bursts in a live game.
        public static void RequestInstallCheck(float delay)
        {
            refreshInstalledModsRequested = true;
            handlingInstalled = true;
            try
            {
                var pallets = new List<InstalledModInfo>();
                var listings = new List<ModListing>();
                if (Directory.Exists(ModsDirectory))
                {
                    foreach (var folder in Directory.GetDirectories(ModsDirectory).Order(StringComparer.OrdinalIgnoreCase))
                    {
                        var info = ModInfo.Read(Path.Combine(folder, "modinfo.json"));
                        var barcodes = Directory.GetFiles(folder, "*.json")
                            .Where(file => Path.GetFileName(file).Equals("pallet.json", StringComparison.OrdinalIgnoreCase)
                                           || file.EndsWith(".pallet.json", StringComparison.OrdinalIgnoreCase))
                            .Select(ReadPalletBarcode).Where(barcode => !string.IsNullOrEmpty(barcode)).ToList();
                        if (barcodes.Count == 0)
                            continue;
                        pallets.AddRange(barcodes.Select(barcode => new InstalledModInfo { palletBarcode = barcode, ModInfo = info, directory = folder }));
                        listings.Add(new ModListing(info?.modName ?? Path.GetFileName(folder), info,
                            Directory.EnumerateFiles(folder, "*.dll", SearchOption.AllDirectories).Any()));
                    }
                }
                InstalledModInfos = pallets;
                NetworkerMenuController.totalInstalled = listings;
                Console.WriteLine($"[Networker] install check: {pallets.Count} pallets in {listings.Count} mods");
                ModlistMessage.Announce();
            }
            finally
            {
                handlingInstalled = false;
                refreshInstalledModsRequested = false;
            }
        }

        public static void PopulateSubscriptions()
        {
            var infos = subscribedModIoNumericalIds.Select(id =>
                    Received.FirstOrDefault(info => info.numericalId == id)
                    ?? InstalledModInfos.FirstOrDefault(installed => installed.ModInfo?.numericalId == id)?.ModInfo
                    ?? new ModInfo { numericalId = id })
                .Concat(Received.Where(info => !subscribedModIoNumericalIds.Contains(info.numericalId)))
                .Where(info => info.mature == false || NetworkerMenuController.ShowMature.value)
                .Take(NetworkerMenuController.MaxListed.value);
            NetworkerMenuController.modIoRetrieved = infos.Select(info => new ModListing(info.modName ?? "mod.io #" + info.numericalId, info, false)).ToList();
            Console.WriteLine($"[Networker] {subscribedModIoNumericalIds.Count} subscriptions, {NetworkerMenuController.modIoRetrieved.Count} mods listed");
        }

        public static void ReceiveSubModInfo(ModInfo info)
        {
            if (string.IsNullOrEmpty(info?.numericalId))
                return;
            Received.RemoveAll(known => known.numericalId == info.numericalId);
            Received.Add(info);
            PopulateSubscriptions();
        }

        private static string ReadPalletBarcode(string path)
        {
            try
            {
                var root = JsonNode.Parse(File.ReadAllText(path));
                var reference = root?["root"]?["ref"]?.ToString() ?? "1";
                return root?["objects"]?[reference]?["barcode"]?.ToString()?.Trim();
            }
            catch (Exception exception) when (exception is IOException or System.Text.Json.JsonException or InvalidOperationException)
            {
                return null;
            }
        }
    }

    public static class ModFileManager
    {
        public static bool isDownloading;
        public static object activeDownloadQueueElement;

        public static void Subscribe(string numericalId)
        {
            if (!long.TryParse(numericalId, out _))
                throw new ArgumentException($"'{numericalId}' is not a mod.io id.");
            if (MainClass.subscribedModIoNumericalIds.Add(numericalId))
                Console.WriteLine($"[Networker] subscribed to mod.io #{numericalId}");
        }

        public static void UnSubscribe(string numericalId)
        {
            if (MainClass.subscribedModIoNumericalIds.Remove(numericalId))
                Console.WriteLine($"[Networker] unsubscribed from mod.io #{numericalId}");
        }

        public static void QueueTrending(int count, string language) =>
            Console.WriteLine($"[Networker] trending request for {count} mods ({language}) queued; offline, nothing is fetched");
    }

    // Which pack each player's current avatar comes from, as the players announce it.
    public static class ModlistMessage
    {
        public static Dictionary<PlayerID, ModInfo> avatarMods = new();

        static ModlistMessage()
        {
            FusionSession.Changed += Announce;
            Announce();
        }

        internal static void Announce()
        {
            var announced = new Dictionary<PlayerID, ModInfo>();
            foreach (var player in NetworkPlayer.Players)
            {
                var barcode = player.AvatarSetter.AvatarBarcode;
                var pack = barcode == null ? null : MainClass.InstalledModInfos.FirstOrDefault(installed =>
                    installed.ModInfo != null && barcode.StartsWith(installed.palletBarcode + ".", StringComparison.OrdinalIgnoreCase));
                if (pack == null)
                    continue;
                announced[player.PlayerID] = pack.ModInfo;
                if (avatarMods.GetValueOrDefault(player.PlayerID)?.numericalId != pack.ModInfo.numericalId)
                    Console.WriteLine($"[Networker] player {player.PlayerID} announces avatar pack {pack.ModInfo.modName} (mod.io #{pack.ModInfo.numericalId})");
            }
            avatarMods = announced;
        }
    }
}

namespace ModioModNetworker.Utilities
{
    public static class NetworkPlayerUtilities
    {
        public static List<NetworkPlayer> GetAllNetworkPlayers() => NetworkPlayer.Players.ToList();
    }
}

namespace ModIoModNetworker.Ui
{
    using ModioModNetworker;

    public sealed class SubMod
    {
        public string numericalId;
        public bool IsSubscribed => numericalId != null && MainClass.subscribedModIoNumericalIds.Contains(numericalId);
    }

    public sealed class ModListing
    {
        internal ModListing(string name, ModInfo info, bool dll)
        {
            Name = name;
            DLL = dll;
            subModList = new List<SubMod> { new() { numericalId = info?.numericalId } };
        }

        public string Name { get; }
        public bool DLL { get; }
        public List<SubMod> subModList;
    }

    public sealed class BoolSetting
    {
        public string title;
        public bool value;
        public Action<bool> onChecked;
    }

    public sealed class IntSetting
    {
        public string title;
        public int value;
        public int minValue;
        public int maxValue;
        public int increment;
        public Action<int> onModified;
    }

    public static class NetworkerMenuController
    {
        internal static readonly BoolSetting ShowMature = new() { title = "Show mature mods", onChecked = _ => MainClass.PopulateSubscriptions() };
        internal static readonly IntSetting MaxListed = new() { title = "Mods listed", value = 100, minValue = 10, maxValue = 500, increment = 10, onModified = _ => MainClass.PopulateSubscriptions() };
        private static List<object> settings = new() { ShowMature, MaxListed };
        public static List<ModListing> totalInstalled = new();
        public static List<ModListing> modIoRetrieved = new();
    }
}
