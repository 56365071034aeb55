/*
 * Builds the tip and smoke meshes and materials once, on the first Ready call that finds both HDRP
 * shaders; every property stays null until then, so callers must get true from Ready before using
 * them. Both meshes come from Cylinder, a ten-sided tube with optional end caps.
 */
using UnityEngine;

namespace LethalSmoking.Smoking;

/// <summary>
/// Meshes and materials of the burning tip and the smoke, made once in code from the game's shaders.
/// The segment meshes span y 0..1 with radius 1, so a segment's scale sets its radius and length.
/// </summary>
internal static class SmokingResources
{
    /// <summary>
    /// Each ring has 10 vertices, 36 degrees apart.
    /// </summary>
    private const int Sides = 10;
    internal static Mesh AshShape { get; private set; }
    internal static Mesh BandShape { get; private set; }
    internal static Material Ash { get; private set; }
    internal static Material Char { get; private set; }
    internal static Material Ember { get; private set; }
    internal static Material Smoke { get; private set; }
    internal static Material SmokeFilament { get; private set; }

    /// <summary>False until the game's shaders can be found; the resources are made on the first true.</summary>
    internal static bool Ready()
    {
        // Ember stands for the whole set, since all resources are made in one pass; if it were
        // destroyed, the whole set would be made again.
        if (Ember) return true;
        Shader lit = Shader.Find("HDRP/Lit"), unlit = Shader.Find("HDRP/Unlit");
        // Without either shader nothing is made, and a later call tries again.
        if (!lit || !unlit) return false;
        AshShape = Cylinder("Ash segment", true);
        BandShape = Cylinder("Burn band", false);
        Ash = Make(lit, "Ash", "_BaseColor", new Color(.62f, .6f, .57f));
        Char = Make(lit, "Char", "_BaseColor", new Color(.08f, .07f, .06f));
        Ember = Make(unlit, "Ember", "_UnlitColor", new Color(.23f, .058f, .008f));
        Smoke = Make(unlit, "Smoke", "_UnlitColor", new Color(.85f, .85f, .83f, .35f));
        SmokeFilament = Make(unlit, "Smoke filament", "_UnlitColor", new Color(.85f, .85f, .83f, .5f));
        return true;
    }

    private static Material Make(Shader shader, string name, string colorProperty, Color color)
    {
        var material = new Material(shader) { name = name };
        material.SetColor(colorProperty, color);
        return material;
    }

    private static Mesh Cylinder(string name, bool capped)
    {
        // Vertices 0 to 9 form the bottom ring and 10 to 19 the top ring; capped meshes add the
        // bottom centre at 20 and the top centre at 21. A capped mesh has 22 vertices and 120
        // indices, an open one 20 and 60.
        var vertices = new Vector3[Sides * 2 + (capped ? 2 : 0)];
        var triangles = new int[Sides * 6 + (capped ? Sides * 6 : 0)];
        for (int side = 0; side < Sides; side++)
        {
            // For side 3 the angle is 108 degrees, so the ring point is (sin 108°, 0, cos 108°).
            float angle = side * Mathf.Deg2Rad * 360f / Sides;
            var ring = new Vector3(Mathf.Sin(angle), 0, Mathf.Cos(angle));
            vertices[side] = ring;
            vertices[side + Sides] = ring + Vector3.up;
            int next = (side + 1) % Sides, write = side * 6;
            // Each side quad between two ring points and the two above them is split into two
            // triangles.
            triangles[write] = side; triangles[write + 1] = side + Sides; triangles[write + 2] = next;
            triangles[write + 3] = next; triangles[write + 4] = side + Sides; triangles[write + 5] = next + Sides;
            if (!capped) continue;
            // Cap triangles are written after all 60 side indices; each joins a centre vertex to
            // one ring edge.
            int bottom = Sides * 2, top = bottom + 1, cap = Sides * 6 + side * 6;
            triangles[cap] = bottom; triangles[cap + 1] = side; triangles[cap + 2] = next;
            triangles[cap + 3] = top; triangles[cap + 4] = next + Sides; triangles[cap + 5] = side + Sides;
        }
        if (capped) { vertices[Sides * 2] = Vector3.zero; vertices[Sides * 2 + 1] = Vector3.up; }
        var mesh = new Mesh { name = name, vertices = vertices };
        mesh.SetIndices(triangles, 0, triangles.Length, MeshTopology.Triangles, 0);
        return mesh;
    }
}
