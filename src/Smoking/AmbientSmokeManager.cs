/*
 * Turns smoking recorded on the server into boxes of HDRP local volumetric fog that each client
 * renders and fades. On the server, Record feeds player positions into an AmbientSmokeField. Once
 * per second of server time, Update advances the field's areas, and BuildSnapshot fits
 * collision-bounded boxes around them. Publish then sends those boxes to every other client as one
 * named message. Clients, and a host that is also a client, match each sample to a pooled Display
 * by key in ApplySnapshot and ease every display's density toward its target each frame.
 * Command-line switches enable a one-off preview volume and throttled trace logging.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using GameNetcodeStuff;
using LethalSmoking.Configuration;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.Rendering.HighDefinition;
using HDFog = UnityEngine.Rendering.HighDefinition.Fog;
using HDVolumetricFog = UnityEngine.Rendering.HighDefinition.LocalVolumetricFog;
using HDVolumetricFogBlendingMode = UnityEngine.Rendering.HighDefinition.LocalVolumetricFogBlendingMode;

namespace LethalSmoking.Smoking
{
    // Host-authoritative HDRP volumetric density, synchronized and rendered by every instance.
    internal sealed class AmbientSmokeManager : MonoBehaviour
    {
        /// <summary>
        /// Creation waits for the first loaded scene. The local handler unsubscribes itself, so
        /// later scene loads never create a second manager.
        /// </summary>
        internal static void Install(Settings settings, ManualLogSource log)
        {
            AmbientSmokeCamera.Install();
            SceneManager.sceneLoaded += OnSceneLoaded;

            void OnSceneLoaded(Scene scene, LoadSceneMode mode)
            {
                SceneManager.sceneLoaded -= OnSceneLoaded;
                Create(settings, log);
            }
        }

        /// <summary>
        /// Builds the one persistent manager and reads its switches from the command line. The
        /// preview value must be the argument right after its switch and exactly 25, 50, 75 or 100,
        /// so "-ls-ambient-percent 60" leaves the preview off. Enabling the preview also enables
        /// diagnostics. Because DontDestroyOnLoad keeps the object across scenes, OnSceneUnloaded
        /// does the per-scene cleanup.
        /// </summary>
        private static void Create(Settings settings, ManualLogSource log)
        {
            var host = new GameObject("LethalSmoking ambient smoke");
            instance = host.AddComponent<AmbientSmokeManager>();
            instance.settings = settings;
            instance.log = log;
            DontDestroyOnLoad(host);
            string[] arguments = Environment.GetCommandLineArgs();
            instance.diagnostics = Array.IndexOf(arguments, "-ls-ambient-diagnostics") >= 0;
            int option = Array.IndexOf(arguments, "-ls-ambient-percent");
            if (option >= 0 && option + 1 < arguments.Length
                && int.TryParse(arguments[option + 1], out int value)
                && value is 25 or 50 or 75 or 100)
            {
                instance.previewPercent = value;
                instance.diagnostics = true;
            }
            if (instance.diagnostics || Settings.DiagnosticLogging)
                instance.log.LogInfo($"[AmbientSmoke] initialized scene={host.scene.name}, " +
                    $"SoloSmokeTestMode={settings.SoloSmokeTestMode.Value}, diagnostics={instance.diagnostics}, " +
                    $"preview={instance.previewPercent}%");
            SceneManager.sceneUnloaded += instance.OnSceneUnloaded;
        }

        /// <summary>
        /// Returns true when a displayed volume or the preview is visibly dense and within 32 m of
        /// the point. Returns false before the manager exists.
        /// </summary>
        internal static bool HasFogNear(Vector3 point)
        {
            if (!instance) return false;
            foreach (Display it in instance.displays)
                if (IsNearby(it, point)) return true;
            return IsNearby(instance.preview, point);
        }

        /// <summary>
        /// The property pattern also rejects a null display. Comparing squared distance with 32²
        /// (1024) avoids a square root, and 0.001 is the same threshold RenderDisplay uses to
        /// switch a volume on.
        /// </summary>
        private static bool IsNearby(Display display, Vector3 point)
        {
            return display is { Current: >= 0.001f }
                && display.Fog.isActiveAndEnabled
                && (display.Fog.transform.position - point).sqrMagnitude < 32f * 32f;
        }

        /// <summary>
        /// Directions gives the horizontal offsets of up to four satellite volumes per area. Axes
        /// sets the order Fit grows a box in: vertical first.
        /// </summary>
        private static readonly Vector3[] Directions = { Vector3.right, Vector3.left, Vector3.forward, Vector3.back };
        private static readonly Vector3[] Axes = { Vector3.up, Vector3.right, Vector3.forward };
        private static AmbientSmokeManager instance;
        private Settings settings;
        private NetworkManager network;
        private CustomMessagingManager messaging;
        /// <summary>
        /// nextSnapshot is measured in network server time, not Unity time. Clear resets it to zero
        /// so a newly bound server publishes on its first Update.
        /// </summary>
        private double nextSnapshot;
        /// <summary>
        /// count is the number of valid leading entries in snapshot, whether they were built here
        /// or received from the server.
        /// </summary>
        private int count;
        /// <summary>
        /// sentNonempty records whether the last publish carried volumes, so exactly one empty
        /// snapshot follows the last non-empty one.
        /// </summary>
        private bool sentNonempty;
        private ManualLogSource log;
        private bool diagnostics;
        private int previewPercent;
        private bool previewUsed;
        private float previewUntil;
        private float nextDepositLog;
        private float nextSnapshotLog;
        private float nextCameraLog;
        private bool traceFog;
        private Camera traceVisibility;
        private readonly AmbientSmokeField field = new();
        private readonly Sample[] snapshot = new Sample[VolumeLimit];
        private readonly Display[] displays = new Display[VolumeLimit];
        private Display preview;
        private readonly List<ulong> recipients = new();
        /// <summary>
        /// Holds the last area revision logged for each slot, so each area's creation is reported
        /// once.
        /// </summary>
        private readonly uint[] loggedAreaRevisions = new uint[AmbientSmokeField.MaxAreas];
        private const string SnapshotMessage = "ralreria.lethalsmoking.ambient.v1";
        /// <summary>
        /// VolumeLimit caps both the snapshot array and the display pool. Receive checks the
        /// incoming count byte against it.
        /// </summary>
        private const int VolumeLimit = 32;
        private const int VolumeBytes = 29; // 4 + 6 floats + 1 byte.
        /// <summary>
        /// SmoothSeconds is the time constant of the exponential easing: after 0.65 s a display has
        /// closed about 63% of the gap to its target.
        /// </summary>
        private const float SmoothSeconds = .65f;
        /// <summary>
        /// The key is non-zero, so RenderDisplay treats the preview as live.
        /// </summary>
        private const uint PreviewKey = uint.MaxValue;

        /// <summary>
        /// Diagnostic trace, limited to once per 5 s of unscaled time and, while the local gameplay
        /// camera is active, to that camera only. It arms traceFog and traceVisibility so the next
        /// TraceFog and TraceVisible calls each log once. It lists active, weighted volumes in the
        /// camera's volume mask whose profile holds a Fog override. It then reports the relevant
        /// nearby volume: the preview if it is close, otherwise the densest nearby display.
        /// </summary>
        internal static void TraceCamera(Camera camera, bool atmosphere, bool volumetrics)
        {
            if (!instance || !instance.diagnostics || Time.unscaledTime < instance.nextCameraLog) return;
            PlayerControllerB local = GameNetworkManager.Instance ? GameNetworkManager.Instance.localPlayerController : null;
            if (local && local.gameplayCamera && local.gameplayCamera.isActiveAndEnabled && camera != local.gameplayCamera) return;
            instance.nextCameraLog = Time.unscaledTime + 5f;
            instance.traceFog = true;
            instance.traceVisibility = camera;
            HDAdditionalCameraData data = camera.GetComponent<HDAdditionalCameraData>();
            var fog = new System.Text.StringBuilder();
            if (data)
            {
                var volumes = VolumeManager.instance.GetVolumes(data.volumeLayerMask);
                for (int v = 0; v < volumes.Length; v++)
                {
                    Volume volume = volumes[v];
                    if (!volume.isActiveAndEnabled || volume.weight <= 0f
                        || (!volume.HasInstantiatedProfile() && !volume.sharedProfile)) continue;
                    VolumeProfile profile = volume.HasInstantiatedProfile() ? volume.profile : volume.sharedProfile;
                    if (!profile.TryGet(out HDFog _)) continue;
                    if (fog.Length > 0) fog.Append(", ");
                    fog.Append(volume.name).Append('/').Append(profile.name);
                }
            }
            instance.Log($"camera={camera.name} scene={camera.gameObject.scene.name} atmosphere={atmosphere} volumetrics={volumetrics} "
                + $"renderMask={camera.cullingMask} volumeMask={(data ? data.volumeLayerMask.value : 0)} fogProfileCandidates={fog}");
            Display needed = instance.preview;
            if (!IsNearby(needed, camera.transform.position))
            {
                needed = null;
                foreach (Display it in instance.displays)
                    if (IsNearby(it, camera.transform.position) && (needed == null || it.Current > needed.Current)) needed = it;
            }
            if (needed != null) instance.Log($"HDRP volume={needed.Key} actual={needed.Current:P1} meanFreePath={needed.Fog.parameters.meanFreePath:F2}m");
        }

        /// <summary>
        /// Logs the resolved Fog settings once per TraceCamera arming. Clearing the flag first
        /// keeps later frames silent.
        /// </summary>
        internal static void TraceFog(Camera camera, HDFog fog)
        {
            if (!instance || !instance.traceFog) return;
            instance.traceFog = false;
            instance.Log(fog == null
                ? $"camera={camera.name} missing resolved Fog component"
                : $"camera={camera.name} resolved Fog enabled={fog.enabled.value} "
                    + $"volumetrics={fog.enableVolumetricFog.value} globalMfp={fog.meanFreePath.value:F2}m "
                    + $"volumeDepth={fog.depthExtent.value:F2}m");
        }

        /// <summary>
        /// Logs only for the camera last armed by TraceCamera, then disarms. Volumes parented to
        /// the manager count as ambient smoke, since CreateDisplay parents every display under it.
        /// </summary>
        internal static void TraceVisible(Camera camera, List<HDVolumetricFog> visible)
        {
            if (!instance || instance.traceVisibility != camera) return;
            instance.traceVisibility = null;
            int ambient = 0;
            var names = new System.Text.StringBuilder();
            foreach (HDVolumetricFog it in visible)
            {
                if (!it) continue;
                if (it.transform.parent == instance.transform) ambient++;
                names.Append($" {it.name}[{it.parameters.blendingMode},p={it.parameters.priority},"
                    + $"mfp={it.parameters.meanFreePath:F2},size={it.parameters.size:F1}]");
            }
            instance.Log($"camera={camera.name} HDRP visible volumes total={visible.Count} ambient={ambient}{names}");
        }

        /// <summary>
        /// Deposit entry point that runs only on a live server. Non-positive fractions and
        /// unspawned players are ignored, so clients never add smoke. Binding here lets a deposit
        /// arrive before Update has bound the manager. Smoke originates 1.05 m above the player's
        /// position. Deposit returns the area slot, or a negative value when it rejects the
        /// deposit.
        /// </summary>
        internal static void Record(PlayerControllerB player, float fraction, double now)
        {
            if (!instance || fraction <= 0 || !player || !player.IsSpawned) return;
            NetworkManager manager = player.NetworkManager;
            if (!manager || !manager.IsServer || manager.ShutdownInProgress) return;
            instance.Bind(manager);
            bool sheltered = player.isInsideFactory || player.isInHangarShipRoom;
            Vector3 origin = player.transform.position + Vector3.up * 1.05f;
            int area = instance.field.Deposit(origin, sheltered, fraction, instance.settings.SoloSmokeTestMode.Value,
                now, CollisionMask());
            if (instance.diagnostics && area >= 0)
            {
                AmbientSmokeField.Area entry = instance.field.Areas[area];
                // A changed revision means the slot now holds a new area, so its creation is
                // logged once.
                if (instance.loggedAreaRevisions[area] != entry.Revision)
                {
                    instance.loggedAreaRevisions[area] = entry.Revision;
                    instance.Log($"area={area} created at {entry.Origin:F2} sheltered={sheltered}");
                }
            }
            if (instance.diagnostics && Time.unscaledTime >= instance.nextDepositLog)
            {
                instance.nextDepositLog = Time.unscaledTime + 4f;
                instance.Log(area < 0
                    ? $"deposit rejected: all {AmbientSmokeField.MaxAreas} areas occupied at {origin:F2}"
                    : $"deposit player={player.actualClientId} fraction={fraction:F4} area={area} "
                        + $"origin={origin:F2} sheltered={sheltered}");
            }
        }

        /// <summary>
        /// Uses the game's combined collider, room and default mask when StartOfRound exists;
        /// otherwise it builds the mask from layer names.
        /// </summary>
        private static int CollisionMask()
        {
            return StartOfRound.Instance
                ? StartOfRound.Instance.collidersAndRoomMaskAndDefault
                : LayerMask.GetMask("Default", "Room", "Colliders");
        }

        /// <summary>
        /// Binding runs every frame so a started, replaced or shut-down NetworkManager is noticed.
        /// Server work is paced at one step per second of server time, while client rendering runs
        /// every frame.
        /// </summary>
        private void Update()
        {
            NetworkManager manager = NetworkManager.Singleton;
            Bind(manager && manager.IsListening && !manager.ShutdownInProgress ? manager : null);
            if (!network) return;
            if (network.IsServer && network.ServerTime.Time >= nextSnapshot)
            {
                double now = network.ServerTime.Time;
                nextSnapshot = now + 1d;
                // Advance may deactivate an area; the second Active check is what detects that it
                // has dispersed.
                for (int i = 0; i < field.Areas.Length; i++)
                {
                    AmbientSmokeField.Area area = field.Areas[i];
                    if (!area.Active) continue;
                    area.Advance(now);
                    if (!area.Active && diagnostics) Log($"area={i} removed: dispersed");
                }
                BuildSnapshot(CollisionMask());
                // Empty snapshots are sent only once after smoke existed, which tells clients to
                // fade everything out without repeating every second.
                if (count > 0 || sentNonempty) Publish();
                sentNonempty = count > 0;
            }
            if (network.IsClient)
            {
                UpdatePreview();
                Render(Time.deltaTime);
                // The preview lives outside the pool, so it is rendered separately with the same
                // frame-rate-independent blend.
                RenderDisplay(preview, 1f - Mathf.Exp(-Time.deltaTime / SmoothSeconds));
            }
        }

        /// <summary>
        /// Switching managers discards the previous session: the handler is unregistered from the
        /// old messaging manager and areas and displays are cleared. Only pure clients register
        /// Receive; a host applies its own snapshot directly in Publish.
        /// </summary>
        private void Bind(NetworkManager current)
        {
            if (ReferenceEquals(network, current)) return;
            messaging?.UnregisterNamedMessageHandler(SnapshotMessage);
            Clear();
            sentNonempty = false;
            network = current;
            messaging = current ? current.CustomMessagingManager : null;
            if (diagnostics) Log(current ? $"network bound host={current.IsHost} server={current.IsServer}" : "network ended: cleared areas");
            if (current && !current.IsServer)
                messaging?.RegisterNamedMessageHandler(SnapshotMessage, Receive);
        }

        /// <summary>
        /// First pass: one core volume per dense area, with reach eased by the square root of
        /// spread. An outdoor area with spread 0.25 gets reach 1.15 + 5.05 × 0.5 = 3.675 and height
        /// 0.75 + 1.15 × 0.25 ≈ 1.04. Its key index is the area's slot, so inactive slots still
        /// advance areaIndex.
        /// </summary>
        private void BuildSnapshot(int mask)
        {
            count = 0;
            int areaIndex = 0;
            foreach (AmbientSmokeField.Area area in field.Areas)
            {
                if (area.Active && area.Density >= AmbientSmokeField.MinimumDensity)
                {
                    float reach = Mathf.Lerp(1.15f, area.Sheltered ? 4.2f : 6.2f, Mathf.Sqrt(area.Spread));
                    var bounds = new Vector3(reach, Mathf.Lerp(.75f, 1.9f, area.Spread), reach);
                    Append(area, areaIndex, 0, Fit(area.Origin, bounds, mask), area.Density);
                }
                areaIndex++;
            }
            // Directions form the outer loop, so when the 32-volume cap is reached, every area has
            // received the same directions. A satellite needs spread of at least 0.28 and a clear
            // line from the origin 3.4 m out. Spread 0.85 gives remainder 1, reach 3.6, height 1.6
            // and 90% of core density.
            for (int d = 0; d < Directions.Length && count < VolumeLimit; d++)
                for (int i = 0; i < field.Areas.Length && count < VolumeLimit; i++)
                {
                    AmbientSmokeField.Area area = field.Areas[i];
                    if (!area.Active || area.Density < AmbientSmokeField.MinimumDensity || area.Spread < .28f) continue;
                    Vector3 center = area.Origin + Directions[d] * 3.4f;
                    if (Physics.Linecast(area.Origin, center, mask, QueryTriggerInteraction.Ignore)) continue;
                    float remainder = Mathf.InverseLerp(.28f, .85f, area.Spread);
                    float reach = Mathf.Lerp(1.1f, 3.6f, remainder);
                    var bounds = new Vector3(reach, Mathf.Lerp(.75f, 1.6f, remainder), reach);
                    Append(area, i, d + 1, Fit(center, bounds, mask), area.Density * remainder * .9f);
                }
        }

        /// <summary>
        /// Grows a 0.24 m cube at the origin outward along each axis in both directions, stopping
        /// short of colliders. Later axes sweep the already enlarged box. With reach (3, 1, 3) and
        /// nothing hit, the result is centered on the origin with size (6.24, 2.24, 6.24).
        /// </summary>
        internal static Bounds Fit(Vector3 origin, Vector3 reach, int mask)
        {
            var box = new Bounds(origin, Vector3.one * .24f);
            foreach (Vector3 axis in Axes)
            {
                float range = Vector3.Dot(reach, axis);
                Expand(ref box, axis, range, mask);
                Expand(ref box, -axis, range, mask);
            }
            return box;
        }

        /// <summary>
        /// Sweeps the current box along one direction. On a hit it stops 0.065 m before contact,
        /// clamped at zero. The box then grows only on that side: its center moves half the range
        /// and its size grows by the full range on that axis.
        /// </summary>
        private static void Expand(ref Bounds box, Vector3 direction, float range, int mask)
        {
            if (Physics.BoxCast(box.center, box.extents, direction, out RaycastHit hit, Quaternion.identity,
                range, mask, QueryTriggerInteraction.Ignore))
                range = Mathf.Max(0f, hit.distance - .065f);
            box = new Bounds(box.center + direction * (range * .5f),
                box.size + (new Vector3(Mathf.Abs(direction.x), Mathf.Abs(direction.y), Mathf.Abs(direction.z)) * range));
        }

        /// <summary>
        /// Quantizes density to a byte and drops volumes that round to zero (below about 0.002).
        /// The low 8 bits of the key encode slot × 5 + part + 1, and the +1 keeps keys non-zero,
        /// since zero marks a free display. The revision sits above them, so a recreated area gets
        /// new keys. Revision 3, slot 2, part 1 gives 768 | 12 = 780.
        /// </summary>
        private void Append(AmbientSmokeField.Area area, int index, int part, Bounds bounds, float density)
        {
            byte value = (byte)Mathf.RoundToInt(density * byte.MaxValue);
            if (value == 0) return;
            snapshot[count++] = new() { Key = area.Revision << 8 | (uint)(index * 5 + part + 1), Center = bounds.center,
                Size = bounds.size, Density = value };
            if (diagnostics && part == 0 && Time.unscaledTime >= nextSnapshotLog)
                Log($"area={index} density={density:P1} center={bounds.center:F2} size={bounds.size:F2}");
        }

        /// <summary>
        /// A listening host renders its own snapshot directly, because the message goes only to the
        /// other connected clients. Nothing is sent when there is no messaging manager or no remote
        /// client.
        /// </summary>
        private void Publish()
        {
            if (diagnostics && Time.unscaledTime >= nextSnapshotLog)
            {
                nextSnapshotLog = Time.unscaledTime + 5f;
                int areas = 0;
                foreach (AmbientSmokeField.Area it in field.Areas) if (it.Active) areas++;
                Log($"host snapshot areas={areas} volumes={count} localHost={network.IsClient}");
            }
            if (network.IsClient) ApplySnapshot();
            if (messaging == null) return;
            recipients.Clear();
            foreach (ulong id in network.ConnectedClientsIds)
                if (id != NetworkManager.ServerClientId) recipients.Add(id);
            if (recipients.Count == 0) return;
            // One count byte plus 29 bytes per sample, matching the four writes below. Count fits
            // a byte because it never exceeds 32.
            using var writer = new FastBufferWriter(1 + count * VolumeBytes, Allocator.Temp);
            byte value = (byte)count;
            writer.WriteValueSafe(in value);
            for (int i = 0; i < count; i++)
            {
                Sample sample = snapshot[i];
                writer.WriteValueSafe(in sample.Key);
                writer.WriteValueSafe(in sample.Center);
                writer.WriteValueSafe(in sample.Size);
                writer.WriteValueSafe(in sample.Density);
            }
            // Reliable sequenced delivery keeps snapshots in order, so an older one cannot
            // overwrite a newer one.
            messaging.SendNamedMessage(SnapshotMessage, recipients, writer, NetworkDelivery.ReliableSequenced);
        }

        /// <summary>
        /// Accepts only messages from the server. The count and the full payload length are checked
        /// before anything is overwritten, so a short or oversized message leaves the previous
        /// snapshot in place.
        /// </summary>
        private void Receive(ulong sender, FastBufferReader reader)
        {
            if (sender != NetworkManager.ServerClientId || !reader.TryBeginRead(1)) return;
            reader.ReadValueSafe(out byte value);
            if (value > VolumeLimit || !reader.TryBeginRead(value * VolumeBytes)) return;
            count = value;
            for (int i = 0; i < count; i++)
            {
                reader.ReadValueSafe(out snapshot[i].Key);
                reader.ReadValueSafe(out snapshot[i].Center);
                reader.ReadValueSafe(out snapshot[i].Size);
                reader.ReadValueSafe(out snapshot[i].Density);
            }
            if (diagnostics && Time.unscaledTime >= nextSnapshotLog)
            {
                nextSnapshotLog = Time.unscaledTime + 5f;
                Log($"received host snapshot volumes={count}");
            }
            ApplySnapshot();
        }

        /// <summary>
        /// Shows the preview once, when the local player is first spawned, controlled and alive. A
        /// box fitted like an indoor core volume is placed around them for 30 s, then fades through
        /// RenderDisplay. 50% becomes 127.5, which rounds to 128, giving a target near 0.502.
        /// </summary>
        private void UpdatePreview()
        {
            if (previewPercent == 0) return;
            PlayerControllerB local = GameNetworkManager.Instance ? GameNetworkManager.Instance.localPlayerController : null;
            if (!previewUsed && local && local.IsSpawned && local.isPlayerControlled && !local.isPlayerDead
                && local.gameplayCamera)
            {
                previewUsed = true;
                previewUntil = Time.unscaledTime + 30f;
                Bounds bounds = Fit(local.transform.position + Vector3.up * 1.05f, new Vector3(4.2f, 1.9f, 4.2f),
                    CollisionMask());
                SetSample(preview ??= CreateDisplay(), new() { Key = PreviewKey, Center = bounds.center, Size = bounds.size,
                    Density = (byte)Mathf.RoundToInt(previewPercent * 2.55f) });
                Log($"preview={previewPercent}% center={bounds.center:F2} size={bounds.size:F2} duration=30s");
            }
            if (preview != null && Time.unscaledTime >= previewUntil) preview.Target = 0f;
        }

        /// <summary>
        /// Zeroing every target first means displays missing from the new snapshot fade out.
        /// Displays present in it are retargeted by key.
        /// </summary>
        private void ApplySnapshot()
        {
            foreach (Display it in displays)
                if (it != null) it.Target = 0;
            for (int i = 0; i < count; i++)
            {
                Sample sample = snapshot[i];
                Display display = FindDisplay(sample.Key);
                if (display != null) SetSample(display, sample);
            }
        }

        /// <summary>
        /// Reuses the display already holding the key. Otherwise it takes the first slot that is
        /// unused or freed (key 0), creating its fog lazily. Returns null when all 32 are busy, for
        /// example while old keys are still fading, and the sample is then skipped.
        /// </summary>
        private Display FindDisplay(uint key)
        {
            int free = -1;
            for (int i = 0; i < displays.Length; i++)
            {
                Display display = displays[i];
                if (display != null && display.Key == key) return display;
                if (free < 0 && (display == null || display.Key == 0)) free = i;
            }
            if (free < 0) return null;
            return displays[free] ?? (displays[free] = CreateDisplay());
        }

        /// <summary>
        /// Position and size jump straight to the sample; only density is eased, through Target.
        /// </summary>
        private static void SetSample(Display display, Sample sample)
        {
            display.Key = sample.Key;
            display.Target = sample.Density / 255f;
            display.Fog.transform.position = sample.Center;
            display.Fog.parameters.size = sample.Size;
        }

        /// <summary>
        /// Creates the fog inactive as a child of the manager, so RenderDisplay turns it on only
        /// once density is visible. Max blending makes overlapping core and satellite volumes take
        /// the denser value instead of adding up.
        /// </summary>
        private Display CreateDisplay()
        {
            var host = new GameObject("Ambient cigarette fog");
            host.SetActive(false);
            host.transform.SetParent(transform, false);
            HDVolumetricFog fog = host.AddComponent<HDVolumetricFog>();
            fog.parameters.albedo = new Color(.83f, .83f, .81f);
            fog.parameters.anisotropy = .22f;
            fog.parameters.blendingMode = HDVolumetricFogBlendingMode.Max;
            fog.parameters.priority = 10;
            fog.parameters.positiveFade = fog.parameters.negativeFade = new Vector3(.25f, .2f, .25f);
            if (diagnostics) Log($"created HDRP LocalVolumetricFog on layer={host.layer}");
            return new() { Fog = fog };
        }

        /// <summary>
        /// Maps normalized density to HDRP mean free path. Density 1 gives 1 m and 0.5 gives 1 /
        /// 0.2925 ≈ 3.42 m. Near zero the path grows without bound, which is why callers skip
        /// densities below 0.001.
        /// </summary>
        internal static float MeanFreePath(float density)
        {
            return 1f / (.17f * density + .83f * density * density);
        }

        /// <summary>
        /// The blend depends on elapsed time rather than frame count. At 60 fps each frame moves
        /// about 2.5% of the remaining gap.
        /// </summary>
        private void Render(float elapsed)
        {
            float blend = 1f - Mathf.Exp(-elapsed / SmoothSeconds);
            foreach (Display item in displays) RenderDisplay(item, blend);
        }

        /// <summary>
        /// Eases Current toward Target, updates the fog's mean free path while it is visible, and
        /// toggles the object only when visibility changes. Once a display has faded out with a
        /// zero target, its key is cleared so FindDisplay can reuse the slot.
        /// </summary>
        private void RenderDisplay(Display display, float blend)
        {
            if (display == null || display.Key == 0) return;
            display.Current = Mathf.Lerp(display.Current, display.Target, blend);
            bool active = display.Current >= .001f;
            if (active) display.Fog.parameters.meanFreePath = MeanFreePath(display.Current);
            if (display.Fog.gameObject.activeSelf != active)
            {
                display.Fog.gameObject.SetActive(active);
                if (diagnostics) Log(active ? $"HDRP volume={display.Key} active target={display.Target:P1}"
                    : $"HDRP volume={display.Key} removed: faded");
            }
            if (!active && display.Target == 0f) display.Key = 0;
        }

        private void Log(string message)
        {
            log?.LogInfo($"[AmbientSmoke] {message}");
        }

        /// <summary>
        /// Clears all smoke whenever any scene unloads, because the manager itself survives scene
        /// changes.
        /// </summary>
        private void OnSceneUnloaded(Scene scene)
        {
            if (diagnostics && count > 0) Log($"scene={scene.name} unloaded: cleared areas");
            Clear();
        }

        /// <summary>
        /// Zeroing nextSnapshot makes a bound server publish on its next Update. The preview is
        /// reset along with the pooled displays.
        /// </summary>
        private void Clear()
        {
            nextSnapshot = 0;
            count = 0;
            field.Clear();
            ResetDisplay(preview);
            foreach (Display item in displays)
                ResetDisplay(item);
        }

        /// <summary>
        /// Immediately hides the display and frees its slot, with no fade.
        /// </summary>
        private static void ResetDisplay(Display display)
        {
            if (display == null) return;
            display.Key = 0;
            display.Current = display.Target = 0f;
            display.Fog.gameObject.SetActive(false);
        }

        /// <summary>
        /// Releases the static reference only if it still points here.
        /// </summary>
        private void OnDestroy()
        {
            SceneManager.sceneUnloaded -= OnSceneUnloaded;
            messaging?.UnregisterNamedMessageHandler(SnapshotMessage);
            if (instance == this) instance = null;
        }

        /// <summary>
        /// Key 0 marks a free slot. Current is the eased density that is actually rendered, and
        /// Target is the density from the latest snapshot.
        /// </summary>
        private sealed class Display
        {
            internal uint Key;
            internal float Current;
            internal float Target;
            internal HDVolumetricFog Fog;
        }

        /// <summary>
        /// Density is 0–255, and Target divides it by 255. Key combines area revision, slot and
        /// part as built in Append.
        /// </summary>
        private struct Sample
        {
            internal uint Key;
            internal Vector3 Center;
            internal Vector3 Size;
            internal byte Density;
        }
    }
}
