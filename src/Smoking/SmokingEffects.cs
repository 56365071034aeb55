/*
 * Builds and runs the visual and audio effects of a cigarette held in the mouth. Ash, char and
 * ember mesh segments with a point light are attached to the cigarette, while a separate
 * world-space object holds the smoke, haze and dust particle systems, two smoke ribbons and the
 * audio sources. The constructor creates everything once, and each Draw call brings these effects
 * in line with the given SmokingState and remaining length. Exhale queues puffs that EmitExhale
 * releases over the following calls, and BeginAshBreak starts a falling-ash animation that
 * DrawAshBreak advances until it crumbles into dust. Dispose stops the burn and its sounds, then
 * destroys the particle object after a delay.
 */
using LethalSmoking.Configuration;
using UnityEngine;
namespace LethalSmoking.Smoking;

internal sealed class SmokingEffects {
    /// <summary>
    /// Reused property block that carries the ember colour, so the shared ember material itself is
    /// never changed.
    /// </summary>
    private readonly MaterialPropertyBlock glow = new();
    private readonly Settings settings;
    private readonly GameObject particles;
    private readonly ParticleSystem smoke, haze;
    private readonly SmokeRibbon trail, breath;
    private readonly ParticleSystem dust;
    /// <summary>
    /// ash, charred and ember are children of the cigarette; sheddingAsh sits under the particle
    /// root so it can fall away on its own.
    /// </summary>
    private readonly Transform ash, sheddingAsh, charred, ember;
    /// <summary>
    /// ashBreakTime is read from Time.time, and DrawAshBreak measures the break's age against it.
    /// </summary>
    private float ashBreakTime, ashBreakLength;
    private Vector3 ashBreakOrigin;
    private Quaternion ashBreakRotation;
    private readonly MeshRenderer emberRenderer;
    private readonly Light light;
    private readonly AudioSource audio, inhale, drawCrackle, exhaleAudio;
    private readonly bool firstPerson;
    /// <summary>
    /// Uses the same clock as the now argument passed to Draw.
    /// </summary>
    private double nextEmberSound;
    /// <summary>
    /// observed stays false until the first Draw call. finished ensures the end-of-burn cleanup and
    /// spit sound run only once.
    /// </summary>
    private bool observed, finished, inhalePlaying, cracklePlaying;
    /// <summary>
    /// ashDrops is the last ash drop count that was acted on. pendingPuffs counts exhale particles
    /// still waiting to be emitted.
    /// </summary>
    private int ashDrops, pendingPuffs;
    /// <summary>
    /// Last ExhaleSequence handled; a larger sequence in the state means a new exhale.
    /// </summary>
    private uint exhale;
    /// <summary>
    /// heat and emberSuppression ease between 0 and 1. The two credit fields carry fractional
    /// particle counts from one call to the next.
    /// </summary>
    private float heat, emberSuppression, exhaleStrength, exhaleBoost, exhaleTimeLeft, exhalePuffCredit, hazeCredit;
    private Vector3 previousHazeTip;
    private static readonly int Glow = Shader.PropertyToID("_UnlitColor");
    internal SmokingEffects(Transform cigarette, Settings settings, bool firstPerson) {
        this.settings = settings;
        this.firstPerson = firstPerson;
        // Parenting to the cigarette lets these segments follow it; Draw poses them in the
        // cigarette's local space.
        ash = Segment(cigarette, SmokingResources.AshShape, SmokingResources.Ash, out _);
        charred = Segment(cigarette, SmokingResources.BandShape, SmokingResources.Char, out _);
        ember = Segment(cigarette, SmokingResources.BandShape, SmokingResources.Ember, out emberRenderer);
        light = ember.gameObject.AddComponent<Light>();
        light.type = LightType.Point;
        light.color = new Color32(255, 153, 51, 255);
        light.range = .42f;
        light.shadows = LightShadows.None;
        // Starts off; Draw turns it on only when the ember is warm and close enough to the camera.
        light.enabled = false;

        // Not parented to the cigarette; Draw moves it to the mouth position on every call.
        particles = new GameObject("LethalSmoking particles");
        smoke = Emitter(particles.transform, 92, true);
        haze = Emitter(particles.transform, 32, true);
        ParticleSystem.NoiseModule hazeNoise = haze.noise;
        // Haze drifts less than regular smoke, whose noise strength is set to .031 in Emitter.
        hazeNoise.strength = .012f;
        trail = SmokeRibbon.Create(particles.transform, false);
        breath = SmokeRibbon.Create(particles.transform, true);
        breath.Fade();
        dust = Emitter(particles.transform, 20, false);
        // Hidden until BeginAshBreak gives it a length.
        sheddingAsh = Segment(particles.transform, SmokingResources.AshShape, SmokingResources.Ash, out _);
        sheddingAsh.gameObject.SetActive(false);
        audio = SmokingAudio.Source(particles, firstPerson);
        // The draw sounds follow the smoking state continuously, apart from the exhale sequence.
        inhale = SmokingAudio.Source(particles, firstPerson);
        inhale.clip = SmokingAudio.Get("draw");
        inhale.loop = true;
        AudioClip crackle = SmokingAudio.Get("draw_crackle");
        // The crackle layer is optional, so drawCrackle can be null; UpdateDrawLayer and Dispose
        // both check for that.
        if (crackle) {
            drawCrackle = SmokingAudio.Source(particles, firstPerson);
            drawCrackle.clip = crackle;
            drawCrackle.loop = true;
        }
        exhaleAudio = SmokingAudio.Source(particles, firstPerson);
    }

    internal void Draw(Transform cigarette, Vector3 tip, Pose mouth, Vector3 forward, SmokingState state, float remaining, double now) {
        particles.transform.position = mouth.position;
        // Returns the number of ash drops so far and the length of ash still attached, based on
        // the remaining length.
        state.AshAt(remaining, out int drops, out float ashLength);
        if (!observed) {
            // Joining mid-process does not replay old particles or duplicate exhale audio.
            ashDrops = drops;
            exhale = state.ExhaleSequence;
            // The ignition sound plays only when the first observation falls within half a second
            // of lighting.
            if (now - state.StartedAt < .5) Play(SmokingAudio.Get("ignition"), .31f);
            // No ember crackle plays right after ignition or when joining mid-burn.
            nextEmberSound = now + SmokingAudio.Vary(1.8f, 4.2f);
            observed = true;
        }
        bool burning = state.Phase != SmokingPhase.Finishing;
        // Only an actual drawing phase makes the ember brighten and crackle loudly.
        bool hot = burning && state.Phase == SmokingPhase.Inhaling;
        Vector3 up = cigarette.up;
        Camera localCamera = Camera.main;
        // First-person effects always count as near; others are measured from the main camera.
        float distance = firstPerson || !localCamera ? 0 : (localCamera.transform.position - tip).sqrMagnitude;
        int quality = Mathf.Clamp((int)settings.Quality.Value, 0, 2);
        // Particles are emitted within 18 units at quality 0 and within 30 units at higher
        // quality.
        bool emit = distance < (quality == 0 ? 18 * 18 : 30f * 30f);
        // Without a main camera, the ribbons face a point just behind the mouth.
        Vector3 observer = localCamera ? localCamera.transform.position : mouth.position - forward;
        // Beyond 12 units, detail drops to 0 whatever the quality setting.
        int detail = distance > 12 * 12 ? 0 : quality;
        UpdateInhaleAudio(hot && settings.EnableSmokingSounds.Value, Time.unscaledDeltaTime);
        if (burning && now >= nextEmberSound) {
            // Idle ember crackles are only heard nearby and not while drawing.
            if (!hot && distance < 7f * 7f) Play(SmokingAudio.Get("ember_recorded"), .02f);
            nextEmberSound = now + SmokingAudio.Vary(2.4f, 5.3f);
        }
        // Acts only on an exhale newer than the last one handled, and only once its timestamp has
        // been reached.
        if (state.ExhaleSequence > exhale && now >= state.ExhaledAt) {
            exhale = state.ExhaleSequence;
            // Network history can arrive after its smoke should already be gone.
            if (now - state.ExhaledAt <= 1.3 && state.ExhaleAmount > 0) {
                // The last argument marks a final exhale, which lingers for less time.
                Exhale(state.ExhaleAmount, detail, emit, !burning);
            }
        }
        // Out of range, any queued puffs are dropped rather than released later.
        if (!emit) pendingPuffs = 0;
        breath.Face(observer);
        if (pendingPuffs > 0) {
            breath.Breathe(
                ExhaleOrigin(mouth.position, forward), observer, forward, exhaleStrength, detail, Time.deltaTime);
            EmitExhale(mouth.position, forward, Time.deltaTime);
        } else {
            breath.Fade();
        }
        // After burning ends, the segments are hidden once, and the spit sound plays only if the
        // change happened within .55 s. The return skips all ash and ember work.
        if (!burning) {
            if (!finished) {
                StopBurn();
                if (now - state.ChangedAt < .55f) Play(SmokingAudio.Spit(SmokingAudio.Variant()), .43f);
                finished = true;
            }
            return;
        }
        // Each new drop plays a sound within 7 units and starts a break at the far end of the
        // attached ash. The length of the break scales with AshDropAmount.
        if (drops > ashDrops) {
            ashDrops = drops;
            if (distance < 7 * 7) Play(SmokingAudio.Get("ash"), .085f);
            if (emit && settings.EnableAshParticles.Value)
                BeginAshBreak(tip + up * (ashLength * MouthCigarette.Scale),
                    up,
                    .081f * state.AshDropAmount * MouthCigarette.Scale);
        }
        // Runs on every call so an ash break already in progress keeps animating.
        DrawAshBreak(tip + up * (ashLength * MouthCigarette.Scale), up, quality);

        // The segments are children of the cigarette, so the tip is converted into its local
        // space.
        Vector3 localTip = cigarette.InverseTransformPoint(tip);
        // The char band is capped at .0032 and shrinks at the end, for example remaining .02 gives
        // .00122.
        float charLength = Mathf.Min(.0032f, remaining * .061f);
        SegmentPose(ash, localTip, .0038f, ashLength);
        SegmentPose(charred, localTip - Vector3.up * charLength, 0.00389f, charLength);
        // The ember sits just inside the char band and grows from .0009 to .0014 while drawing.
        // SegmentPose hides any segment whose length is zero.
        SegmentPose(ember, localTip - Vector3.up * Mathf.Min(.0007f, charLength), 0.00393f, Mathf.Min(remaining * .061f, hot ? .0014f : .0009f));
        // Heat rises to 1 in about .26 s of drawing and falls back in about .31 s.
        heat = Mathf.MoveTowards(heat, hot ? 1f : 0, Time.deltaTime * (hot ? 3.8f : 3.2f));
        // A fast flicker between .84 and 1.0 that scales both the colour and the light.
        float pulse = .92f + .08f * Mathf.Sin((float)now * 13);
        // The hot colour has components above 1, so the ember glows brighter than white when heat
        // is full.
        glow.SetColor(Glow, Color.Lerp(new Color(.23f, .058f, .008f), new Color(3.1f, 1.04f, .13f), heat) * pulse);
        emberRenderer.SetPropertyBlock(glow);
        // The light is on only when particles are emitted, the ember is within 8 units, the
        // setting allows it and any heat remains.
        light.enabled = emit && distance < 8f * 8f && settings.EnableEmberLight.Value && heat > 1e-3f;
        light.intensity = 8f * heat * pulse;
        // While drawing, this dampens the smoke trail and thins the haze.
        emberSuppression = Mathf.MoveTowards(
            emberSuppression, hot ? 1f : 0, Time.deltaTime * (hot ? 3.2f : 2.4f));
        if (emit) {
            trail.Track(tip, observer, emberSuppression, detail, Time.deltaTime);
            EmitEmberHaze(tip, detail, Time.deltaTime);
        } else {
            trail.Fade();
            hazeCredit = 0;
        }
    }

    // A rapid, low-opacity stream of rising particles gives the tip an active glow.
    private void EmitEmberHaze(Vector3 tip, int detail, float dt) {
        float previous = hazeCredit;
        // Base rate is 8 per second at detail 0 and 13 + detail otherwise, falling toward 55% when
        // fully suppressed.
        float rate = (detail == 0 ? 8 : 13 + detail) * Mathf.Lerp(1f, 0.55f, emberSuppression);
        // No more than 3 particles per call, even after a long frame.
        float puffs = Mathf.Min(3f, dt * rate);
        float total = previous + puffs;
        // The whole part is emitted and the remainder carried over; for example credit .7 plus .4
        // gives one particle and leaves .1.
        int count = (int)total;
        hazeCredit = total - count;
        // A jump of 1.6 units or more restarts the path at the current tip instead of stretching
        // it.
        Vector3 start = (tip - previousHazeTip).sqrMagnitude < 1.6f * 1.6f ? previousHazeTip : tip;
        for (int i = 1; i <= count; i++) {
            // Places each particle where its whole count was reached along the path; with previous
            // .7 and puffs .4, the first lands at .75.
            Vector3 origin = Vector3.Lerp(start, tip, (i - previous) / puffs);
            Vector3 velocity = new(UnityEngine.Random.Range(-.008f, .008f),
                UnityEngine.Random.Range(.19f, .26f),
                UnityEngine.Random.Range(-.008f, .008f));
            Emit(haze, origin, velocity, UnityEngine.Random.Range(.029f, .05f), UnityEngine.Random.Range(1f, 1.54f),
                Mathf.Lerp(1f, .6f, emberSuppression));
        }
        previousHazeTip = tip;
    }

    private void UpdateInhaleAudio(bool drawing, float elapsed) {
        UpdateDrawLayer(inhale, .055f, drawing, elapsed, ref inhalePlaying);
        UpdateDrawLayer(drawCrackle, .12f, drawing, elapsed, ref cracklePlaying);
    }

    /// <summary>
    /// Returns early when the source or its clip is missing. Drawing starts the loop at zero volume
    /// and fades up to gain in .09 s; otherwise it fades out over .12 s and stops once silent.
    /// </summary>
    private static void UpdateDrawLayer(AudioSource source, float gain, bool drawing, float elapsed, ref bool playing) {
        if (!source || !source.clip) return;
        if (drawing && !playing) {
            source.volume = 0;
            source.Play();
            playing = true;
        }
        if (!playing) return;
        source.volume = Mathf.MoveTowards(source.volume, drawing ? gain : 0, elapsed * gain / (drawing ? .09f : .12f));
        if (!drawing && source.volume == 0) {
            source.Stop();
            playing = false;
        }
    }

    // Strength determines the puff speed and count; a final exhale lingers for a shorter time.
    private void Exhale(float amount, int detail, bool visible, bool final) {
        amount = Mathf.Clamp01(amount);
        // The square root favours small amounts, for example amount .25 gives strength .5.
        float strength = Mathf.Sqrt(amount);
        if (settings.EnableSmokingSounds.Value) {
            AudioClip exhalation = SmokingAudio.Exhale(amount);
            if (exhalation) {
                exhaleAudio.clip = exhalation;
                exhaleAudio.pitch = Mathf.Lerp(1.12f, .98f, strength);
                exhaleAudio.volume = Mathf.Lerp(.17f, .46f, strength) * .35f;
                exhaleAudio.Play();
            }
        }
        // When the smoke isn't visible, only the sound plays.
        if (!visible) return;
        // Boost is 0 below amount .16, 1 above .92, and eases smoothly between them.
        exhaleBoost = Mathf.SmoothStep(0, 1, Mathf.InverseLerp(.16f, .92f, amount));
        int baseCount = 21 + 16 * detail;
        int maxCount = Mathf.RoundToInt(baseCount * 1.7f);
        // At detail 2 the base is 53 and the cap is 90, and a full-strength, fully boosted exhale
        // reaches that cap. Amount .25 gives about 30 puffs.
        int count = Mathf.RoundToInt(Mathf.Lerp(6, baseCount, strength) * (1 + .7f * exhaleBoost));
        pendingPuffs = Mathf.Min(maxCount, pendingPuffs + count);
        exhaleStrength = strength;
        exhaleTimeLeft = Mathf.Lerp(.16f, final ? .5f : .78f, strength) + (final ? 0 : .42f * exhaleBoost);
        // Starting the credit at 1 makes a puff appear on the very next emission call.
        exhalePuffCredit = 1;
    }

    private void EmitExhale(Vector3 mouth, Vector3 forward, float elapsed) {
        // Keeps the division below from reaching zero.
        float timeLeft = Mathf.Max(1e-4f, exhaleTimeLeft);
        // Adds the share of queued puffs due in this step; 30 pending with .5 s left and .02 s
        // elapsed adds 1.2.
        exhalePuffCredit += pendingPuffs * Mathf.Min(1f, elapsed / timeLeft);
        exhaleTimeLeft -= elapsed;
        // Once the time runs out, everything still queued is released at once.
        int count = exhaleTimeLeft <= 0 ? pendingPuffs :
            Mathf.Min(pendingPuffs, Mathf.FloorToInt(exhalePuffCredit));
        pendingPuffs -= count;
        exhalePuffCredit -= count;
        Vector3 origin = ExhaleOrigin(mouth, forward);
        // Stronger and boosted exhales scatter wider, rise faster and leave larger puffs.
        float jitter = Mathf.Lerp(.06f, .35f, exhaleStrength) * (1f + .35f * exhaleBoost);
        float lift = Mathf.Lerp(1.05f, 2.7f, exhaleStrength) * (1f + .1f * exhaleBoost);
        float spread = Mathf.Lerp(1, 2.65f, exhaleStrength) * (1f + .14f * exhaleBoost);
        for (int i = 0; i < count; i++) {
            Vector3 velocity = forward * UnityEngine.Random.Range(.4f, .8f) *
                               Mathf.Lerp(.72f, 1.82f, exhaleStrength) +
                               Vector3.up * UnityEngine.Random.Range(.06f, .2f) +
                               UnityEngine.Random.insideUnitSphere * jitter;
            Emit(smoke, origin + UnityEngine.Random.insideUnitSphere * .02f, velocity,
                UnityEngine.Random.Range(.065f, .116f) * lift,
                UnityEngine.Random.Range(.8f, 1.16f) * spread,
                Mathf.Lerp(.92f, .82f, exhaleBoost));
        }
    }

    private Vector3 ExhaleOrigin(Vector3 mouth, Vector3 forward) {
        // The origin sits .17 in front of the mouth in first person and .055 otherwise.
        return mouth + forward * (firstPerson ? 0.17f : 0.055f);
    }

    // A detached ash segment tips over, falls and crumbles into dust.
    private void BeginAshBreak(Vector3 origin, Vector3 axis, float length) {
        ashBreakTime = Time.time;
        ashBreakLength = length;
        ashBreakOrigin = origin;
        ashBreakRotation = Quaternion.FromToRotation(Vector3.up, axis);
        // A non-zero length activates sheddingAsh, which lets DrawAshBreak start animating it.
        SegmentPose(sheddingAsh, Vector3.zero,  0.00855f, length);
    }

    private void DrawAshBreak(Vector3 attachedEnd, Vector3 axis, int quality) {
        // Nothing to do unless a break is active.
        if (!sheddingAsh.gameObject.activeSelf) return;
        float age = Time.time - ashBreakTime;
        const float travelTime = .085f;
        if (age <= travelTime) {
            // For the first .085 s the piece stays on the current ash end and tilts up to 22
            // degrees.
            ashBreakOrigin = attachedEnd;
            ashBreakRotation = Quaternion.FromToRotation(Vector3.up, axis) *
                Quaternion.Euler(0, 0, 22f * Mathf.Clamp01(age / travelTime));
            sheddingAsh.SetPositionAndRotation(ashBreakOrigin, ashBreakRotation);
            return;
        }
        float t = age - travelTime;
        // Afterwards it drifts along its own axis while dropping by 1.8 t squared and tumbling.
        Vector3 segmentPosition = ashBreakOrigin + ashBreakRotation * Vector3.up * (.06f * t) -
                                 Vector3.up * (1.8f * t * t);
        Quaternion segmentRotation = ashBreakRotation * Quaternion.Euler(150f * t, 0, 95f * t);
        sheddingAsh.SetPositionAndRotation(segmentPosition, segmentRotation);
        // After another .17 s it bursts into 3, 5 or 7 dust motes, depending on quality, and is
        // hidden.
        if (t < .17f) return;
        Vector3 segmentEnd = segmentRotation * Vector3.up;
        for (int i = 0; i < 3 + quality * 2; i++) {
            Vector3 position = segmentPosition + segmentEnd * UnityEngine.Random.Range(0, ashBreakLength);
            Vector3 dustVelocity = UnityEngine.Random.insideUnitSphere * .09f -
                                Vector3.up * .35f;
            Emit(dust, position, dustVelocity, UnityEngine.Random.Range(.0017f, .0046f),
                UnityEngine.Random.Range(.35f, .65f));
        }
        sheddingAsh.gameObject.SetActive(false);
    }

    internal void Dispose() {
        // Returns once the particle object has already been destroyed.
        if (!particles) return;
        StopBurn();
        if (breath) breath.Fade();
        if (inhale) inhale.Stop();
        if (drawCrackle) drawCrackle.Stop();
        // When the burn has already finished, the shared source keeps playing so the spit sound is
        // not cut off.
        if (!finished) {
            audio.Stop();
            exhaleAudio.Stop();
        }
        // The delay lets particles already in flight finish before the root is destroyed.
        UnityEngine.Object.Destroy(particles, 3.6f);
    }

    private void StopBurn() {
        // These checks skip objects that are already gone, such as segments destroyed together
        // with the cigarette.
        if (trail) trail.Fade();
        if (ash) ash.gameObject.SetActive(false);
        if (sheddingAsh) sheddingAsh.gameObject.SetActive(false);
        if (charred) charred.gameObject.SetActive(false);
        if (ember) ember.gameObject.SetActive(false);
    }

    private void Play(AudioClip clip, float volume) {
        if (!clip || !settings.EnableSmokingSounds.Value) return;
        // Every clip gets a slightly random pitch; PlayOneShot lets sounds overlap on this single
        // source.
        audio.pitch = SmokingAudio.Vary(.97f, 1.04f);
        audio.PlayOneShot(clip, volume);
    }

    private static Transform Segment(Transform parent, Mesh mesh, Material material, out MeshRenderer renderer) {
        // The object is named after its material and takes its parent's layer, with no shadows
        // cast or received.
        GameObject go = new(material.name);
        go.layer = parent.gameObject.layer;
        go.transform.SetParent(parent, false);
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        renderer = go.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = material;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        return go.transform;
    }

    private static void SegmentPose(Transform segment, Vector3 point, float radius, float length) {
        segment.localPosition = point;
        // The mesh is scaled as radius by length by radius. The object is active only while the
        // length is positive and is toggled only when that changes.
        segment.localScale = new(radius, length, radius);
        if (segment.gameObject.activeSelf != length > 0) segment.gameObject.SetActive(length > 0);
    }

    private static ParticleSystem Emitter(Transform root, int max, bool isSmoke) {
        GameObject go = new(isSmoke ? "Smoke" : "Ash");
        // Kept inactive while being configured. With emission disabled and playOnAwake off,
        // particles appear only through Emit.
        go.SetActive(false);
        go.transform.SetParent(root, false);
        ParticleSystem system = go.AddComponent<ParticleSystem>();
        var main = system.main;
        main.playOnAwake = false; main.loop = true; main.maxParticles = max;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        // Smoke has slightly negative gravity so it rises slowly, while ash falls.
        main.gravityModifier = isSmoke ? -.006f : .3f;
        var emission = system.emission; emission.enabled = false;
        var shape = system.shape; shape.enabled = false;
        var render = go.GetComponent<ParticleSystemRenderer>();
        render.sharedMaterial = isSmoke ? SmokingResources.Smoke : SmokingResources.Ash;
        render.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        render.receiveShadows = false;
        if (isSmoke) {
            render.renderMode = ParticleSystemRenderMode.Billboard;
            render.alignment = ParticleSystemRenderSpace.View;
            render.sortMode = ParticleSystemSortMode.Distance;
            var size = system.sizeOverLifetime; size.enabled = true;
            size.size = new(1, AnimationCurve.EaseInOut(0, .48f, 1, 2.55f));
            var rotation = system.rotationOverLifetime; rotation.enabled = true;
            rotation.z = new(-.27f, .27f);
            var noise = system.noise; noise.enabled = true;
            noise.quality = ParticleSystemNoiseQuality.Low;
            noise.strength = .031f; noise.frequency = .9f; noise.scrollSpeed = .65f;
            noise.damping = true;
            var limit = system.limitVelocityOverLifetime; limit.enabled = true;
            limit.limit = 2.0f; limit.drag = 0.15f;
            // Each smoke particle picks a random row of the 16 by 4 sheet and plays its 16 frames
            // over its lifetime.
            var sheet = system.textureSheetAnimation; sheet.enabled = true;
            sheet.numTilesX = 16; sheet.numTilesY = 4;
            sheet.animation = ParticleSystemAnimationType.Sprites;
            sheet.rowMode = ParticleSystemAnimationRowMode.Random;
            sheet.frameOverTime = new(1, AnimationCurve.Linear(0, 0, 1, 1));
        } else {
            // Ash motes are drawn as small ash meshes that spin and shrink in two stages.
            render.renderMode = ParticleSystemRenderMode.Mesh;
            render.mesh = SmokingResources.AshShape;
            main.startSize3D = true;
            main.startRotation3D = true;
            var rotation = system.rotationOverLifetime; rotation.enabled = true;
            rotation.z = new(-6, 6);
            // Two-stage decay avoids an abrupt bright pop while the particle vanishes.
            var size = system.sizeOverLifetime; size.enabled = true;
            size.size = new(1, new AnimationCurve(new Keyframe(0, 1), new Keyframe(.45f, .82f), new Keyframe(1, 0)));
        }
        go.SetActive(true);
        system.Play(false);
        return system;
    }

    private static void Emit(ParticleSystem system, Vector3 position, Vector3 velocity, float size, float lifetime, float smokeOpacity = 0) {
        ParticleSystem.EmitParams parameters = new() {
            position = position,
            velocity = velocity,
            startSize = size,
            startLifetime = lifetime,
            rotation = UnityEngine.Random.Range(0, 360f)
        };
        // With the default opacity of 0, such as for dust, the start colour is left unchanged.
        if (smokeOpacity > 0) {
            // Smoke opacity varies per particle and is scaled by the caller.
            parameters.startColor = new Color32(255, 255, 255, (byte)(UnityEngine.Random.Range(150, 225) * smokeOpacity));
        }
        system.Emit(parameters, 1);
    }
}
