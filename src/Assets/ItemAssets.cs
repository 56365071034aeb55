/*
 * Loads the pack and cigarette prefabs from an asset bundle in the given directory, keeps the
 * pack's shared carton material and its main texture, and builds three hotbar sprites from PNGs
 * embedded in the assembly. The bundle is unloaded with false, so the loaded objects stay alive.
 * ApplyGameShader moves the carton onto HDRP/Lit and rebinds the atlas; until that shader can be
 * found each call returns early, and after one success later calls do nothing.
 */
using System.IO;
using UnityEngine;

namespace LethalSmoking.Assets;

/// <summary>Owns the Unity resources until Company's renderer binds them to HDRP.</summary>
internal sealed class ItemAssets
{
    internal readonly GameObject Pack;
    internal readonly GameObject Cigarette;
    internal readonly Sprite Icon;
    internal readonly Sprite CigaretteIcon;
    internal readonly Sprite CigarettePackIcon;
    /// <summary>
    /// Shared material of the first MeshRenderer under the pack prefab, so the shader swap reaches
    /// every instance that shares it.
    /// </summary>
    private readonly Material carton;
    private readonly Texture atlas;
    /// <summary>
    /// Set only after a successful swap, so calls made before the shader exists can retry later.
    /// </summary>
    private bool shaderApplied;
    internal string AtlasSize => $"{atlas.width}x{atlas.height}";

    internal ItemAssets(string directory)
    {
        string path = Path.Combine(directory, "landenia.lethalsmoking.items");
        AssetBundle bundle = AssetBundle.LoadFromFile(path);
        // A failed load returns null, which Unity's bool conversion treats as false.
        if (!bundle) throw new IOException("Unable to open " + path);
        try
        {
            Pack = Read<GameObject>(bundle, "Pack.prefab");
            Cigarette = Read<GameObject>(bundle, "Cigarette.prefab");
            carton = Pack.GetComponentInChildren<MeshRenderer>().sharedMaterial;
            atlas = carton.mainTexture;
            if (!atlas || !Pack.GetComponent<BoxCollider>())
                throw new InvalidDataException("Missing atlas or pack collider");
            Icon = LoadHotbarIcon("PackHotbar", "CibarettesHotbar");
            CigaretteIcon = LoadHotbarIcon("CigaretteHotbar", "CigaretteHotbar");
            CigarettePackIcon = LoadHotbarIcon("CigarettePackIcon", "CigarettePackIcon");
        }
        finally { bundle.Unload(false); }
    }

    private static Sprite LoadHotbarIcon(string resource, string textureName)
    {
        using Stream source = typeof(ItemAssets).Assembly.GetManifestResourceStream(
            "LethalSmoking." + resource + ".png"
        );
        using MemoryStream buffer = new();
        if (source == null) throw new InvalidDataException("Missing embedded hotbar icon");
        source.CopyTo(buffer);
        // The 2x2 size is replaced by the decoded image size; the second argument marks the
        // texture non-readable after upload.
        Texture2D texture = new(2, 2, TextureFormat.RGBA32, false);
        if (!texture.LoadImage(buffer.ToArray(), true))
        {
            // Destroyed before throwing so a failed decode leaves no texture behind.
            UnityEngine.Object.Destroy(texture);
            throw new InvalidDataException("Invalid hotbar icon");
        }
        texture.name = textureName;
        texture.wrapMode = TextureWrapMode.Clamp;
        texture.filterMode = FilterMode.Point;
        // Sprite covers the whole texture with its pivot at the centre.
        return Sprite.Create(
            texture,
            new Rect(0f, 0f, texture.width, texture.height),
            new Vector2(0.5f, 0.5f)
        );
    }

    private static T Read<T>(AssetBundle bundle, string file) where T : UnityEngine.Object
    {
        // Names are lowercased under the bundle folder, e.g. "Pack.prefab" becomes
        // "assets/lethalsmoking/pack.prefab".
        T asset = bundle.LoadAsset<T>("assets/lethalsmoking/" + file.ToLowerInvariant());
        if (!asset) throw new InvalidDataException("Missing bundle asset: " + file);
        return asset;
    }

    internal void ApplyGameShader()
    {
        if (shaderApplied) return;
        Shader shader = Shader.Find("HDRP/Lit");
        if (!shader) return;
        carton.shader = shader;
        // HDRP/Lit samples _BaseColorMap, so the atlas read at load time is bound again under that
        // name.
        carton.SetTexture("_BaseColorMap", atlas);
        carton.SetColor("_BaseColor", Color.white);
        carton.SetFloat("_Smoothness", 0.15f);
        carton.SetFloat("_Metallic", 0f);
        shaderApplied = true;
    }
}
