// Stands in for the multiplayer library's module system and message transport: modules and
// message handlers registered by type, messages delivered locally to the handler and printed.
using LabFusion.Extensions;
using LabFusion.Network;
using LabFusion.Player;
using LabFusion.Utilities;

namespace LabFusion.SDK.Modules
{
    public abstract class Module
    {
        public abstract string Name { get; }
        public abstract string Author { get; }
        public abstract Version Version { get; }
        public abstract ConsoleColor Color { get; }
    }

    public static class ModuleManager
    {
        private static readonly Dictionary<Type, Module> Loaded = new();

        public static void RegisterModule<T>() where T : Module, new()
        {
            if (Loaded.ContainsKey(typeof(T)))
                return;
            var module = new T();
            Loaded[typeof(T)] = module;
            FusionLogger.Log($"module loaded: {module.Name} v{module.Version} by {module.Author}", module.Color);
        }
    }

    public abstract class ModuleMessageHandler
    {
        protected abstract void OnHandleMessage(ReceivedMessage message);

        internal void Handle(ReceivedMessage message) => OnHandleMessage(message);
    }

    public static class ModuleMessageManager
    {
        private static readonly Dictionary<Type, ModuleMessageHandler> Handlers = new();

        public static void RegisterHandler<T>() where T : ModuleMessageHandler, new()
        {
            if (Handlers.ContainsKey(typeof(T)))
                return;
            Handlers[typeof(T)] = new T();
            FusionLogger.Log($"message handler registered: {typeof(T).Name}");
        }

        internal static ModuleMessageHandler Find(Type type) => Handlers.GetValueOrDefault(type);

        internal static ModuleMessageHandler Find(string name) =>
            Handlers.FirstOrDefault(pair => pair.Key.Name.Equals(name, StringComparison.OrdinalIgnoreCase)
                                            || pair.Key.FullName == name).Value;
    }
}

namespace LabFusion.Network
{
    using LabFusion.SDK.Modules;

    public enum RelayType { ToServer, ToClients }

    public enum NetworkChannel { Reliable }

    public readonly record struct MessageRoute(RelayType Type, NetworkChannel Channel);

    public sealed class ReceivedMessage
    {
        public byte[] Bytes { get; init; }
        public byte? Sender { get; init; }
    }

    public sealed class NetMessage : IDisposable
    {
        internal Type Handler { get; private set; }
        internal byte[] Bytes { get; private set; }
        internal MessageRoute Route { get; private set; }

        public static NetMessage ModuleCreate(Type handlerType, ArraySegment<byte> data, MessageRoute route)
        {
            if (ModuleMessageManager.Find(handlerType) == null)
                throw new InvalidOperationException($"No module message handler is registered for {handlerType?.Name}.");
            return new NetMessage { Handler = handlerType, Bytes = data.ToArray(), Route = route };
        }

        public void Dispose() => Bytes = null;
    }

    public static class MessageSender
    {
        public static void BroadcastMessage(NetworkChannel channel, NetMessage message)
        {
            // Every player in the session is a client, the host included, so a broadcast is
            // handled here as well as printed for the peers.
            if (!Send(channel, message, "to all clients"))
                return;
            Deliver(message, PlayerIDManager.LocalID.SmallID);
        }

        public static void SendToServer(NetworkChannel channel, NetMessage message)
        {
            if (!Send(channel, message, NetworkInfo.IsHost ? "to the server (this player)" : "to the server (player 0)"))
                return;
            // When this player is a client, the message is only printed and no handler runs for
            // it. Fusion itself would send it on to the host.
            if (NetworkInfo.IsHost)
                Deliver(message, PlayerIDManager.LocalID.SmallID);
        }

        private static bool Send(NetworkChannel channel, NetMessage message, string target)
        {
            if (message?.Bytes == null)
                throw new ObjectDisposedException(nameof(NetMessage));
            if (!NetworkInfo.HasServer || PlayerIDManager.LocalID == null)
            {
                FusionLogger.Log($"message {message.Handler.Name} dropped: no session");
                return false;
            }
            FusionLogger.Log($"message {message.Handler.Name} {channel} {target}: {message.Bytes.Describe(160)}");
            return true;
        }

        private static void Deliver(NetMessage message, byte sender) =>
            ModuleMessageManager.Find(message.Handler)?.Handle(new ReceivedMessage { Bytes = message.Bytes.ToArray(), Sender = sender });

        internal static bool DeliverFromPeer(byte sender, string handlerName, byte[] bytes)
        {
            var handler = ModuleMessageManager.Find(handlerName);
            if (handler == null || !NetworkInfo.HasServer)
                return false;
            FusionLogger.Log($"message {handlerName} from player {sender}: {bytes.Describe(160)}");
            handler.Handle(new ReceivedMessage { Bytes = bytes.ToArray(), Sender = sender });
            return true;
        }
    }
}

namespace LabFusion.Extensions
{
    public static class ByteExtensions
    {
        // Shows a payload as its length, its first byte and the printable text that follows.
        public static string Describe(this byte[] bytes, int maximum)
        {
            if (bytes == null || bytes.Length == 0)
                return "0 bytes";
            var text = new string(System.Text.Encoding.UTF8.GetString(bytes, 1, bytes.Length - 1)
                .Select(character => char.IsControl(character) ? '.' : character).ToArray());
            if (text.Length > maximum)
                text = text[..maximum] + "...";
            return $"{bytes.Length} bytes [{bytes[0]}] {text}";
        }
    }
}

namespace LabFusion.Utilities
{
    public static class FusionLogger
    {
        public static void Log(string message, ConsoleColor? color = null)
        {
            if (color is { } value)
                Console.ForegroundColor = value;
            Console.WriteLine("[Fusion] " + message);
            if (color != null)
                Console.ResetColor();
        }
    }
}
