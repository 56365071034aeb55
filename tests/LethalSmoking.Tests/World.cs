/*
 * Boots one game and plug-in per test assembly and gives tests helpers to advance frames, replay
 * launcher commands, clear the world and reach private fields. Everything advances by frames at a
 * fixed 60 per second, so waits are counted in frames rather than real time. Reset followed by
 * Play lets each test start from an empty-handed player with credits to buy.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using UnityEngine;
using Xunit;

namespace LethalSmoking.Tests;

/// <summary>
/// The game and the plug-in in this process, started as the launcher starts a peer (GameSession,
/// then the Chainloader), so rule tests call the plug-in's own code as the game joins it.
/// </summary>
public sealed class World
{
    public World()
    {
        string game = LauncherRun.NewGame(), plugins = Path.Combine(game, "plugins"), own = Path.Combine(plugins, "LethalSmoking");
        Directory.CreateDirectory(own);
        string bin = AppContext.BaseDirectory;
        // Dependencies go straight into plugins, and the plug-in's own DLL and item bundle into
        // its own folder beneath it.
        foreach (string file in new[] { "LethalLib.dll", "LethalCompanyInputUtils.dll" }) File.Copy(Path.Combine(bin, file), Path.Combine(plugins, file));
        foreach (string file in new[] { "LethalSmoking.dll", "landenia.lethalsmoking.items" }) File.Copy(Path.Combine(bin, file), Path.Combine(own, file));
        GameSession.Boot(game);
        Chainloader.Start(plugins, Path.Combine(game, "config"));
        // An assembly whose name ends in ClientTests joins as a peer; any other assembly hosts.
        if (typeof(World).Assembly.GetName().Name!.EndsWith("ClientTests")) GameSession.Join();
        else GameSession.Host();
        Frames(2);
    }

    public static void Frames(int count) { for (int i = 0; i < count; i++) EngineLoop.Frame(); }
    /// <summary>
    /// Seconds become frames at 60 per second, rounded: wait 0.2 is 12 frames.
    /// </summary>
    public static void Wait(float seconds) => Frames((int)Math.Round(seconds * 60));

    /// <summary>Plays launcher commands (without wait and click) with a frame after each.</summary>
    public static void Play(string script)
    {
        // Commands must be separated by exactly a semicolon and a space; each is followed by one
        // more frame, so wait 0.2 takes 13 frames in all.
        foreach (string command in script.Split("; "))
        {
            // A click is sent as down, one frame, then up.
            if (command.StartsWith("wait ")) Wait(float.Parse(command[5..], System.Globalization.CultureInfo.InvariantCulture));
            else if (command == "click") { GameSession.Run("down"); Frames(1); GameSession.Run("up"); }
            else GameSession.Run(command);
            Frames(1);
        }
    }

    /// <summary>Takes away every spawned item and session and empties the local player's hands.</summary>
    public static void Reset()
    {
        // ToArray takes a snapshot because despawning changes the spawned set; player objects are
        // kept.
        foreach (var network in Unity.Netcode.NetworkManager.Singleton.SpawnManager.SpawnedObjects.Values.ToArray())
            if (!network.GetComponent<PlayerControllerB>()) network.Despawn();
        PlayerControllerB player = Player;
        Array.Clear(player.ItemSlots);
        player.currentlyHeldObjectServer = player.currentlyHeldObject = null;
        player.isHoldingObject = player.inSpecialMenu = false;
        player.currentItemSlot = 0;
        player.carryWeight = 1;
        // Gives the terminal 1000 credits so that a test's buy command has credits to spend.
        Find<Terminal>().groupCredits = 1000;
        Frames(2);
    }

    public static PlayerControllerB Player => GameNetworkManager.Instance.localPlayerController;
    /// <summary>
    /// Returns the last match when several objects of the type exist, and throws if there are none.
    /// </summary>
    public static T Find<T>() where T : UnityEngine.Object => UnityEngine.Object.FindObjectsOfType<T>().Last();
    public static T Get<T>(object target, string field) =>
        (T)target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)!.GetValue(target)!;
    public static void Set(object target, string field, object value) =>
        target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)!.SetValue(target, value);
}

/// <summary>
/// Every test class marked with the World collection shares the one World instance, and xUnit runs
/// those classes one after another rather than in parallel.
/// </summary>
[CollectionDefinition("World")]
public sealed class WorldCollection : ICollectionFixture<World> { }
