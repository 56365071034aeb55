// Stand-in for the game executable with its mod loader: lays out the game folder, runs each peer
// (the host, and a client once one joins) in its own load context, loads the plug-ins through the
// Chainloader, loads the ship scene, then plays the commands read from standard input.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.Loader;

internal static class Program
{
    private static Peer host, client;

    private static int Main()
    {
        // Code that a peer loads from bytes resolves its references through the default context;
        // they are sent on to the peer that is running.
        AssemblyLoadContext.Default.Resolving += (_, name) => AssemblyLoadContext.CurrentContextualReflectionContext is Peer peer
            ? peer.LoadFromAssemblyName(name) : null;
        string gameDir = Environment.GetEnvironmentVariable("LS_GAME_DIR") ?? Path.Combine(AppContext.BaseDirectory, "Game");
        host = Peer.Start("host", gameDir, null);
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith('#')) continue;
            Console.WriteLine("> " + line);
            if (line == "quit") break;
            Run(line, gameDir);
        }
        return 0;
    }

    private static void Run(string line, string gameDir)
    {
        string[] words = line.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        switch (words[0])
        {
            case "wait":
                // Each second of a wait becomes a fixed 60 frames, run on every peer in turn, so
                // time here advances by frame count and not by real time as it does in the game.
                int frames = (int)Math.Round(double.Parse(words[1], CultureInfo.InvariantCulture) * 60);
                for (int i = 0; i < frames; i++) Step();
                return;
            case "join" when client == null:
                client = Peer.Start("client", Path.Combine(gameDir, "Client"), "client| ");
                for (int i = 0; i < 120 && !client.Connected; i++) Step();
                Console.WriteLine(client.Connected ? "Client joined" : "Client could not join");
                return;
            case "click":
                Console.Write(Indent(host.Run("down"), ""));
                Step();
                Console.Write(Indent(host.Run("up"), ""));
                break;
            case "client" when client != null && words.Length > 1 && words[1] == "click":
                Console.Write(Indent(client.Run("down"), "client| "));
                Step();
                Console.Write(Indent(client.Run("up"), "client| "));
                break;
            case "client" when client != null && words.Length > 1:
                Console.Write(Indent(client.Run(words[1]), "client| "));
                if (words[1] == "leave") { Carry(client, host); client = null; }
                break;
            default:
                Console.Write(Indent(host.Run(line), ""));
                break;
        }
        Step();
    }

    private static string Indent(string text, string prefix)
    {
        if (string.IsNullOrEmpty(text)) return string.Empty;
        return prefix + text.TrimEnd('\n').Replace("\n", "\n" + prefix) + "\n";
    }

    /// <summary>One frame on each peer, with the packets carried between them after each.</summary>
    private static void Step()
    {
        host.Frame();
        Carry(host, client);
        if (client == null) return;
        client.Frame();
        Carry(client, host);
    }

    private static void Carry(Peer from, Peer to)
    {
        foreach ((ulong _, byte[] data) in from.TakeOutgoing()) to?.Deliver(data);
    }

    private sealed class Peer : AssemblyLoadContext
    {
        private readonly string[] folders;
        private Type session, loop, network;

        private Peer(string name, string[] folders) : base(name) { this.folders = folders; }

        /// <summary>Lays out a game folder, boots the game in a new context and loads the plug-ins.</summary>
        internal static Peer Start(string name, string gameDir, string prefix)
        {
            string managed = Path.Combine(gameDir, "Managed"), core = Path.Combine(gameDir, "BepInEx", "core");
            string plugins = Path.Combine(gameDir, "BepInEx", "plugins"), config = Path.Combine(gameDir, "BepInEx", "config");
            string own = Path.Combine(plugins, "LethalSmoking");
            foreach (string folder in new[] { managed, core, plugins, config, own }) Directory.CreateDirectory(folder);
            Copy(managed, "UnityEngine.dll", "Assembly-CSharp.dll");
            Copy(core, "BepInEx.dll", "0Harmony.dll");
            Copy(plugins, "LethalLib.dll", "LethalCompanyInputUtils.dll");
            Copy(own, "LethalSmoking.dll", "landenia.lethalsmoking.items");
            var peer = new Peer(name, new[] { managed, core, plugins, own });
            Assembly engine = peer.LoadFromAssemblyName(new AssemblyName("UnityEngine"));
            Assembly game = peer.LoadFromAssemblyName(new AssemblyName("Assembly-CSharp"));
            Assembly loader = peer.LoadFromAssemblyName(new AssemblyName("BepInEx"));
            peer.loop = engine.GetType("UnityEngine.EngineLoop", true);
            peer.network = engine.GetType("Unity.Netcode.NetworkManager", true);
            peer.session = game.GetType("GameSession", true);
            Action<string> output = prefix == null ? Console.WriteLine : text => Console.WriteLine(prefix + text);
            peer.loop.GetField("Output").SetValue(null, output);
            peer.Call(peer.session, "Boot", gameDir);
            peer.Call(loader.GetType("BepInEx.Bootstrap.Chainloader", true), "Start", plugins, config);
            peer.Call(peer.session, prefix == null ? "Host" : "Join");
            return peer;
        }

        private static void Copy(string folder, params string[] files)
        {
            foreach (string file in files) File.Copy(Path.Combine(AppContext.BaseDirectory, file), Path.Combine(folder, file), true);
        }

        protected override Assembly Load(AssemblyName name)
        {
            foreach (string folder in folders)
            {
                string path = Path.Combine(folder, name.Name + ".dll");
                if (File.Exists(path)) return LoadFromAssemblyPath(path);
            }
            return null;
        }

        private object Call(Type type, string method, params object[] arguments)
        {
            // Loads and emitted code inside the peer resolve in its own context, as in its own process.
            using ContextualReflectionScope scope = EnterContextualReflection();
            try { return type.GetMethod(method, BindingFlags.Public | BindingFlags.Static).Invoke(null, arguments); }
            catch (TargetInvocationException error) { throw error.InnerException ?? error; }
        }

        internal bool Connected => (bool)session.GetProperty("Connected").GetValue(null);
        internal string Run(string line) => (string)Call(session, "Run", line);
        internal void Frame() => Call(loop, "Frame");
        internal (ulong To, byte[] Data)[] TakeOutgoing() => ((ulong, byte[])[])Call(network, "TakeOutgoing");
        internal void Deliver(byte[] data) => Call(network, "Deliver", data);
    }
}
