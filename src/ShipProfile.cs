using UnityEngine;

namespace HeaveHo
{
    // Per-hull oar layout: where each pin sits, the water line, the stroke speeds and how the
    // oars are stowed. Looked up by the ship prefab's name.
    internal class ShipProfile
    {
        // One oar pin: its sideways offset, its position along the hull and its slant.
        internal struct Port
        {
            public float X;          // toward the rail, meters
            public float Z;          // along the hull, meters
            public float Yaw;        // deviation from straight across the ship, degrees
            public Port(float x, float z, float yaw) { X = x; Z = z; Yaw = yaw; }
        }
        internal Port[] Ports;     // one per seat that has a port, in seat order
        internal float PortY;
        internal float Waterline;
        internal float SweepEasy;  // the pulling speed we can do no harm below, meters/second
        internal float SweepHard;  // the pulling speed at which we are pushing hard
        internal float DipAmplitude;  // how much deeper the oar blade goes into the water at full push
        internal float StowDip;  // how deep the hanging oars sit in the water over the line
        internal float StowYaw;  // how many degrees the pins turn the slack ends back toward the mast
        internal float TipInset;  // how far in over the water the pins sit, as a share of the run out
        internal bool StowAlongHull;  // the pins keep their angle to the hull when stowed
        internal bool OarsOutAtRest;  // the oars go out even when the ship is at rest or coasting
        internal bool Fitting;  // the pins are fitted to the hull with the angles below
        internal float FittingPitch;  // degrees
        internal float FittingYaw;    // degrees
        internal float FittingRoll;   // degrees

        /// <summary>
        /// Any ship name not listed here gets null, and the caller must treat that hull as having
        /// no oars.
        /// </summary>
        internal static ShipProfile For(string ship)
        {
            switch (ship)
            {
                case "VikingShip_Ashlands": return Drakkar;
                case "VikingShip": return Longship;
                case "Karve": return Karve;
                default: return null;
            }
        }

        // The port whose position along the hull is closest to the seat.
        internal bool NearestPort(float seatZ, out Port port)
        {
            port = default(Port);
            float best = float.MaxValue;
            foreach (var candidate in Ports)
            {
                float distance = Mathf.Abs(candidate.Z - seatZ);
                // Strictly less, so on a tie the earlier port in the array wins; with ports in
                // seat order that is the one further aft.
                if (distance < best)
                {
                    best = distance;
                    port = candidate;
                }
            }
            // With an empty Ports array best stays at float.MaxValue, so this returns false and
            // port is left at its default.
            return best < float.MaxValue;
        }

        /// <summary>
        /// The Karve has a single port, so every seat resolves to the same pin; it is also the only
        /// hull that fits its pins at an angle and keeps its oars out at rest.
        /// </summary>
        private static readonly ShipProfile Karve = new ShipProfile
        {
            Ports = new[] { new Port(1.00f, 2.23f, 0f) },
            PortY = 0.98f,
            Waterline = 0.15f,
            SweepEasy = 24f,
            SweepHard = 32f,
            DipAmplitude = 9f,
            StowDip = 2f,
            StowYaw = 80f,
            TipInset = 0.1f,
            StowAlongHull = true,
            OarsOutAtRest = true,
            Fitting = true,
            FittingPitch = -6f, FittingYaw = -14f, FittingRoll = 18f,
        };

        /// <summary>
        /// The longship pins mirror about the middle: sixteen ports 0.9 m apart, from -6.72 to 6.72
        /// along the hull, reaching out widest at 2.46 m amidships.
        /// </summary>
        private static readonly ShipProfile Longship = new ShipProfile
        {
            Ports = new[] {
                new Port(1.26f, -6.72f, 0f), new Port(1.60f, -5.82f, 0f), new Port(1.88f, -4.93f, 0f),
                new Port(2.11f, -4.03f, 0f), new Port(2.27f, -3.14f, 0f), new Port(2.38f, -2.24f, 0f),
                new Port(2.44f, -1.34f, 0f), new Port(2.46f, -0.45f, 0f), new Port(2.46f, 0.45f, 0f),
                new Port(2.44f, 1.34f, 0f), new Port(2.38f, 2.24f, 0f), new Port(2.27f, 3.14f, 0f),
                new Port(2.11f, 4.03f, 0f), new Port(1.88f, 4.93f, 0f), new Port(1.60f, 5.82f, 0f),
                new Port(1.26f, 6.72f, 0f),
            },
            PortY = 0.83f,
            Waterline = 0.5f,
            SweepEasy = 16f,
            SweepHard = 22f,
            DipAmplitude = 8f,
            StowDip = 2f,
            TipInset = 0.1f,
        };

        /// <summary>
        /// The drakkar yaws are signed by position along the hull, so pins at the bow and stern
        /// slant opposite ways, up to 26.6 degrees at either end.
        /// </summary>
        private static readonly ShipProfile Drakkar = new ShipProfile
        {
            Ports = new[] {
                new Port(4.01f, -7.86f, -26.6f), new Port(4.43f, -6.80f, -20.3f),
                new Port(4.84f, -5.68f, -20.2f), new Port(5.15f, -4.71f, -6.6f),
                new Port(5.29f, -3.71f, -6.6f), new Port(5.44f, -2.66f, -6.6f),
                new Port(5.53f, -1.60f, -0.1f), new Port(5.56f, -0.54f, -0.1f),
                new Port(5.56f, 0.54f, 0.1f), new Port(5.53f, 1.60f, 0.1f),
                new Port(5.44f, 2.66f, 6.6f), new Port(5.29f, 3.71f, 6.6f),
                new Port(5.15f, 4.71f, 6.6f), new Port(4.84f, 5.68f, 20.2f),
                new Port(4.43f, 6.80f, 20.3f), new Port(4.01f, 7.86f, 26.6f),
            },
            PortY = 2.94f,
            Waterline = 1.1f,
            SweepEasy = 11f,
            SweepHard = 15f,
            DipAmplitude = 7f,
            StowDip = 3f,
            TipInset = 0.1f,
        };
    }
}
