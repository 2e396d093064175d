using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Nick.Shared;
using UnityEngine;
using UnityEngine.Rendering;

namespace HeaveHo
{
    // One oar per rowing Chair of this ship. Every peer draws the oars from the
    // ship's ZDO masks; the owner turns the seats' pings into those masks and
    // into the rowing forces.
    public class RowingShip : MonoBehaviour
    {
        // Live while a local player is standing at an oar; read by RowerHud.
        internal static RowingShip LocalRowingShip;

        /// <summary>
        /// Gears run from Back (-1) to Hard (2); ShiftGear clamps to this range, so ping codes seat
        /// * 4 + (gear + 1) stay within 0..3 per seat.
        /// </summary>
        private const int GearBack = -1;
        private const int GearNone = 0;
        private const int GearEasy = 1;
        private const int GearHard = 2;
        // A ping is seat * 4 + (gear + 1); a stop is -(seat + 1).
        private const string RpcRow = "HeaveHo_Row";
        private const float PingInterval = 1f;
        private const float PingTimeout = 2.5f;
        // One bit per seat in the row/hard/back ZDO masks.
        private const int MaxSeats = 32;
        // Length of the primitive oar's loom inboard of the oarlock.
        private const float OarInboard = 0.6f;
        private static readonly int ZdoRowMask = StringExtensionMethods.GetStableHashCode("HeaveHo_RowerMask");
        private static readonly int ZdoHardMask = StringExtensionMethods.GetStableHashCode("HeaveHo_HardMask");
        private static readonly int ZdoBackMask = StringExtensionMethods.GetStableHashCode("HeaveHo_BackMask");
        private static readonly AccessTools.FieldRef<Player, Transform> PlayerAttachPoint =
            AccessTools.FieldRefAccess<Player, Transform>("m_attachPoint");
        private static readonly FieldInfo ForceDisableInit = AccessTools.Field(typeof(ZNetView), "m_forceDisableInit");

        private static readonly List<RowingShip> All = new List<RowingShip>();
        private bool preview;
        private ZNetView nview;
        private Rigidbody body;
        private Ship shipComponent;

        private static readonly HashSet<string> loggedShips = new HashSet<string>();
        private static readonly HashSet<string> loggedHulls = new HashSet<string>();

        private bool sailing;

        private Chair[] seats = Array.Empty<Chair>();
        private Vector3[] seatLocal = Array.Empty<Vector3>();
        private float[] seatSide = Array.Empty<float>();
        private readonly Dictionary<int, SeatPing> seatPings = new Dictionary<int, SeatPing>();
        private readonly List<int> staleSeats = new List<int>();
        private int localSeat = -1;

        // The ship's speed over the water, for stowing the oars under sail.
        private Vector3 lastPosition;
        private float speedSmoothed;

        private int localGear;
        private bool localRowing;
        private bool exhausted;
        private int lastSentCode = int.MinValue;
        private float pingTimer;
        private bool upHeld;
        private bool downHeld;

        private Plugin.ShipOarSettings shipCfg;
        private ShipProfile profile;
        private Plugin.OarModel oarModel;
        private Material fittingMaterial;
        private Material objMaterial;
        private readonly List<Material> oarMaterials = new List<Material>();

        internal static void DestroyAll()
        {
            foreach (var ship in All.ToArray())
            {
                if (ship != null)
                    Destroy(ship);
            }
            All.Clear();
            LocalRowingShip = null;
        }

        private void Awake()
        {
            nview = GetComponent<ZNetView>();
            // The reflected static flag is read once; a ship built while it is set counts as a
            // preview with no networked state.
            preview = ForceDisableInit != null && (bool)ForceDisableInit.GetValue(null);
            body = GetComponent<Rigidbody>();
            shipComponent = GetComponent<Ship>();

            lastPosition = transform.position;
            FindRowingSeats();
            All.Add(this);

            // The RPC is registered on every peer, but RPC_Row acts only on the owner.
            if (nview != null && nview.IsValid())
                nview.Register<int>(RpcRow, RPC_Row);
        }

        private void Start()
        {
            // The oarlock needs seats, since MeasureOarlock reads the middle seat; a ship without
            // rowing seats gets no settings lookup.
            if (seats.Length > 0)
                ResolveOarlock();
            // Oars are built only with graphics, and only for previews or ships with live network
            // state.
            if (seats.Length > 0 && !Headless && (preview || (nview != null && nview.IsValid())))
                BuildOars();
        }

        // Every per-ship value, falling back to its default.
        private float Outboard => shipCfg?.Outboard == null ? Plugin.DefaultOutboard : shipCfg.Outboard.Value;
        private float OarlockHeight => shipCfg == null || shipCfg.Height == null ? Plugin.DefaultHeight : shipCfg.Height.Value;
        private bool PerSeat => profile != null ||
            (shipCfg != null && shipCfg.Placement.Value == Plugin.PlacementPerSeat);
        private bool VisualsOn => shipCfg == null || shipCfg.Visuals.Value;
        private bool PhysicsOn => shipCfg == null || shipCfg.Physics.Value;
        private float OarScale => (shipCfg == null ? 1f : shipCfg.Scale.Value) * Plugin.OarModelScale.Value;

        // The ship's settings and oar-port profile, looked up by prefab name.
        private void ResolveOarlock()
        {
            string prefab = Utils.GetPrefabName(gameObject);
            shipCfg = Plugin.GetShipSettings(prefab, MeasureOarlock);
            profile = ShipProfile.For(prefab);
            if (PerSeat)
                MeasurePerSeat();
        }

        // Where a seat's oarlock sits, in the ship's local space: outboard and above
        // the seat. Per-seat mode puts the oarlock on the seat's rail point and
        // spreads the seats that share a rail along the hull.
        private Vector3 OarlockLocal(int s)
        {
            // The bounds check covers per-seat mode turned on after MeasurePerSeat ran (or never
            // ran), when the rail arrays are empty.
            if (PerSeat && s < railPoint.Length)
            {
                // With a port profile the rail point is the oar port on the seat's
                // side. Without one it is the rail found by raycast, or the default
                // oarlock when none was found.
                var p = railFound[s]
                    ? railPoint[s]
                    : new Vector3(seatSide[s] * Outboard, seatLocal[s].y + OarlockHeight, seatLocal[s].z);
                // shipCfg is non-null here: railPoint is only filled via ResolveOarlock once
                // shipCfg is set.
                p.x += seatSide[s] * shipCfg.PerSeatOutboard.Value;
                p.y += shipCfg.PerSeatHeight.Value;
                // A crowded rail: the seats sharing it spread along the hull,
                // centred on their own spot.
                if (shipCfg.Spacing != null)
                    p.z += (railGroupIndex[s] - (railGroupCount[s] - 1) * 0.5f) * shipCfg.Spacing.Value;
                return p;
            }
            return new Vector3(seatSide[s] * Outboard, seatLocal[s].y + OarlockHeight, seatLocal[s].z);
        }

        // A reference seat's spar reach (to the deck rail) for the settings dialog's
        // "from ship" measurement — the middle seat.
        private bool MeasureOarlock(out float distance, out float height)
        {
            // The middle seat stands for the ship; this requires at least one seat, which Start
            // guarantees.
            int s = seats.Length / 2;
            if (MeasureRail(seatLocal[s], seatSide[s], out distance, out float railY))
            {
                height = railY - seatLocal[s].y;
                return true;
            }
            height = 0f;
            return false;
        }

        // Raycast sideways from outboard of a seat to the ship's own hull. Sweeps
        // down from well above the seat to just below it; the first height with a
        // hit gives the rail. Returns true, the distance from the centreline and
        // the rail's height if a hit was found.
        private bool MeasureRail(Vector3 seat, float side, out float distance, out float railY)
        {
            distance = 0f;
            railY = 0f;
            Vector3 dir = transform.TransformDirection(new Vector3(-side, 0f, 0f));
            // Sweeps top-down in 5 cm steps from 2.5 m above to 0.3 m below the seat, so the first
            // hit is the highest part of the hull at this spot.
            for (float dh = 2.5f; dh >= -0.3f; dh -= 0.05f)
            {
                // Start well outboard, clear of the hull's own colliders.
                Vector3 origin = transform.TransformPoint(new Vector3(side * 20f, seat.y + dh, seat.z));
                // Of several hits on one line the one farthest outboard wins.
                float hit = -1f;
                foreach (var h in Physics.RaycastAll(origin, dir, 20f, ~0, QueryTriggerInteraction.Ignore))
                {
                    // Only colliders on this very ship count, not other ships or the world.
                    if (h.collider == null || h.collider.GetComponentInParent<Ship>() != shipComponent)
                        continue;
                    float x = Mathf.Abs(transform.InverseTransformPoint(h.point).x);
                    if (x > hit)
                        hit = x;
                }
                // A hit within 0.2 m of the centreline is ignored, not taken as a rail.
                if (hit > 0.2f)
                {
                    distance = hit;
                    // The rail top is put one step above the first hit, where the previous ray
                    // still missed.
                    railY = seat.y + dh + 0.05f;
                    return true;
                }
            }
            return false;
        }

        // Groups seats for the rail and finds each seat's rail point: the oar
        // port nearest the seat when the ship has a profile, otherwise the rail
        // found by raycast. Seats that share a rail — same side, same place along
        // the ship — are numbered from the innermost out.
        private void MeasurePerSeat()
        {
            int n = seats.Length;
            railPoint = new Vector3[n];
            railFound = new bool[n];
            railGroupIndex = new int[n];
            railGroupCount = new int[n];
            int found = 0;
            portYaw = new float[n];
            // The fitting turns by the port's yaw, mirrored on each side.
            for (int s = 0; s < n; s++)
            {
                if (profile != null && profile.NearestPort(seatLocal[s].z, out var port))
                {
                    railPoint[s] = new Vector3(seatSide[s] * port.X, profile.PortY, port.Z);
                    railFound[s] = true;
                    // Mirrored by side, so port and starboard fittings turn symmetrically.
                    portYaw[s] = -seatSide[s] * port.Yaw;
                    found++;
                }
                else if (MeasureRail(seatLocal[s], seatSide[s], out float d, out float y))
                {
                    railPoint[s] = new Vector3(seatSide[s] * d, y, seatLocal[s].z);
                    railFound[s] = true;
                    found++;
                }
            }
            // Groups: every seat on the same side at the same spot along the
            // ship rides the same rail.
            var groups = new Dictionary<string, List<int>>();
            for (int s = 0; s < n; s++)
            {
                // z is rounded to half metres, so seats within about 0.25 m along the hull share a
                // rail; side is the sign, ±1.
                string key = $"{seatSide[s]}:{Mathf.Round(seatLocal[s].z * 2f)}";
                if (!groups.TryGetValue(key, out var g))
                    groups[key] = g = new List<int>();
                g.Add(s);
            }
            foreach (var g in groups.Values)
            {
                // Innermost first along the rail.
                g.Sort((a, b) => Mathf.Abs(seatLocal[a].x).CompareTo(Mathf.Abs(seatLocal[b].x)));
                for (int i = 0; i < g.Count; i++)
                {
                    railGroupIndex[g[i]] = i;
                    railGroupCount[g[i]] = g.Count;
                }
            }
            Plugin.Log.LogInfo($"[{Utils.GetPrefabName(gameObject)}] per-seat oarlocks: " +
                $"{(profile != null ? "oar port" : "rail")} found for {found}/{n} seats, " +
                $"{groups.Count} rail groups");
        }

        private void OnDestroy()
        {
            All.Remove(this);
            if (LocalRowingShip == this)
                LocalRowingShip = null;
            if (nview != null && nview.IsValid())
                nview.Unregister(RpcRow);
            // Oars and fittings are parented to the ship, so they are destroyed here explicitly
            // rather than left to linger if only this component goes.
            foreach (var oar in oars)
            {
                if (oar != null && oar.Pivot != null)
                    UnityEngine.Object.Destroy(oar.Pivot.gameObject);
            }
            foreach (var f in fittings)
            {
                if (f != null)
                    UnityEngine.Object.Destroy(f.gameObject);
            }
            // The materials were created with new Material and are owned by this component; Unity
            // doesn't free them with the renderers.
            if (objMaterial != null)
                UnityEngine.Object.Destroy(objMaterial);
            if (fittingMaterial != null)
                UnityEngine.Object.Destroy(fittingMaterial);
            foreach (var m in oarMaterials)
                UnityEngine.Object.Destroy(m);
        }

        private bool Valid => nview != null && nview.IsValid() && nview.GetZDO() != null;

        // A chair's point in its local space: attach point if it has one, else the
        // chair's own transform.
        private static Transform SeatPoint(Chair c)
        {
            return c.m_attachPoint != null ? c.m_attachPoint : c.transform;
        }

        // Chairs with a rowing pose and, if a name filter is set, a matching name;
        // chairs at the helm are left out. An empty name filter means every
        // matching chair.
        private void FindRowingSeats()
        {
            // Pose & name filter, resolved once.
            var anims = new HashSet<string>();
            foreach (string a in Plugin.RowingSeatAnimations.Value.Split(','))
            {
                if (a.Trim().Length > 0)
                    anims.Add(a.Trim());
            }
            var names = new List<string>();
            foreach (string n in Plugin.GetSeatNameFilter(Utils.GetPrefabName(gameObject)).Value.Split(','))
            {
                if (n.Trim().Length > 0)
                    names.Add(n.Trim().ToLowerInvariant());
            }
            // A chair within 2 m of the helm is where the helmsman sits: no pull,
            // no oar.
            var helm = new List<Vector3>();
            foreach (var sc in GetComponentsInChildren<ShipControlls>(true))
            {
                helm.Add(transform.InverseTransformPoint(
                    sc.m_attachPoint != null ? sc.m_attachPoint.position : sc.transform.position));
            }
            var all = GetComponentsInChildren<Chair>(true);
            var found = new List<Chair>();
            var excluded = new HashSet<Chair>();
            foreach (var c in all)
            {
                // Seats beyond MaxSeats are ignored so every seat has a mask bit.
                if (!anims.Contains(c.m_attachAnimation) || found.Count >= MaxSeats)
                    continue;
                string name = c.name.ToLowerInvariant();
                // Filter entries match as lower-case name prefixes.
                if (names.Count > 0 && !names.Exists(n => name.StartsWith(n)))
                    continue;
                // Compared in the ship's local space.
                var local = transform.InverseTransformPoint(SeatPoint(c).position);
                if (helm.Exists(h => Vector3.Distance(h, local) < 2f))
                    excluded.Add(c);
                else
                    found.Add(c);
            }
            seats = found.ToArray();
            seatLocal = new Vector3[seats.Length];
            seatSide = new float[seats.Length];
            for (int i = 0; i < seats.Length; i++)
            {
                seatLocal[i] = transform.InverseTransformPoint(SeatPoint(seats[i]).position);
                // A seat on the centreline (within 5 cm) has no side of its own; such seats
                // alternate starboard, port by index.
                seatSide[i] = Mathf.Abs(seatLocal[i].x) > 0.05f ? Mathf.Sign(seatLocal[i].x) : (i % 2 == 0 ? 1f : -1f);
            }
            string prefab = Utils.GetPrefabName(gameObject);
            // Logged once per prefab: every instance has the same chairs.
            if (loggedShips.Add(prefab))
            {
                foreach (var c in all)
                {
                    var sit = transform.InverseTransformPoint(SeatPoint(c).position);
                    string why = found.Contains(c) ? "ROWS" :
                        excluded.Contains(c) ? "excluded (helm)" : "excluded";
                    Plugin.Log.LogInfo($"[{prefab}] seat '{c.name}' anim='{c.m_attachAnimation}' " +
                        $"sit=({sit.x:F2},{sit.y:F2},{sit.z:F2}) {why}");
                }
            }
        }

        // Every peer drives its own rower and draws the oars from the shared masks.
        private void Update()
        {
            if (!Valid)
            {
                // Preview ships have no ZDO: their oars are drawn at rest.
                if (preview)
                    UpdateOars(0, 0, 0, Mathf.Max(Time.deltaTime, 0.016f));
                return;
            }
            float dt = Time.deltaTime;
            // Paused: nothing moves.
            if (dt <= 0f)
                return;
            UpdateLocalRower(dt);

            var zdo = nview.GetZDO();
            int rowMask = zdo.GetInt(ZdoRowMask, 0);
            int hardMask = zdo.GetInt(ZdoHardMask, 0);
            int backMask = zdo.GetInt(ZdoBackMask, 0);

            UpdateOars(rowMask, hardMask, backMask, dt);
        }

        // --- Your gear on this ship ---------------------------------

        // What the local seat is set to: GearBack / GearNone / GearEasy / GearHard.
        internal int LocalGear => localGear;

        // How far the local oar's pull is along, 0..1, for the HUD stroke bar.
        internal float LocalStrokeLift
        {
            get
            {
                if (localGear == GearNone)
                    return 0f;
                // Cos maps the stroke phase to 1 at its start, 0 halfway and back to 1.
                return 0.5f + 0.5f * Mathf.Cos(gearPhase[localGear == GearBack ? 0 : localGear == GearEasy ? 1 : 2]);
            }
        }

        // Where the HUD hangs in world space: on the seat's side, at most 1.2 m
        // outboard of it, plus the HUD offsets.
        internal Vector3 LocalHudAnchor
        {
            get
            {
                if (localSeat < 0 || localSeat >= seats.Length)
                    return transform.position + Vector3.up * 2f;
                Vector3 p = OarlockLocal(localSeat);
                // The HUD never floats more than 1.2 m off the seat, however far out the oarlock
                // is.
                float r = Mathf.Min(Mathf.Abs(p.x - seatLocal[localSeat].x), 1.2f);
                p.x = seatLocal[localSeat].x + seatSide[localSeat] * r;
                p.x += seatSide[localSeat] * Plugin.HudOutboard.Value;
                return transform.TransformPoint(p) + Vector3.up * Plugin.HudHeight.Value;
            }
        }

        // --- Forward / Backward shift the mode ----------------------

        // Edges, not levels, step the gear: holding a stick must not run it from
        // Back to Hard.
        internal void HandleGearInput(float forward)
        {
            bool up = forward > 0.5f;
            bool down = forward < -0.5f;
            if (up && !upHeld)
                ShiftGear(+1);
            if (down && !downHeld)
                ShiftGear(-1);
            upHeld = up;
            downHeld = down;
        }

        private void ShiftGear(int delta)
        {
            // Clamped, so stepping past Back or Hard does nothing and shows no message.
            int next = Mathf.Clamp(localGear + delta, GearBack, GearHard);
            if (next == localGear)
                return;
            localGear = next;
            // The centre message stands in for the HUD when it isn't showing.
            if (!RowerHud.Working)
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center, GearName(localGear));
        }

        // A colored key token that follows whichever device is driving the HUD.
        private static string KeyToken(string keyboard, string gamepad)
        {
            return "<color=yellow><b>$KEY_" + (ZInput.IsGamepadActive() ? gamepad : keyboard) + "</b></color>";
        }

        private static string GearName(int gear)
        {
            switch (gear)
            {
                case GearBack: return "< " + Translations.T("heaveho_gear_back");
                case GearEasy: return "> " + Translations.T("heaveho_gear_easy");
                case GearHard: return ">> " + Translations.T("heaveho_gear_hard");
                default: return Translations.T("heaveho_gear_none");
            }
        }

        private void UpdateLocalRower(float dt)
        {
            Player player = Player.m_localPlayer;
            int seat = FindLocalSeat(player);
            if (seat < 0)
            {
                if (LocalRowingShip == this)
                    LocalRowingShip = null;
                localGear = GearNone;
                upHeld = downHeld = false;
            }
            else if (LocalRowingShip != this)
            {
                // Seated here: the HUD shows, the mode starts at nothing rowing,
                // and the controls are said once on the top-left channel.
                LocalRowingShip = this;
                localGear = GearNone;
                upHeld = downHeld = false;
                player.Message(MessageHud.MessageType.TopLeft, Translations.T("heaveho_hint",
                    KeyToken("Forward", "LStickUp"), KeyToken("Backward", "LStickDown"), KeyToken("Jump", "Jump")));
            }

            // Out of stamina the rower stops until it is back at the recover level.
            if (seat >= 0 && localGear != GearNone)
            {
                float stamina = player.GetStamina();
                // Two thresholds: exhaustion at 0.5 stamina, recovery only at RecoverStamina, so
                // the rower doesn't toggle on and off at one level.
                if (exhausted && stamina >= Plugin.RecoverStamina.Value)
                    exhausted = false;
                else if (!exhausted && stamina <= 0.5f)
                {
                    exhausted = true;
                    player.Message(MessageHud.MessageType.Center, Translations.T("heaveho_tired"));
                }
            }

            bool rowing = seat >= 0 && localGear != GearNone && !exhausted;
            if (rowing)
            {
                // Only the hard gear costs the full rate.
                float mul = localGear == GearHard ? 1f : Plugin.EasyStaminaMultiplier.Value;
                if (PhysicsOn)
                    player.UseStamina(Plugin.StaminaPerSecond.Value * mul * dt);
            }

            if (localRowing)
            {
                if (!rowing || seat != localSeat)
                {
                    // The stop goes out for the seat last pinged, not the new one, so a rower who
                    // changes seats clears the old seat on the owner.
                    SendRow(-localSeat - 1);
                    // Forgetting the last code forces an immediate ping when rowing resumes.
                    lastSentCode = int.MinValue;
                }
            }
            if (rowing)
            {
                // Seat 2 in Easy gives 2 * 4 + 2 = 10.
                int code = seat * 4 + (localGear + 1);
                pingTimer -= dt;
                // A changed gear or seat is sent at once; otherwise the ping repeats every
                // PingInterval to keep the owner's timeout from expiring.
                if (code != lastSentCode || pingTimer <= 0f)
                {
                    SendRow(code);
                    lastSentCode = code;
                    pingTimer = PingInterval;
                }
            }

            localRowing = rowing;
            localSeat = seat;
        }

        // The rowing seat the local player is attached to, or -1.
        private int FindLocalSeat(Player player)
        {
            if (player == null || seats.Length == 0 || !player.IsAttached())
                return -1;
            // With both visuals and physics off for this ship, the local player isn't treated as a
            // rower.
            if (!VisualsOn && !PhysicsOn)
                return -1;
            var point = PlayerAttachPoint(player);
            if (point == null)
                return -1;
            var c = point.GetComponentInParent<Chair>();
            // Chairs that aren't rowing seats give -1 from IndexOf.
            return c == null ? -1 : Array.IndexOf(seats, c);
        }

        // Sent to every peer; only the owner acts on it.
        private void SendRow(int code)
        {
            if (Valid)
                nview.InvokeRPC(RpcRow, code);
        }

        // --- Each seat's ping and reading of it ---------------------

        // Owner only: records or clears a seat's ping, ignoring codes out of range.
        private void RPC_Row(long sender, int code)
        {
            if (!nview.IsOwner())
                return;
            // Pings run 0..MaxSeats*4-1 and stops -1..-MaxSeats; anything else would index past
            // the 32-bit masks.
            if (code >= MaxSeats * 4 || code < -MaxSeats)
                return;
            if (code >= 0)
            {
                // code / 4 is the seat and code % 4 - 1 the gear: code 13 is seat 3, gear 0
                // (none); code 15 is seat 3, gear Hard.
                seatPings[code / 4] = new SeatPing { Time = Time.time, Gear = code % 4 - 1 };
            }
            else
            {
                // A stop code -(seat + 1) maps back to its seat: -1 clears seat 0, -4 clears seat
                // 3.
                seatPings.Remove(-code - 1);
            }
        }

        // On the owner: drops stale pings, publishes the masks and applies the forces.
        private void FixedUpdate()
        {
            if (!Valid || !nview.IsOwner())
                return;
            float now = Time.time;
            int rowMask = 0;
            int hardMask = 0;
            int backMask = 0;
            staleSeats.Clear();
            foreach (var kv in seatPings)
            {
                int s = kv.Key;
                // A seat that has not pinged within PingTimeout (2.5 s, over two ping intervals)
                // is dropped, so a rower who left without a stop stops pulling; seats past this
                // ship's seat count are dropped too.
                if (now - kv.Value.Time > PingTimeout || s < 0 || s >= seats.Length)
                    staleSeats.Add(s);
                else
                {
                    // Bit s of each mask is seat s, so seat indices must stay below MaxSeats (32)
                    // for 1 << s to fit an int.
                    rowMask |= 1 << s;
                    if (kv.Value.Gear == GearHard)
                        hardMask |= 1 << s;
                    if (kv.Value.Gear == GearBack)
                        backMask |= 1 << s;
                }
            }
            foreach (var s in staleSeats)
                seatPings.Remove(s);

            var zdo = nview.GetZDO();
            // Only write on change: the mask replicates to every peer.
            if (zdo.GetInt(ZdoRowMask, 0) != rowMask)
                zdo.Set(ZdoRowMask, rowMask);
            if (zdo.GetInt(ZdoHardMask, 0) != hardMask)
                zdo.Set(ZdoHardMask, hardMask);
            if (zdo.GetInt(ZdoBackMask, 0) != backMask)
                zdo.Set(ZdoBackMask, backMask);

            ApplyRowingForces(rowMask, hardMask, backMask);
        }

        // Each chosen seat pulls along the ship's heading at its own oarlock. A seat
        // adds nothing once the ship is at the top rowing speed in its direction.
        private void ApplyRowingForces(int rowMask, int hardMask, int backMask)
        {
            if (rowMask == 0 || body == null || !PhysicsOn)
                return;

            // Only the heading matters here, not the hull's tilt.
            Vector3 forward = Vector3.ProjectOnPlane(transform.forward, Vector3.up).normalized;
            float alongSpeed = Vector3.Dot(body.linearVelocity, forward);
            // The torque arm is taken from the centre of mass, not the transform origin.
            Vector3 center = body.worldCenterOfMass;

            Vector3 forceSum = Vector3.zero;
            Vector3 torqueSum = Vector3.zero;
            int rower = 0;
            for (int s = 0; s < seats.Length; s++)
            {
                if ((rowMask & (1 << s)) == 0)
                    continue;
                bool back = (backMask & (1 << s)) != 0;
                bool hard = (hardMask & (1 << s)) != 0;
                float pull = back ? -1f : 1f;
                float mul = hard ? 1f : (back ? Plugin.BackMultiplier.Value : Plugin.EasyMultiplier.Value);
                // rower counts only the seats pulling in this step, in seat order, so the bonus
                // depends on how many pull before this one.
                float bonus = Plugin.RowerBonus(rower++);
                // Past the top rowing speed in this seat's direction it is skipped, but it still
                // took a bonus index, so later rowers keep their rank.
                if (alongSpeed * pull >= Plugin.MaxRowingSpeed.Value)
                    continue;
                // Scaled by mass, so every hull gets the same acceleration for the same strength.
                Vector3 force = forward * (pull * Plugin.RowerStrength.Value * bonus * mul * body.mass);
                // The force acts at the oarlock, not dead centre, so it yaws as well as drives.
                Vector3 pivot = transform.TransformPoint(OarlockLocal(s));
                forceSum += force;
                // Torque about the centre of mass from a force at the oarlock; seats on one side
                // alone turn the ship.
                torqueSum += Vector3.Cross(pivot - center, force);
            }
            body.AddForce(forceSum, ForceMode.Force);
            // Only the yaw component, scaled: the off-axis torque makes wild pitch/roll.
            Vector3 turn = Vector3.Project(torqueSum, transform.up) * Plugin.TurnStrength.Value;
            body.AddTorque(turn, ForceMode.Force);
        }

        // --- Oar visuals --------------------------------------------

        private class Oar
        {
            public Transform Pivot;
            public Transform Shaft;
            public Transform Blade;
            // The model, when one is loaded instead of the primitives.
            public Transform Model;
            public int Seat;
            public float Blend;
            // Where the blade meets the water, for the splash bursts.
            public Transform Tip;
            public bool InWater;

            // How far the model has swung out, 0 (tucked in) .. 1 (extended).
            public float Out;
            public bool OutKnown;

            // Water level under the blade; WaterKnown is false while the oar isn't
            // rowing, so the smoothed level starts fresh on the next stroke.
            public bool WaterKnown;
            public float Water;
            public float WaterSmooth;
        }

        private Oar[] oars = Array.Empty<Oar>();

        // The rowing gears' strokes run at the stroke rate relative to one another,
        // so a stronger gear visibly works faster.
        private readonly float[] gearPhase = new float[3];
        // Each seat's port yaw from the profile, turning its fitting and oar.
        private float[] portYaw = Array.Empty<float>();
        private Transform[] fittings = Array.Empty<Transform>();
        // Per-seat placement data: where each oarlock sits on its rail and how
        // crowded that rail is.
        private Vector3[] railPoint = Array.Empty<Vector3>();
        private bool[] railFound = Array.Empty<bool>();
        private int[] railGroupIndex = Array.Empty<int>();
        private int[] railGroupCount = Array.Empty<int>();

        private static bool Headless => SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null;

        // One oar per seat, in the hull's material and layer: the ship's own model
        // if it has one, else the shared oar prefab, else primitives.
        private void BuildOars()
        {
            var hull = FindHullRenderer();
            var material = hull != null ? hull.sharedMaterial : null;
            int layer = hull != null ? hull.gameObject.layer : gameObject.layer;
            oarModel = Plugin.OarFor(Utils.GetPrefabName(gameObject));
            BuildFittings(material, layer);
            oars = new Oar[seats.Length];
            for (int s = 0; s < seats.Length; s++)
            {
                var pivot = new GameObject("HeaveHo_Oar_" + s).transform;
                pivot.SetParent(transform, false);
                if (oarModel != null)
                    oars[s] = new Oar { Pivot = pivot, Model = SpawnObjModel(pivot, material, layer), Seat = s };
                else if (Plugin.OarPrefab != null)
                    oars[s] = new Oar { Pivot = pivot, Model = SpawnModel(pivot, material, layer), Seat = s };
                else
                    oars[s] = new Oar
                    {
                        Pivot = pivot,
                        Shaft = MakePart(PrimitiveType.Cylinder, pivot, material, layer),
                        Blade = MakePart(PrimitiveType.Cube, pivot, material, layer),
                        Seat = s
                    };
                var tip = new GameObject("HeaveHo_BladeTip").transform;
                tip.SetParent(pivot, false);
                oars[s].Tip = tip;
            }
        }

        // Oarlock fittings, only for ships whose profile asks for them.
        private void BuildFittings(Material hullMaterial, int layer)
        {
            var fitting = profile != null && profile.Fitting ? Plugin.FittingFor(Utils.GetPrefabName(gameObject)) : null;
            if (fitting == null || hullMaterial == null)
                return;
            var material = new Material(hullMaterial) { name = "HeaveHo_Oarlock" };
            if (material.HasProperty("_BumpMap"))
                material.SetTexture("_BumpMap", null);
            material.DisableKeyword("_NORMALMAP");
            fittingMaterial = material;
            fittings = new Transform[seats.Length];
            for (int s = 0; s < seats.Length; s++)
            {
                var go = new GameObject("HeaveHo_Oarlock_" + s) { layer = layer };
                go.transform.SetParent(transform, false);
                go.AddComponent<MeshFilter>().sharedMesh = fitting.Mesh;
                go.AddComponent<MeshRenderer>().sharedMaterial = material;
                fittings[s] = go.transform;
            }
        }

        // The liquid level at a point, else the world's sea level.
        internal static float WaterLevelAt(Vector3 p)
        {
            float level = Floating.GetLiquidLevel(p, 1f, LiquidType.All);
            // A level above -1000 means a liquid was found at the point; otherwise the sea level,
            // or 30 with no zone system.
            if (level > -1000f)
                return level;
            return ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
        }

        // A splash each time a fully extended, rowing blade enters or leaves the water.
        private void UpdateSplash(Oar oar, bool rowing, bool hard)
        {
            if (oar.Tip == null)
                return;
            // Splashes only for oars fully blended into rowing; leaving resets the state so the
            // next stroke splashes on entry.
            if (!rowing || oar.Blend < 0.95f || !Plugin.Splashes.Value)
            {
                oar.InWater = false;
                return;
            }
            Vector3 tip = oar.Tip.position;
            float water = oar.WaterKnown ? oar.Water : WaterLevelAt(tip);
            // In a little under the surface, out a little above it, so it doesn't flicker.
            bool inWater = oar.InWater ? tip.y < water + 0.08f : tip.y < water - 0.02f;
            if (inWater == oar.InWater)
                return;
            oar.InWater = inWater;
            // The splash sits 2 cm above the water level, not at the blade.
            SplashEffects.Spawn(new Vector3(tip.x, water + 0.02f, tip.z), transform.rotation, inWater, hard);
        }

        private static bool IsWaterMask(Renderer r, Material m)
        {
            string name = r.name.ToLowerInvariant();
            string shader = m.shader != null ? m.shader.name.ToLowerInvariant() : "";
            return name.Contains("watermask") || name.Contains("water_mask") ||
                shader.Contains("watermask") || shader.Contains("water mask");
        }

        // The ship's own oar mesh, in a copy of the hull material that carries the
        // model's texture unless the model asks for the hull's.
        private Transform SpawnObjModel(Transform pivot, Material hullMaterial, int layer)
        {
            var go = new GameObject("HeaveHo_OarModel");
            go.layer = layer;
            go.transform.SetParent(pivot, false);
            go.AddComponent<MeshFilter>().sharedMesh = oarModel.Mesh;
            if (objMaterial == null && hullMaterial != null)
            {
                objMaterial = new Material(hullMaterial) { name = "HeaveHo_OarObj" };
                // A model flagged HullTexture keeps the hull's texture and tint.
                if (objMaterial.HasProperty("_MainTex") && !oarModel.HullTexture)
                {
                    objMaterial.SetTexture("_MainTex", oarModel.Texture);
                    objMaterial.SetTextureScale("_MainTex", Vector2.one);
                    objMaterial.SetTextureOffset("_MainTex", Vector2.zero);
                }
                if (objMaterial.HasProperty("_Color") && !oarModel.HullTexture)
                    objMaterial.SetColor("_Color", Color.white);
                if (objMaterial.HasProperty("_BumpMap"))
                    objMaterial.SetTexture("_BumpMap", null);
                objMaterial.DisableKeyword("_NORMALMAP");
            }
            var meshRenderer = go.AddComponent<MeshRenderer>();
            if (objMaterial != null)
                meshRenderer.sharedMaterial = objMaterial;
            return go.transform;
        }

        // The shared oar prefab without colliders, on the hull's layer, each material
        // rebuilt on the hull's shader with the prefab's texture and color.
        private Transform SpawnModel(Transform pivot, Material hullMaterial, int layer)
        {
            var go = Instantiate(Plugin.OarPrefab, pivot, false);
            go.name = "HeaveHo_OarModel";
            foreach (var c in go.GetComponentsInChildren<Collider>(true))
                DestroyImmediate(c);
            foreach (var t in go.GetComponentsInChildren<Transform>(true))
                t.gameObject.layer = layer;
            if (hullMaterial != null)
            {
                foreach (var r in go.GetComponentsInChildren<Renderer>(true))
                {
                    var materials = r.sharedMaterials;
                    for (int i = 0; i < materials.Length; i++)
                    {
                        var source = materials[i];
                        var material = new Material(hullMaterial)
                        {
                            name = "HeaveHo_Oar_" + (source != null ? source.name : "mat")
                        };
                        if (source != null)
                        {
                            if (source.HasProperty("_MainTex") && material.HasProperty("_MainTex"))
                            {
                                material.SetTexture("_MainTex", source.GetTexture("_MainTex"));
                                material.SetTextureScale("_MainTex", Vector2.one);
                                material.SetTextureOffset("_MainTex", Vector2.zero);
                            }
                            if (source.HasProperty("_Color") && material.HasProperty("_Color"))
                                material.SetColor("_Color", source.GetColor("_Color"));
                            if (material.HasProperty("_BumpMap"))
                                material.SetTexture("_BumpMap", null);
                            material.DisableKeyword("_NORMALMAP");
                        }
                        materials[i] = material;
                        oarMaterials.Add(material);
                    }
                    r.sharedMaterials = materials;
                }
            }
            return go.transform;
        }

        // The hull's renderer: the largest opaque, active one, preferring the piece
        // shader and anything named "hull"; water masks and the mod's own parts
        // don't count.
        private MeshRenderer FindHullRenderer()
        {
            MeshRenderer best = null;
            float bestScore = float.MinValue;
            foreach (var r in GetComponentsInChildren<MeshRenderer>(true))
            {
                var material = r.sharedMaterial;
                if (material == null || material.shader == null || IsWaterMask(r, material) ||
                    !r.gameObject.activeInHierarchy || r.name.StartsWith("HeaveHo_") || material.renderQueue >= 2500)
                    continue;
                float score = r.bounds.size.sqrMagnitude;
                // The bonuses outweigh size: a renderer named "hull" beats any Custom/Piece
                // renderer, which beats a plain one of any realistic size.
                if (material.shader.name == "Custom/Piece")
                    score += 10000f;
                if (r.name.Equals("hull", StringComparison.OrdinalIgnoreCase))
                    score += 100000f;
                if (score > bestScore)
                {
                    best = r;
                    bestScore = score;
                }
            }
            if (best != null && loggedHulls.Add(Utils.GetPrefabName(gameObject)))
                Plugin.Log.LogInfo($"[{Utils.GetPrefabName(gameObject)}] oar material from '{best.name}' " +
                    $"(shader '{best.sharedMaterial.shader.name}')");
            return best;
        }

        internal static Transform MakePart(PrimitiveType type, Transform parent, Material mat, int layer)
        {
            var go = GameObject.CreatePrimitive(type);
            // Primitives come with a collider that would collide with the hull.
            DestroyImmediate(go.GetComponent<Collider>());
            go.layer = layer;
            go.transform.SetParent(parent, false);
            if (mat != null)
                go.GetComponent<MeshRenderer>().sharedMaterial = mat;
            return go.transform;
        }

        // Advances the gears' strokes and poses every fitting and oar: rowing oars
        // sweep and dip with their gear, idle ones blend to their rest pose, and
        // models tuck in when the ship sails or rest display is off.
        private void UpdateOars(int rowMask, int hardMask, int backMask, float dt)
        {
            if (oars.Length == 0)
                return;
            float rate = Plugin.StrokesPerSecond.Value * Mathf.PI * 2f;
            // Back and Easy share the 0.75 rate and Hard runs at 1.2; at 0.5 strokes per second
            // Hard does one stroke in about 1.7 s.
            gearPhase[0] = (gearPhase[0] + dt * rate * 0.75f) % (Mathf.PI * 2f);
            gearPhase[1] = (gearPhase[1] + dt * rate * 0.75f) % (Mathf.PI * 2f);
            gearPhase[2] = (gearPhase[2] + dt * rate * 1.2f) % (Mathf.PI * 2f);
            bool show = Plugin.ShowOars.Value && VisualsOn;
            float length = Plugin.PlaceholderOarLength * (shipCfg != null ? shipCfg.Scale.Value : 1f);

            // Horizontal speed from the position change, so it works on peers that don't simulate
            // the rigidbody.
            float speed = Vector3.ProjectOnPlane(transform.position - lastPosition, Vector3.up).magnitude / dt;
            lastPosition = transform.position;
            // Exponential smoothing with a time constant of about 0.5 s, independent of frame
            // rate.
            speedSmoothed = Mathf.Lerp(speedSmoothed, speed, 1f - Mathf.Exp(-2f * dt));
            bool sailUp = shipComponent != null && shipComponent.IsSailUp();
            // Two thresholds, so the oars don't flicker around one.
            sailing = sailUp && speedSmoothed > (sailing ? 1f : 2f);
            bool stowForSail = sailing && Plugin.ShipUnderSail.Value;

            for (int s = 0; s < fittings.Length; s++)
            {
                if (fittings[s].gameObject.activeSelf != show)
                    fittings[s].gameObject.SetActive(show);
                if (show)
                {
                    fittings[s].localPosition = OarlockLocal(s);
                    // Fittings exist only when the profile asked for them, so profile is non-null
                    // here.
                    fittings[s].localRotation = Quaternion.Euler(profile.FittingPitch,
                        profile.FittingYaw * seatSide[s], profile.FittingRoll * seatSide[s]);
                }
            }

            foreach (var oar in oars)
            {
                if (oar.Pivot.gameObject.activeSelf != show)
                    oar.Pivot.gameObject.SetActive(show);
                if (!show)
                    continue;

                int bit = 1 << oar.Seat;
                bool rowing = (rowMask & bit) != 0;
                bool back = (backMask & bit) != 0;
                bool hard = (hardMask & bit) != 0;
                float phase = back ? gearPhase[0] : hard ? gearPhase[2] : gearPhase[1];
                float side = seatSide[oar.Seat];
                // About 0.67 s to blend fully between rest and rowing.
                oar.Blend = Mathf.MoveTowards(oar.Blend, rowing ? 1f : 0f, dt * 1.5f);
                float sin = Mathf.Sin(phase);
                float cos = Mathf.Cos(phase);
                float sweep = hard ? 32f : 24f;
                float rowYaw = sweep * side * sin * (back ? -1f : 1f);
                float rowPitch = -18f - 10f * cos;
                float restYaw = 75f * side;
                float restPitch = 12f;
                float baseYaw = side > 0f ? 0f : 180f;
                bool ported = profile != null && oar.Seat < portYaw.Length;
                float feather = 0f;
                float restFeather = 0f;

                if (rowing && oar.Blend > 0.5f && oar.Tip != null)
                {
                    oar.Water = WaterLevelAt(oar.Tip.position);
                    oar.WaterSmooth = oar.WaterKnown
                        ? Mathf.Lerp(oar.WaterSmooth, oar.Water, 1f - Mathf.Exp(-5f * dt))
                        : oar.Water;
                    oar.WaterKnown = true;
                }
                else
                {
                    oar.WaterKnown = false;
                }

                if (ported)
                {
                    baseYaw += portYaw[oar.Seat];
                    float portSweep = hard ? profile.SweepHard : profile.SweepEasy;
                    rowYaw = portSweep * side * sin * (back ? -1f : 1f);
                    restYaw = profile.StowAlongHull ? profile.StowYaw * side : 0f;
                    restPitch = profile.StowDip;
                    restFeather = profile.StowAlongHull ? 0f : 90f;
                    // The blade is feathered flat (90°) on the return and squared as the stroke
                    // comes round: full 90 for cos below -0.25, none above 0.15.
                    feather = 90f * (1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(-0.25f, 0.15f, cos)));
                    Vector3 oarlock = OarlockLocal(oar.Seat);
                    float reach = oarModel != null
                        ? (oarModel.Mesh.bounds.max.x - profile.TipInset) * OarScale
                        : length;
                    // The dip that puts the tip at the waterline on a level hull.
                    float restDip = -Mathf.Asin(Mathf.Clamp(
                        (Mathf.Max(0.1f, oarlock.y - profile.Waterline) + 0.05f) / reach, 0f, 0.95f)) * Mathf.Rad2Deg;
                    float dip = restDip;
                    if (oar.WaterKnown)
                    {
                        // The dip that puts the tip just under the water actually
                        // there, allowing for the hull's heel and trim.
                        float yawRad = (baseYaw - portSweep * side * (back ? -1f : 1f)) * Mathf.Deg2Rad;
                        float tiltAcross = transform.right.y * Mathf.Cos(yawRad) - transform.forward.y * Mathf.Sin(yawRad);
                        float tiltUp = transform.up.y;
                        float tiltLength = Mathf.Sqrt(tiltAcross * tiltAcross + tiltUp * tiltUp);
                        float drop = (oar.WaterSmooth - 0.05f - transform.TransformPoint(oarlock).y) / reach;
                        // Solves for the pitch that puts the tip at the water, given the hull's
                        // tilt along the oar's line.
                        float fit = (Mathf.Asin(Mathf.Clamp(drop / tiltLength, -1f, 1f)) - Mathf.Atan2(tiltAcross, tiltUp)) * Mathf.Rad2Deg;
                        // The fitted dip stays within 14° deeper and 8° shallower than the rest
                        // dip, capped at -60° and -1°.
                        dip = Mathf.Clamp(fit, Mathf.Max(restDip - 14f, -60f), Mathf.Min(restDip + 8f, -1f));
                    }
                    rowPitch = dip - profile.DipAmplitude * cos;
                }

                float yaw = Mathf.Lerp(restYaw, rowYaw, oar.Blend);
                float pitch = Mathf.Lerp(restPitch, rowPitch, oar.Blend);
                oar.Pivot.localPosition = OarlockLocal(oar.Seat);
                oar.Pivot.localRotation = Quaternion.Euler(0f, baseYaw + yaw, pitch);
                if (oar.Tip != null)
                {
                    float tipX = oar.Model != null && oarModel != null
                        ? (oarModel.Mesh.bounds.max.x - (profile != null ? profile.TipInset : 0.3f)) * OarScale
                        : length - 0.35f;
                    oar.Tip.localPosition = new Vector3(tipX, 0f, 0f);
                }
                UpdateSplash(oar, rowing, hard);

                if (oar.Model != null)
                {
                    bool atRest = (shipCfg == null || shipCfg.ShowAtRest.Value) && !stowForSail;
                    float target = rowing || atRest ? 1f : 0f;
                    // The first frame jumps straight to the target, so a newly built oar doesn't
                    // slide out.
                    oar.Out = oar.OutKnown ? Mathf.MoveTowards(oar.Out, target, dt * 1.5f) : target;
                    oar.OutKnown = true;
                    float extend = Mathf.SmoothStep(0f, 1f, oar.Out);
                    bool visible = extend > 0.001f;
                    if (oar.Model.gameObject.activeSelf != visible)
                        oar.Model.gameObject.SetActive(visible);
                    // Scaling x toward zero tucks the model in along the shaft; 0.001 avoids a
                    // singular scale.
                    oar.Model.localScale = new Vector3(OarScale * Mathf.Max(extend, 0.001f), OarScale, OarScale);
                    oar.Model.localRotation = ported
                        ? Quaternion.Euler(Mathf.Lerp(restFeather, feather, oar.Blend), 0f, 0f)
                        : Quaternion.identity;
                }
                else
                {
                    float shaftLength = length + OarInboard;
                    oar.Shaft.localRotation = Quaternion.Euler(0f, 0f, 90f);
                    oar.Shaft.localScale = new Vector3(0.07f, shaftLength * 0.5f, 0.07f);
                    // The shaft runs from OarInboard inboard to length outboard of the oarlock, so
                    // its centre is offset by half the difference.
                    oar.Shaft.localPosition = new Vector3((length - OarInboard) * 0.5f, 0f, 0f);
                    oar.Blade.localScale = new Vector3(0.7f, 0.22f, 0.04f);
                    oar.Blade.localPosition = new Vector3(length - 0.35f, 0f, 0f);
                }
            }
        }

        private struct SeatPing
        {
            public float Time;
            public int Gear;
        }
    }
}
