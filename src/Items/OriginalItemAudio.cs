/*
 * Borrows stock game sounds for the mod's items once StartOfRound.Start has run. Install stores
 * the pack item and patches Start with the Bind postfix. Bind copies the walkie-talkie's grab,
 * throw and drop sounds onto the pack. It also fills the static properties for the paper page-turn
 * clips and the cigarette grab and drop clips.
 */
using BepInEx.Logging;
using HarmonyLib;
using LethalSmoking.Configuration;
using UnityEngine;

namespace LethalSmoking.Items;

internal static class OriginalItemAudio
{
    private static Item pack; private static ManualLogSource log;
    internal static AudioClip PaperOpen { get; private set; }
    internal static AudioClip PaperClose { get; private set; }
    internal static AudioClip CigaretteGrab { get; private set; }
    internal static AudioClip CigaretteDrop { get; private set; }

    internal static void Install(Item packItem, ManualLogSource logger)
    {
        pack = packItem; log = logger;
        new Harmony("ralreria.lethalsmoking.item-audio")
            .Patch(AccessTools.DeclaredMethod(typeof(StartOfRound), "Start"), postfix: new(typeof(OriginalItemAudio), nameof(Bind)));
    }

    private static void Bind(StartOfRound __instance)
    {
        var registry = __instance.allItemsList?.itemsList;
        if (registry == null) return;
        // Matched by id 7 and a WalkieTalkie component on its prefab; if nothing matches or no
        // pack was given, the pack keeps its own sounds.
        var walkie = registry.Find(item => item && item.itemId == 7 && item.spawnPrefab && item.spawnPrefab.GetComponent<WalkieTalkie>());
        if (walkie && pack)
        {
            pack.grabSFX = walkie.grabSFX; pack.throwSFX = walkie.throwSFX; pack.dropSFX = walkie.dropSFX;
        }
        var toiletPaper = registry.Find(item => item && string.Equals(item.itemName, "Toilet paper", System.StringComparison.OrdinalIgnoreCase));
        // FindObjectsOfTypeAll also returns loaded clips not used in the scene; any name not found
        // leaves its property null.
        var clips = Resources.FindObjectsOfTypeAll<AudioClip>();
        PaperOpen = Named(clips, "PaperTurn1"); PaperClose = Named(clips, "PaperTurn2");
        // The toilet paper item's own clip wins; the name search is only a fallback.
        CigaretteGrab = toiletPaper && toiletPaper.grabSFX ? toiletPaper.grabSFX : Named(clips, "GrabToiletPaper");
        CigaretteDrop = toiletPaper && toiletPaper.dropSFX ? toiletPaper.dropSFX : Named(clips, "DropToiletPaper");
        if (Settings.DiagnosticLogging)
            log.LogInfo("[LethalSmoking] PHASE62_STOCK_AUDIO walkie=" + Label(pack.grabSFX) + "/" + Label(pack.throwSFX)
                + "/" + Label(pack.dropSFX) + " paper=" + Label(PaperOpen) + "/" + Label(PaperClose)
                + " cigarette=" + Label(CigaretteGrab) + "/" + Label(CigaretteDrop));
    }

    private static AudioClip Named(AudioClip[] clips, string name) => System.Array.Find(clips, clip => clip && clip.name == name);
    private static string Label(AudioClip clip) => clip ? clip.name : "none";
}
