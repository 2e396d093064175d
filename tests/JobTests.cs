/*
 * Runs each job of the plugin end to end against the stub engine and test doubles. A fact writes
 * config or asset files, calls Load, then spawns or seats into ships, shifts gears and runs
 * frames. It then checks the config text, the log, the local player's fields, named child objects,
 * published masks and rigidbody forces. These helpers come from the World base class. Order inside
 * a fact matters: files written before Load are what it reads, and several checks come only after
 * Frames has run once since the ship appeared.
 */
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using HeaveHo.Shared;
using Nick.Shared;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace HeaveHo.Tests
{
    // One test a job (J1 to J15 in DESIGN.md), each started where the job starts.
    public class JobTests : World
    {
        /// <summary>
        /// An OBJ model of one four-cornered face, 3 long and 0.2 high in the XY plane. J1 expects
        /// it to load as 4 vertices, and J11 adds a fifth vertex and a triangle to it.
        /// </summary>
        internal const string QuadObj = "v 0 0 0\nv 3 0 0\nv 3 0.2 0\nv 0 0.2 0\nf 1 2 3 4\n";

        /// <summary>
        /// Checks each axis on its own with an absolute tolerance, so a failure names the one
        /// component that differs.
        /// </summary>
        internal static void Near(Vector3 expected, Vector3 actual, double tolerance = 0.01)
        {
            Assert.Equal(expected.x, actual.x, tolerance);
            Assert.Equal(expected.y, actual.y, tolerance);
            Assert.Equal(expected.z, actual.z, tolerance);
        }

        [Fact]
        public void J1_LoadBindsSettingsFindsAssetsAndEquipsOldAndNewShips()
        {
            File.WriteAllText(Path.Combine(Assets, "oar.obj"), QuadObj);
            // One ship exists before Load and one after, so the checks cover ships already in the
            // world as well as ships spawned later.
            var before = Spawn("VikingShip");
            Load();
            var after = Spawn("Karve");
            Assert.Contains("Rower strength = 2", ConfigText);
            Assert.Equal(4, Plugin.OarMesh.vertexCount);
            Assert.Single(before.GetComponentsInChildren<RowingShip>(true));
            Assert.Single(after.GetComponentsInChildren<RowingShip>(true));
        }

        [Fact]
        public void J2_SettingsFileKeepsRangesMovesOldKeysPurgesRetiredSectionsAndBindsShipSections()
        {
            Config("[1. Rowing]\nRower strength = 50\n[3. Oars]\nShow oars = false\n[4. HUD]\nOld = 1\n"
                + "[6. Ship: Raft]\nOar physics = false\n");
            Load();
            // 50 in the file comes back as 10, not as 50 or as the default 2 that J1 finds
            // written.
            Assert.Equal(10f, Plugin.RowerStrength.Value);
            // Show oars is read from the old [3. Oars] heading, while J3 writes it under [3. Oars
            // and splashes].
            Assert.False(Plugin.ShowOars.Value);
            Assert.EndsWith("[Synced with Server]", Plugin.RowerStrength.Description.Description);
            Assert.DoesNotContain("[Synced with Server]", Plugin.ShowOars.Description.Description);
            Assert.DoesNotContain("[4. HUD]", ConfigText);
            Assert.DoesNotContain("[3. Oars]", ConfigText);
            Assert.DoesNotContain("[5. Ship: Raft]", ConfigText);
            // The ship section appears only once a Raft exists and a frame has run. Its value from
            // the old [6. Ship: Raft] carries over under the new number.
            Spawn("Raft");
            Frames(1);
            Assert.Contains("[5. Ship: Raft]", ConfigText);
            // The trailing newline makes sure 1.5 is the whole value, not the start of a longer
            // number.
            Assert.Contains("Fixed: distance from centerline = 1.5\n", ConfigText);
            Assert.Contains("Oar physics = false", ConfigText);
            Assert.DoesNotContain("[6. Ship: Raft]", ConfigText);
        }

        [Fact]
        public void J3_ClientTakesServerValuesLiveAndGetsItsOwnBackOnLeaving()
        {
            Config("[3. Oars and splashes]\nShow oars = false\n");
            Load();
            // A second config file plays the server. Strength and the Raft seat filter are added
            // for syncing, while Show oars is only bound.
            var serverFile = new ConfigFile(Path.Combine(Root, "server.cfg"), false);
            var server = new ServerSettings(Plugin.ModGuid, serverFile, new ManualLogSource("server"));
            var strength = serverFile.Bind("1. Rowing", "Rower strength", 7f, new ConfigDescription(""));
            server.Add(strength);
            server.Add(serverFile.Bind("5. Ship: Raft", "Rowing seat names", "oar", new ConfigDescription("")));
            serverFile.Bind("3. Oars and splashes", "Show oars", true, new ConfigDescription(""));
            ZNet serverNet = new ZNet(true), clientNet = new ZNet(false);
            ZRoutedRpc serverRpc = new ZRoutedRpc(), clientRpc = new ZRoutedRpc();
            // Each round runs the server's update under the server's instances and a client frame
            // under the client's. It then delivers each side's RPCs to the other, client first.
            void Exchange()
            {
                (ZNet.instance, ZRoutedRpc.instance) = (serverNet, serverRpc);
                server.Update();
                (ZNet.instance, ZRoutedRpc.instance) = (clientNet, clientRpc);
                Engine.RunFrame();
                clientRpc.DeliverTo(serverRpc);
                serverRpc.DeliverTo(clientRpc);
            }
            Exchange();
            Assert.Equal(7f, Plugin.RowerStrength.Value);
            // Show oars stays false although the server bound it as true, since it was never added
            // to the synced set.
            Assert.False(Plugin.ShowOars.Value);
            Assert.Contains("Using the server's values", Log.ToString());
            Assert.Equal("oar", Plugin.GetSeatNameFilter("Raft").Value);
            strength.Value = 5f;
            Exchange();
            Assert.Equal(5f, Plugin.RowerStrength.Value);
            (ZNet.instance, ZRoutedRpc.instance) = (null, null);
            Engine.RunFrame();
            Assert.Equal(2f, Plugin.RowerStrength.Value);
            Assert.False(Plugin.ShowOars.Value);
            Assert.Contains("Rower strength = 2\n", ConfigText);
        }

        [Fact]
        public void J4_RowingSeatsLeaveOutTheHelmAndOtherPoses()
        {
            Load();
            var ship = Spawn("Dinghy", s =>
            {
                // Going by the log lines, the two numbers are the sit point's x and z, with height
                // 0.60. The seat at z -5 is logged as the helm, and the bed as another pose,
                // leaving two oars.
                Chair(s, 0.9f, 0f);
                Chair(s, -0.9f, 0f);
                Chair(s, 0.5f, -5f);
                Chair(s, 0.9f, 2f, "bed", "attach_bed");
            });
            Frames(1);
            Assert.Equal(2, Named(ship, "HeaveHo_Oar_").Length);
            Assert.Contains("(0.50,0.60,-5.00) excluded (helm)", Log.ToString());
            Assert.Contains("anim='attach_bed' sit=(0.90,0.60,2.00) excluded", Log.ToString());
            Spawn("Dinghy", s => Chair(s, 0.5f, -5f));
            // Splitting into two pieces means the helm exclusion appears once in the whole log, so
            // the second Dinghy's helm is not logged again.
            Assert.Equal(2, Log.ToString().Split("excluded (helm)").Length);
        }

        [Fact]
        public void J5_ForwardAtAnOarShiftsTheGearInsteadOfWalking()
        {
            Load();
            Seated();
            Assert.Contains(Me.m_messages, m => m.StartsWith("TopLeft:"));
            Shift(+1);
            Assert.Equal(1, RowingShip.LocalRowingShip.LocalGear);
            Frames(1, 1f);
            // J15 makes the same Frames(1, 1f) call after unloading and expects forward movement,
            // so a zero direction here shows the forward input went to the gear.
            Assert.Equal(Vector3.zero, Me.m_moveDir);
            // No centre message while the HUD is loaded; J14 unloads the HUD first and then gets
            // one per gear step.
            Assert.DoesNotContain(Me.m_messages, m => m.StartsWith("Center:"));
        }

        [Fact]
        public void J6_RowingSpendsStaminaByGearAndTheExhaustedRest()
        {
            Load();
            var ship = Seated();
            Shift(+1);
            float start = Me.m_stamina;
            Frames(50);
            // Over the same 50 frames, gear 2 costs 3.0 stamina against 1.2 for gear 1, each
            // within 0.05.
            Assert.Equal(start - 1.2, Me.m_stamina, 0.05);
            Shift(+1);
            start = Me.m_stamina;
            Frames(50);
            Assert.Equal(start - 3.0, Me.m_stamina, 0.05);
            // Once out of breath the rower leaves the mask and stays out at 29 stamina, rowing
            // again only at 30. The rest therefore runs to a recovery level, not just until
            // stamina is above zero.
            Me.m_stamina = 0.4f;
            Frames(2);
            Assert.Equal(0, Mask(ship, "HeaveHo_RowerMask"));
            Me.m_stamina = 29f;
            Frames(2);
            Assert.Equal(0, Mask(ship, "HeaveHo_RowerMask"));
            Me.m_stamina = 30f;
            Frames(2);
            Assert.Equal(1, Mask(ship, "HeaveHo_RowerMask"));
        }

        [Fact]
        public void J7_TheOwnerPublishesTheCrewsPingsAsMasks()
        {
            Load();
            var ship = Seated("VikingShip", 2);
            Shift(+2);
            Row(ship, 1 * 4 + 0);
            Frames(1);
            // The rower mask 0b110 holds seats 1 and 2. The local player's gear 2 sets the hard
            // bit of seat 2, and the ping from seat 1 shows as backing water.
            Assert.Equal(0b110, Mask(ship, "HeaveHo_RowerMask"));
            Assert.Equal(0b100, Mask(ship, "HeaveHo_HardMask"));
            Assert.Equal(0b010, Mask(ship, "HeaveHo_BackMask"));
            Me.AttachStop();
            Frames(2);
            // Leaving clears only bit 2, which shows the local player held seat 2.
            Assert.Equal(0b010, Mask(ship, "HeaveHo_RowerMask"));
        }

        [Fact]
        public void J8_RowersPushTheShipForward()
        {
            Load();
            var body = Seated().GetComponent<Rigidbody>();
            Shift(+2);
            Near(new Vector3(0f, 0f, 2f * 0.25f * 1000f), body.GetAccumulatedForce());
            // Forces are cleared at the start of every frame, so reaching 0.5 on z after 50 frames
            // needs the push applied again in each one.
            Frames(50);
            Assert.Equal(0.5, body.linearVelocity.z, 0.05);
        }

        [Fact]
        public void J9_OarlocksSitAtTheRailMeasuredBesideTheSeats()
        {
            Load();
            var skiff = Spawn("Skiff");
            Frames(1);
            // Oar 0 sits on the +x side at z -1 and oar 3 mirrored on -x at z +1, both 1.3 up,
            // within 0.03.
            Near(new Vector3(1.5f, 1.3f, -1f), Named(skiff, "HeaveHo_Oar_0")[0].localPosition, 0.03);
            Near(new Vector3(-1.5f, 1.3f, 1f), Named(skiff, "HeaveHo_Oar_3")[0].localPosition, 0.03);
        }

        [Fact]
        public void J10_EachSeatGetsAnOarThatSweepsWhileRowing()
        {
            Load();
            var ship = Spawn("Skiff");
            Frames(1);
            var oar = Named(ship, "HeaveHo_Oar_0")[0];
            Assert.Equal(4, Named(ship, "HeaveHo_Oar_").Length);
            // With no oar.obj written, the oar's model is a primitive child named Cylinder.
            Assert.Single(Named(oar.gameObject, "Cylinder"));
            Assert.Equal("Custom/Piece", oar.GetComponentsInChildren<MeshRenderer>()[0].sharedMaterial.shader.name);
            Frames(60);
            // With nobody rowing, 60 frames bring each oar to its rest pose of 75 degrees yaw and
            // 12 degrees roll.
            Near(new Vector3(0f, 75f, 12f), oar.localEulerAngles);
            Sit(ship, 0);
            Frames(1);
            Shift(+1);
            Frames(40);
            float yaw = oar.localEulerAngles.y;
            Frames(20);
            Assert.NotEqual(yaw, oar.localEulerAngles.y, 1);
            // Adding 180 and wrapping maps a yaw within 25 degrees of 0 onto 155 to 205. For
            // example, 350 becomes 170 and 20 becomes 200, so the sweep can cross zero without a
            // wrap test.
            Assert.InRange((oar.localEulerAngles.y + 180f) % 360f, 180f - 25f, 180f + 25f);
        }

        [Fact]
        public void J11_ShipsTakeTheirOwnObjModelElseTheSharedOne()
        {
            File.WriteAllText(Path.Combine(Assets, "oar.obj"), QuadObj);
            File.WriteAllText(Path.Combine(Assets, "oar_longship.obj"), QuadObj + "v 0 0 1\nf 1 2 5\n");
            Load();
            // 7 is the quad's four corners plus the triangle's three, although the file has only
            // five vertex lines, so each face corner becomes its own vertex.
            Assert.Equal(7, Plugin.OarFor("VikingShip").Mesh.vertexCount);
            Assert.Same(Plugin.OarMesh, Plugin.OarFor("Karve").Mesh);
            File.Delete(Path.Combine(Assets, "oar_longship.obj"));
            // Deleting the file after Load changes nothing, so models are read at load and kept.
            Assert.Equal(7, Plugin.OarFor("VikingShip").Mesh.vertexCount);
            var ship = Spawn("VikingShip");
            Frames(1);
            Assert.Same(Plugin.OarFor("VikingShip").Mesh, Named(ship, "HeaveHo_OarModel")[0].GetComponent<MeshFilter>().sharedMesh);
        }

        [Fact]
        public void J12_BladesSplashAsTheyEnterAndLeaveTheWater()
        {
            Load();
            ZNetScene.instance.m_prefabs.AddRange(new[] { new GameObject("vfx_test_in"), new GameObject("vfx_test_out") });
            Plugin.EntryEffects.Value = "vfx_test_in";
            Plugin.ExitEffects.Value = "vfx_test_out";
            Seated();
            Shift(+1);
            Frames(200);
            // Clones are recognised by the (Clone) suffix that instantiating adds to the prefab's
            // name.
            GameObject[] Clones(string name) => Resources.FindObjectsOfTypeAll<GameObject>().Where(g => g.name == name + "(Clone)").ToArray();
            Assert.NotEmpty(Clones("vfx_test_in"));
            Assert.NotEmpty(Clones("vfx_test_out"));
            Near(new Vector3(0f, 30.02f, 0f), new Vector3(0f, Clones("vfx_test_in")[0].transform.position.y, 0f));
            Me.AttachStop();
            // 450 frames after leaving the seat no entry splash remains, so the spawned splashes
            // are destroyed again.
            Frames(450);
            Assert.Empty(Clones("vfx_test_in"));
        }

        [Fact]
        public void J13_TheHudShowsTheGearAtTheAnchorWhileRowing()
        {
            Load();
            Seated();
            Frames(1);
            var hud = Resources.FindObjectsOfTypeAll<GameObject>().Single(g => g.name == "HeaveHo_Hud");
            Assert.True(hud.activeSelf);
            Near(RowingShip.LocalRowingShip.LocalHudAnchor, hud.transform.position);
            // Named matches by prefix, so the exact-name test keeps the HeaveHo_HudArrows row out
            // of the count.
            int Arrows() => Named(hud, "HeaveHo_HudArrow").Count(a => a.gameObject.activeSelf && a.name == "HeaveHo_HudArrow");
            Assert.Equal(0, Arrows());
            Shift(+2);
            Frames(1);
            Assert.Equal(2, Arrows());
            float ahead = Named(hud, "HeaveHo_HudArrows")[0].localScale.x;
            // Three steps down from gear 2 end at -1, giving one arrow, and the row's x scale
            // flips sign so it points the other way.
            Shift(-3);
            Frames(1);
            Assert.Equal(1, Arrows());
            Assert.Equal(-ahead, Named(hud, "HeaveHo_HudArrows")[0].localScale.x);
            Me.AttachStop();
            Frames(2);
            Assert.False(hud.activeSelf);
        }

        [Fact]
        public void J14_MessagesComeFromTheEnglishStrings()
        {
            Load();
            RowerHud.Unload();
            Seated();
            Shift(+2);
            Shift(-3);
            Shift(+2);
            Me.m_stamina = 0f;
            Frames(1);
            // Shifts of +2, -3 and +2 walk the gears 0, 1, 2, 1, 0, -1, 0, 1 with one message per
            // step. Zero stamina then adds the out-of-breath line, making nine entries with the
            // opening help.
            Assert.Equal(new[]
            {
                "TopLeft: <color=yellow><b>$KEY_Forward</b></color> pull harder, <color=yellow><b>$KEY_Backward</b></color> "
                    + "ease off, then back water, <color=yellow><b>$KEY_Jump</b></color> leave the seat",
                "Center: > Easy stroke", "Center: >> Pull hard", "Center: > Easy stroke", "Center: Resting",
                "Center: < Back water", "Center: Resting", "Center: > Easy stroke", "Center: Out of breath: resting until you recover",
            }, Me.m_messages);
        }

        [Fact]
        public void J15_UnloadTakesEverythingAway()
        {
            Load();
            var ship = Seated();
            Shift(+1);
            // In the stub, Destroy with no delay removes the plugin at once, so the checks follow
            // without running a frame.
            Object.Destroy(Plugin);
            Plugin = null;
            Assert.Empty(ship.GetComponentsInChildren<RowingShip>(true));
            Assert.Empty(Named(ship, "HeaveHo_"));
            Assert.DoesNotContain(Resources.FindObjectsOfTypeAll<GameObject>(), g => g.name.StartsWith("HeaveHo_"));
            Assert.False(RowerHud.Working);
            // A translation key now comes back unchanged, so the plugin's strings went with it.
            Assert.Equal("heaveho_tired", Translations.T("heaveho_tired"));
            Frames(1, 1f);
            Assert.Equal(Vector3.forward, Me.m_moveDir);
            Assert.Empty(Spawn("Karve").GetComponentsInChildren<RowingShip>(true));
        }
    }
}
