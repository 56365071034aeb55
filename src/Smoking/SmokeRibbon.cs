/*
 * Draws a smoke trail as a camera-facing ribbon mesh, either from a cigarette tip or from an
 * exhaled breath. Each Track or Breathe call adds samples along the path from the last source
 * position to the new one into a fixed ring buffer. Render then drifts each sample by its age and
 * builds 2 to 4 wavy translucent strips through the drifted points. After Fade, LateUpdate keeps
 * ageing and redrawing the trail until all samples expire, and the next Track starts a fresh
 * trail.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace LethalSmoking.Smoking;

internal sealed class SmokeRibbon : MonoBehaviour
{
    private const int Capacity = 48, Strands = 4, VerticesPerPoint = 2 * Strands;
    private const float Lifetime = 1.72f;
    private readonly Sample[] samples = new Sample[Capacity];
    /// <summary>
    /// Arrays sized Capacity + 1 also hold the live tip, which Render puts ahead of the stored
    /// samples.
    /// </summary>
    private readonly Vector3[] points = new Vector3[Capacity + 1];
    private readonly float[] ages = new float[Capacity + 1], heat = new float[Capacity + 1];
    private readonly Vector3[] vertices = new Vector3[(Capacity + 1) * VerticesPerPoint];
    private readonly Vector2[] uv = new Vector2[(Capacity + 1) * VerticesPerPoint];
    private readonly Color32[] colors = new Color32[(Capacity + 1) * VerticesPerPoint];
    /// <summary>
    /// Each segment between two points takes two triangles, or six indices, per strand.
    /// </summary>
    private readonly int[] indices = new int[Capacity * Strands * 6];
    private float lifetime = Lifetime;
    private int strandCount = Strands;
    private Mesh? mesh;
    private MeshRenderer? display;
    /// <summary>
    /// start and count describe the ring buffer in samples; time is the trail's own clock that
    /// timestamps them.
    /// </summary>
    private int start, count;
    /// <summary>
    /// credit carries the fractional sample left over from the previous frame.
    /// </summary>
    private float time, credit;
    private Vector3 previous, previousVelocity, viewer;
    private bool breath, tracking, fading;

    internal static SmokeRibbon Create(Transform parent, bool breath = false)
    {
        var container = new GameObject(breath ? "Exhale smoke filaments" : "Cigarette smoke filaments");
        container.transform.SetParent(parent, false);
        var ribbon = container.AddComponent<SmokeRibbon>();
        ribbon.breath = breath;

        ribbon.mesh = new Mesh { name = "Cigarette smoke strips" };
        ribbon.mesh.MarkDynamic();
        ribbon.mesh.subMeshCount = 1;
        container.AddComponent<MeshFilter>().sharedMesh = ribbon.mesh;
        ribbon.display = container.AddComponent<MeshRenderer>();
        ribbon.display.sharedMaterial = SmokingResources.SmokeFilament;
        ribbon.display.shadowCastingMode = ShadowCastingMode.Off;
        ribbon.display.receiveShadows = false;
        ribbon.display.enabled = false;
        return ribbon;
    }

    internal void Track(Vector3 tip, Vector3 camera, float warmth, int quality, float dt)
        => TrackSource(tip, camera, Vector3.zero, warmth, quality, dt);

    internal void Breathe(Vector3 origin, Vector3 camera, Vector3 forward, float strength, int quality, float dt)
    {
        // While the trail is being tracked the lifetime only grows, so old smoke is not cut short
        // when strength drops.
        lifetime = Mathf.Max(tracking ? lifetime : 0, Mathf.Lerp(0.85f, 2.42f, strength));
        // The exhale speed ranges from 0.46 to 0.98 by strength and flickers by up to 8 percent.
        float discharge = Mathf.Lerp(0.46f, 0.98f, strength) * (0.92f + 0.08f * Mathf.Sin(time * 19));
        TrackSource(origin, camera, forward * discharge, strength, quality, dt);
    }

    private void TrackSource(Vector3 tip, Vector3 camera, Vector3 velocity, float warmth, int quality, float dt)
    {
        if (mesh == null) return;
        fading = false;
        viewer = camera; strandCount = quality == 0 ? 2 : Strands; time += dt;
        float gap = Vector3.Distance(previous, tip);
        // A new trail, or a jump of more than 1.6 units, clears the buffer so no strip is drawn
        // across the gap.
        if (!tracking || gap > 1.6f) { start = count = 0; credit = 0; Remember(tip, velocity, time, warmth); previous = tip; previousVelocity = velocity; gap = 0; tracking = true; }
        float rate = breath ? 21 + quality * 2 : 24 + quality * 2;
        // The sample count comes from whichever is larger, the time rate or one sample per 0.064
        // units moved, capped at 8. For example, with dt 0.016 and quality 1 on a cigarette, the
        // target is 0.416; with credit 0.7 the total is 1.116, so one sample is added at share (1
        // - 0.7) / 0.416 ≈ 0.72 along the path, and 0.116 carries over.
        float target = Mathf.Min(8, Mathf.Max(dt * rate, gap / 0.064f));
        float total = credit + target;
        int generated = Mathf.FloorToInt(total);
        for (int i = 1; i <= generated; i++) { float share = (i - credit) / target; Remember(Vector3.Lerp(previous, tip, share), Vector3.Lerp(previousVelocity, velocity, share), time - dt * (1 - share), warmth); }
        credit = total - generated; previous = tip; previousVelocity = velocity;
        Render(true, tip, warmth);
    }

    /// <summary>
    /// Tracking is cleared so that the next Track resets the buffer instead of linking to the old
    /// trail.
    /// </summary>
    internal void Fade() { fading = true; tracking = false; }

    internal void Face(Vector3 camera) { viewer = camera; }

    private void LateUpdate()
    {
        // Only a detached, fading trail redraws itself here; while tracked, TrackSource does the
        // rendering.
        if (!fading || count == 0) return;
        time += Time.deltaTime; Render(false, default, 0);
    }

    private void Remember(Vector3 tip, Vector3 velocity, float timestamp, float warmth)
    {
        // When the buffer is full, the oldest sample is dropped to make room.
        if (count == Capacity) { start = (start + 1) % Capacity; count--; }
        samples[(start + count) % Capacity] = new Sample { Position = tip, Velocity = velocity, Time = timestamp, Heat = warmth }; count++;
    }

    private void Render(bool attached, Vector3 tip, float warmth)
    {
        // Samples older than the lifetime are dropped from the oldest end first.
        while (count > 0 && time - samples[start].Time >= lifetime) { start = (start + 1) % Capacity; count--; }
        int output = 0;
        bool branch = breath && attached && warmth > 0.72f;
        if (attached) { points[0] = tip; ages[0] = 0; heat[0] = warmth; output = 1; }
        for (int source = 0; source < count; source++)
        {
            // Samples are walked newest first, so the points run from the tip toward the oldest
            // smoke.
            var sample = samples[(start + count - 1 - source) % Capacity];
            float age = Mathf.Max(0, time - sample.Time);
            // This skips a sample that sits on the tip at the same moment, which would give a
            // zero-length segment.
            if (attached && age < 0.001f && (sample.Position - tip).sqrMagnitude < 0.000001f) continue;
            points[output] = sample.Position + (breath ? ExhaleTravel(sample, age) : EmberTravel(sample.Time, age));
            ages[output] = age; heat[output++] = sample.Heat; branch |= breath && sample.Heat > 0.72f;
        }
        display!.enabled = output >= 2;
        if (!display.enabled) return;
        var bounds = new Bounds(transform.InverseTransformPoint(points[0]), Vector3.one * 0.02f);
        // Full quality normally draws three strands and adds the fourth only for hot breath;
        // quality 0 draws two.
        int strands = strandCount == Strands && !branch ? 3 : strandCount; int write = 0;
        for (int point = 0; point < output; point++)
        {
            Vector3 center = points[point];
            Vector3 along = points[Mathf.Min(point + 1, output - 1)] - points[Mathf.Max(point - 1, 0)];
            // The strip's width axis is perpendicular to both the trail and the view direction, so
            // it faces the camera. A degenerate result falls back to the world right axis.
            Vector3 binormal = Vector3.Cross(along, viewer - center).normalized;
            if (binormal.sqrMagnitude < .5f) binormal = Vector3.right;
            Vector3 normal = Vector3.Cross(along.normalized, binormal);
            float age = ages[point];
            float life = 1 - Mathf.SmoothStep(0, 1, age / lifetime);
            // Alpha also fades over the last four points at the old end; once fading, it fades
            // over the first three as well, hiding the loose head.
            life *= Mathf.SmoothStep(0, 1, (output - 1 - point) / 4f);
            if (fading) life *= Mathf.SmoothStep(0, 1, point / 3f);
            // Breath widens linearly with age and heat. Cigarette smoke widens from 0.0032 to
            // 0.022 between ages 0.16 and 1.05.
            float width = breath ? (0.008f + 0.052f * age) * (1 + 0.93f * heat[point]) : Mathf.Lerp(0.0032f, 0.022f, Mathf.SmoothStep(0, 1, Mathf.InverseLerp(0.16f, 1.05f, age)));
            float lift = breath ? Mathf.SmoothStep(0, 1, age * 3) : 0.38f * Mathf.SmoothStep(0, 1, Mathf.InverseLerp(0.25f, 1.2f, age));
            float birth = time - age;
            for (int strand = 0; strand < strands; strand++)
            {
                float wave = strand * 2.16f + birth * (0.42f + strand * 0.12f) + age * (2.7f + 0.9f * strand);
                float across = Mathf.Sin(wave) * 0.67f + Mathf.Sin(wave * 1.73f + 2) * 0.33f;
                float vertical = Mathf.Cos(wave + age * 4.6f);
                float dissolve = Mathf.PerlinNoise(birth * 0.92f + strand * 3.71f, age * 1.96f + 2);
                float half = width * (1 - .15f * strand) * (.82f + .18f * vertical) * (.7f + .6f * dissolve);
                Vector3 offset = transform.InverseTransformPoint(center + lift * width * (
                    (binormal * (across * (1.04f + strand * 0.36f)) + normal * (vertical * 0.65f))));
                int vertex = point * VerticesPerPoint + strand * 2;
                float strandLife = strand < 3 ? 1f : Mathf.SmoothStep(0, 1, Mathf.InverseLerp(.72f, 1, heat[point]));
                float loss = breath ? 1f : Mathf.Lerp(1f, .36f, heat[point]);
                // Alpha multiplies the age fade, the fourth strand's heat gate, heat loss on
                // cigarette smoke, a per-strand falloff and noise breakup below a dissolve value
                // of about 0.71.
                float alpha = life * strandLife * loss * (1f - .18f * strand) * Mathf.SmoothStep(0, 1, Mathf.InverseLerp(.32f, 1f, dissolve * 1.4f));
                WriteStrip(vertex, offset, transform.InverseTransformVector((binormal + normal * ((breath ? .38f : lift * .46f) * vertical)) * half),
                    birth * (.12f + .036f * strand) - age * (.52f + .13f * strand) + strand * .33f + dissolve * .24f,
                    alpha);
                bounds.Encapsulate(vertices[vertex]); bounds.Encapsulate(vertices[vertex + 1]);
                if (point + 1 == output) continue;
                // The vertex stride per point is always Strands * 2, even when fewer strands are
                // drawn.
                int next = vertex + Strands * 2;
                indices[write++] = vertex; indices[write++] = next; indices[write++] = vertex + 1;
                indices[write++] = vertex + 1; indices[write++] = next; indices[write++] = next + 1;
            }
        }
        mesh!.vertices = vertices; mesh.uv = uv; mesh.colors32 = colors;
        mesh.SetIndices(indices, 0, write, MeshTopology.Triangles, 0, false);
        mesh.bounds = bounds;
    }

    private static Vector3 EmberTravel(float birth, float age)
    {
        // Sideways drift is at most 0.012 on each axis, while rise grows with age; at age 1 the
        // smoke has risen 0.30.
        float drift = 0.024f * Mathf.SmoothStep(0, 1, Mathf.InverseLerp(0.18f, 1.45f, age));
        float sideways = Mathf.PerlinNoise(birth * 0.49f + 2.3f, age * 0.81f + 3.8f) - 0.5f;
        float depth = Mathf.PerlinNoise(birth * 0.43f + 8.1f, age * 0.73f + 6.2f) - 0.5f;
        float rise = age * (0.22f + 0.08f * age);
        return new Vector3(drift * sideways, rise, drift * depth);
    }

    private static Vector3 ExhaleTravel(Sample sample, float age)
    {
        float breeze = Mathf.Sin(sample.Time * 6.1f + age * 3.8f) + 0.34f * Mathf.Sin(sample.Time * 9.3f - age * 4.6f);
        float turbulence = Mathf.Cos(sample.Time * 8.2f + age * 4.7f) + 0.27f * Mathf.Cos(sample.Time * 4.7f - age * 5.2f);
        float drift = age * (0.11f + 0.10f * sample.Heat);
        // The exhale velocity is damped over time; at age 1 the jet has carried it 1 / 1.42 ≈ 0.70
        // times its velocity.
        Vector3 jet = sample.Velocity * (age / (1 + 0.42f * age));
        return jet + new Vector3(breeze * drift, 0.083f * age + (0.12f + 0.025f * turbulence) * age * age, turbulence * drift);
    }

    private void WriteStrip(int vertex, Vector3 center, Vector3 radius, float phase, float alpha)
    {
        vertices[vertex] = center - radius; vertices[vertex + 1] = center + radius;
        uv[vertex] = new Vector2(0, phase); uv[vertex + 1] = new Vector2(1, phase);
        // Color stays white; only the alpha byte carries fade, from 0 to 255.
        colors[vertex] = colors[vertex + 1] = new Color32(255, 255, 255, (byte)(255 * alpha));
    }

    private void OnDestroy() { if (mesh != null) Destroy(mesh); }

    private struct Sample
    {
        internal Vector3 Position;
        internal Vector3 Velocity;
        internal float Time;
        internal float Heat;
    }
}
