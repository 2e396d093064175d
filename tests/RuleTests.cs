/*
 * Pins down, one rule per test, what the plug-in's jobs rest on: rower bonus parsing, the OBJ mesh
 * and texture loader, config migration, gear shifting, row ping decoding, thrust, seat and oarlock
 * placement, oar visibility and splash effects. Each test starts from the fresh world that World
 * builds. It writes any config or asset files, then calls Load, then spawns ships and steps frames
 * before it checks transforms, ZDO masks, rigidbody forces or the captured log. Files must exist
 * before Load, and ships are checked only after at least one frame.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using static HeaveHo.Tests.JobTests;
using Object = UnityEngine.Object;

namespace HeaveHo.Tests
{
    // The rules, branches and error paths that the jobs rest on.
    public class RuleTests : World
    {
        /// <summary>
        /// Bytes written wherever a test needs a .png file to exist. The tests check only texture
        /// names and whether a texture is present.
        /// </summary>
        private static readonly byte[] Png = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0 };

        /// <summary>
        /// Creates this test's root folder if needed, writes the text there as model.obj and
        /// returns the path, so each call overwrites the same file.
        /// </summary>
        private string Obj(string text)
        {
            string path = Path.Combine(Directory.CreateDirectory(Root).FullName, "model.obj");
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// Force gathered on the ship's rigidbody, read after frames have run, to check oar thrust.
        /// </summary>
        private static Vector3 Force(GameObject ship) => ship.GetComponent<Rigidbody>().GetAccumulatedForce();

        [Fact]
        public void RowerBonusDropsWhatDoesNotParseAndRepeatsTheLastValue()
        {
            Load();
            // The entries that survive are 0.3, -1 and 0.1, because "x" is dropped. The -1 comes
            // back as 0, and rower 3, past the end of the list, repeats the last value, 0.1.
            Plugin.RowerBonuses.Value = " 0.3 , x,-1,0.1";
            Assert.Equal(new[] { 0.3f, 0f, 0.1f, 0.1f }, Enumerable.Range(0, 4).Select(Plugin.RowerBonus));
            // Nothing parses here, so even rower 0 gets a bonus of 0.
            Plugin.RowerBonuses.Value = "x,";
            Assert.Equal(0f, Plugin.RowerBonus(0));
        }

        [Fact]
        public void ObjFacesAreFannedMirroredAndIndexedFromEitherEnd()
        {
            // The quad uses negative indices -5..-2, which count back to vertices 1..4. The
            // pentagon uses 1..5, and its corners become new vertices 4..8.
            var mesh = ObjLoader.Load(Obj("v 0 0 1\nv 1 0 1\nv 1 1 1\nv 0 1 1\nv 0 2 1\nvt 0.5 0.25\n"
                + "f -5/1 -4/1 -3/1 -2/1\nf 1 2 3 4 5\n"));
            // Each face is fanned from its first corner with the winding reversed. The quad
            // (0,1,2,3) gives 0,2,1 and 0,3,2; the pentagon gives 4,6,5, 4,7,6 and 4,8,7.
            Assert.Equal(new[] { 0, 2, 1, 0, 3, 2, 4, 6, 5, 4, 7, 6, 4, 8, 7 }, mesh.triangles);
            // The file's vertex (0,1,1) is mirrored in z.
            Near(new Vector3(0f, 1f, -1f), mesh.vertices[3]);
            Assert.Equal(0.25f, mesh.uv[0].y);
            // The pentagon has no vt references, so its corners get a v of 0.
            Assert.Equal(0f, mesh.uv[4].y);
            // The bounds run x 0..1, y 0..2 and z -1, which centres them at (0.5, 1, -1).
            Near(new Vector3(0.5f, 1f, -1f), mesh.bounds.center);
        }

        [Fact]
        public void ObjNormalsComeFromTheFileOnlyWhenEveryCornerHasOne()
        {
            const string triangle = "v 0 0 0\nv 1 0 0\nv 0 1 0\nvn 1 0 1\n";
            // With every corner referencing the file's normal (1,0,1), it is used mirrored in z.
            Near(new Vector3(1f, 0f, -1f), ObjLoader.Load(Obj(triangle + "f 1//1 2//1 3//1\n")).normals[0]);
            // One corner lacks a normal, so the normal is computed from the triangle in the xy
            // plane instead.
            Near(new Vector3(0f, 0f, -1f), ObjLoader.Load(Obj(triangle + "f 1//1 2 3//1\n")).normals[0]);
        }

        [Fact]
        public void ObjWithoutFacesOrWithIndexZeroIsRefused()
        {
            Assert.Throws<InvalidDataException>(() => ObjLoader.Load(Obj("v 0 0 0\n")));
            Assert.Throws<ArgumentOutOfRangeException>(() => ObjLoader.Load(Obj("v 0 0 0\nv 1 0 0\nf 0 1 2\n")));
        }

        [Fact]
        public void ObjTextureIsTheMtlMapThenAPngJpgOrJpegBesideIt()
        {
            string obj = Obj("");
            // There is no .mtl and no image beside the OBJ, so the result is null.
            Assert.Null(ObjLoader.LoadTexture(obj));
            File.WriteAllBytes(Path.ChangeExtension(obj, ".jpeg"), new byte[] { 0xFF, 0xD8, 0xFF, 0xE0, 0, 0, 0, 0, 0 });
            Assert.Equal("model.jpeg", ObjLoader.LoadTexture(obj).name);
            File.WriteAllBytes(Path.ChangeExtension(obj, ".png"), Png);
            // The material points at a path whose file is absent, so the image named after the OBJ
            // still wins.
            File.WriteAllText(Path.ChangeExtension(obj, ".mtl"), "newmtl oar\nmap_Kd C:\\art\\wood.png\n");
            Assert.Equal("model.png", ObjLoader.LoadTexture(obj).name);
            // Once wood.png sits beside the OBJ, the map's file name is found there and beats
            // model.png.
            File.WriteAllBytes(Path.Combine(Root, "wood.png"), Png);
            Assert.Equal("wood.png", ObjLoader.LoadTexture(obj).name);
        }

        [Fact]
        public void ABrokenOarObjFallsBackToTheBundleThenToPlaceholdersAndTheIconIsShown()
        {
            // An OBJ with a vertex but no faces, and a bundle file that is not a bundle, force
            // both fallbacks in turn.
            File.WriteAllText(Path.Combine(Assets, "oar.obj"), "v 0 0 0\n");
            File.WriteAllText(Path.Combine(Assets, "heaveho"), "not a bundle");
            File.WriteAllBytes(Path.Combine(Assets, "oarIcon.png"), Png);
            Load();
            Assert.Contains("Couldn't load oar.obj: OBJ has no faces", Log.ToString());
            Assert.Contains("Couldn't load 'heaveho' asset bundle", Log.ToString());
            var ship = Seated();
            Frames(2);
            // The oar falls back to a placeholder with exactly one Cylinder child.
            Assert.Single(Named(Named(ship, "HeaveHo_Oar_0")[0].gameObject, "Cylinder"));
            var hud = Resources.FindObjectsOfTypeAll<GameObject>().Single(g => g.name == "HeaveHo_Hud");
            Assert.Contains(hud.GetComponentsInChildren<MeshRenderer>(), r => r.sharedMaterial?.mainTexture != null);
        }

        [Fact]
        public void CfgMovesTheFirstOldKeyFoundOnceTagsOnceAndPurgesReboundSections()
        {
            // Migration sources go in the old sections, and the per-ship section is in the old
            // naming.
            Config("[Old A]\nk = 1\n[Old B]\nk = 2\n[3. Oars - VikingShip]\nOar size = 2\nRetired = 1\n");
            Load();
            // "Missing" has no such key, so Old A's 1 is taken. The description already carries
            // the sync tag and does not get it twice.
            var moved = Cfg.Bind("New", "k", 0, "Moved. [Synced with Server]", from: "Missing/k;Old A/k;Old B/k");
            Assert.Equal(1, moved.Value);
            Assert.Equal("Moved. [Synced with Server]", moved.Description.Description);
            // Old A/k was already moved once, so this bind keeps its default.
            Assert.Equal(0, Cfg.Bind("Newer", "k", 0, "d", from: "Old A/k").Value);
            // A local setting keeps its description without the sync tag.
            Assert.Equal("d", Cfg.Bind("Local", "k", 0, "d", local: true).Description.Description);
            Spawn("VikingShip");
            Frames(1);
            // The old per-ship "Oar size" becomes this ship's Scale once the ship is handled, and
            // that old section is then removed from the file. Old B was never rebound, so it
            // stays.
            Assert.Equal(2f, Plugin.GetShipSettings("VikingShip", null).Scale.Value);
            Assert.Contains("[Old B]", ConfigText);
            Assert.DoesNotContain("[3. Oars - VikingShip]", ConfigText);
        }

        [Fact]
        public void GearStepsOnEdgesWithinBackAndHardAndLeavingResetsIt()
        {
            Load();
            var rowing = Seated().GetComponent<RowingShip>();
            // Holding forward for ten frames is one edge, so the gear steps once.
            Frames(10, 1f);
            Assert.Equal(1, rowing.LocalGear);
            // Five more presses stop at the hard gear, 2.
            Shift(+5);
            Assert.Equal(2, rowing.LocalGear);
            // Nine back presses stop at -1.
            Shift(-9);
            Assert.Equal(-1, rowing.LocalGear);
            // Leaving the seat resets the gear to 0 and clears the local rowing ship.
            Me.AttachStop();
            Frames(1);
            Assert.Equal(0, rowing.LocalGear);
            Assert.Null(RowingShip.LocalRowingShip);
        }

        [Fact]
        public void PingsAreDecodedCheckedAndDroppedWhenStoppedOrStale()
        {
            Load();
            var ship = Spawn("VikingShip");
            Frames(1);
            // Each code packs seat * 4 + mode. With four chairs, seats 1, 2 and 3 show up as
            // rowing. Seat 4, 128 and -33 leave no bit.
            foreach (int code in new[] { 1 * 4 + 3, 2 * 4 + 0, 3 * 4 + 1, 4 * 4 + 2, 128, -33 })
                Row(ship, code);
            Frames(1);
            Assert.Equal(0b1110, Mask(ship, "HeaveHo_RowerMask"));
            // Only seat 1's mode 3 counts as hard.
            Assert.Equal(0b0010, Mask(ship, "HeaveHo_HardMask"));
            // Only seat 2's mode 0 counts as back.
            Assert.Equal(0b0100, Mask(ship, "HeaveHo_BackMask"));
            Row(ship, -2);
            // After 100 idle frames the earlier rowers drop out, while seat 2, pinged again,
            // remains.
            Frames(100);
            Row(ship, 2 * 4 + 0);
            Frames(30);
            Assert.Equal(0b0100, Mask(ship, "HeaveHo_RowerMask"));
            ship.GetComponent<ZNetView>().GetZDO().m_ownedHere = false;
            // A ping that arrives while the ZDO is not owned here is ignored, so seat 0 never
            // joins the mask.
            Row(ship, 0 * 4 + 3);
            ship.GetComponent<ZNetView>().GetZDO().m_ownedHere = true;
            Frames(1);
            Assert.Equal(0b0100, Mask(ship, "HeaveHo_RowerMask"));
        }

        [Fact]
        public void ThrustSkipsRowersOverTheCapButKeepsTheirRankAndOneSideTurnsTheShip()
        {
            Load();
            var ship = Spawn("VikingShip");
            Frames(1);
            Row(ship, 0 * 4 + 3);
            Frames(1);
            // A single rower on one side gives a yaw torque.
            Assert.True(ship.GetComponent<Rigidbody>().GetAccumulatedTorque().y < 0f);
            Row(ship, 1 * 4 + 0);
            // At 13 m/s forward, the forward rower is over the cap and adds no thrust.
            ship.GetComponent<Rigidbody>().linearVelocity = new Vector3(0f, 0f, 13f);
            Frames(1);
            // Only the back rower pushes, with the product the test spells out: 2 × 0.15 × 0.6 ×
            // 1000 = 180 toward the stern.
            Near(new Vector3(0f, 0f, -2f * 0.15f * 0.6f * 1000f), Force(ship), 0.1);
        }

        [Fact]
        public void WithOarPhysicsOffRowingNeitherPushesNorTires()
        {
            Config("[5. Ship: Skiff]\nOar physics = false\n");
            Load();
            var ship = Seated("Skiff");
            Shift(+2);
            Frames(10);
            // The rower still shows in the mask, but the ship gets no force and the player's
            // stamina stays full.
            Assert.Equal(1, Mask(ship, "HeaveHo_RowerMask"));
            Assert.Equal(Vector3.zero, Force(ship));
            Assert.Equal(100f, Me.m_stamina);
        }

        [Fact]
        public void SeatsFollowTheNameFilterAlternateOnTheCentrelineAndStopAt32()
        {
            // Only chairs whose names match "Bench" count as seats, so the sit_box chair at x =
            // 0.9 is ignored, as the expected count of 32 shows.
            Config("[5. Ship: Barge]\nRowing seat names = Bench\n");
            Load();
            var ship = Spawn("Barge", s =>
            {
                // 34 matching benches on the centreline, from z = -1.7 upward, exceed the limit of
                // 32 oars.
                Chair(s, 0.9f, 0f);
                for (int i = 0; i < 34; i++)
                    Chair(s, 0f, i * 0.1f - 1.7f, "bench (" + i + ")");
            });
            Frames(1);
            var oars = Named(ship, "HeaveHo_Oar_");
            Assert.Equal(32, oars.Length);
            // Centreline seats take alternate sides, starting with +x, in the order the chairs
            // were added.
            Assert.Equal(new[] { 1f, -1f, 1f }, oars.Take(3).Select(o => Mathf.Sign(o.localPosition.x)));
            Assert.Equal(-1.7, oars[0].localPosition.z, 0.01);
        }

        [Fact]
        public void PerSeatPlacementSpreadsTheSeatsThatShareARail()
        {
            Config("[5. Ship: Punt]\nOarlock placement = Per seat\nPer seat: oar spacing = 0.8\n");
            Load();
            var ship = Spawn("Punt", s =>
            {
                // Both chairs sit at z = 1 on the same side. With a spacing of 0.8 they are spread
                // to z = 0.6 and 1.4, and both go out to the hull's side at x = 1.5.
                Chair(s, 0.5f, 1f);
                Chair(s, 1f, 1f);
            });
            Frames(1);
            Near(new Vector3(1.5f, 1.4f, 0.6f), Named(ship, "HeaveHo_Oar_0")[0].localPosition, 0.06);
            Near(new Vector3(1.5f, 1.4f, 1.4f), Named(ship, "HeaveHo_Oar_1")[0].localPosition, 0.06);
        }

        [Fact]
        public void AHullThatCantBeMeasuredKeepsTheHandTunedOarlock()
        {
            Load();
            var ship = Spawn("Coracle", s =>
            {
                // Without the hull collider the width can't be measured, so the oarlock stays at
                // the hand-tuned (1.1, 1.1, 0).
                Object.DestroyImmediate(Named(s, "hull")[0].GetComponent<Collider>());
                Chair(s, 0.9f, 0f);
            });
            Frames(1);
            Near(new Vector3(1.1f, 1.1f, 0f), Named(ship, "HeaveHo_Oar_0")[0].localPosition);
        }

        [Fact]
        public void PortedHullsTakeTheNearestPortWithNudges()
        {
            Config("[5. Ship: Longship]\nOar position: out = 0.1\nOar position: up = -0.2\n");
            Load();
            var ship = Spawn("VikingShip");
            Frames(1);
            // The oar sits at the nearest port, moved 0.1 out and 0.2 down.
            Near(new Vector3(2.54f, 0.63f, -1.34f), Named(ship, "HeaveHo_Oar_0")[0].localPosition);
            var tie = new ShipProfile { Ports = new[] { new ShipProfile.Port(1f, -1f, 0f), new ShipProfile.Port(2f, 1f, 0f) } };
            // In a tie between two ports, the first listed is taken.
            Assert.True(tie.NearestPort(0f, out var port));
            Assert.Equal(1f, port.X);
            // A profile with no ports reports failure.
            Assert.False(new ShipProfile { Ports = new ShipProfile.Port[0] }.NearestPort(0f, out _));
        }

        [Fact]
        public void FittedHullsGetAnOarlockAtEachPort()
        {
            // Oarlock and oar models from the asset folder give the Karve a fitting at each of its
            // four ports.
            File.WriteAllText(Path.Combine(Assets, "oarlock_karve.obj"), QuadObj);
            File.WriteAllText(Path.Combine(Assets, "oar.obj"), QuadObj);
            Load();
            var ship = Spawn("Karve");
            Frames(1);
            var fittings = Named(ship, "HeaveHo_Oarlock_");
            Assert.Equal(4, fittings.Length);
            Near(new Vector3(-1f, 0.98f, 2.23f), fittings[1].localPosition);
            Assert.Equal("HeaveHo_Oarlock", fittings[1].GetComponent<MeshRenderer>().sharedMaterial.name);
        }

        [Fact]
        public void OarModelsTuckUnderSailAndOarsHideWhenSwitchedOff()
        {
            File.WriteAllText(Path.Combine(Assets, "oar.obj"), QuadObj);
            Config("[3. Oars and splashes]\nShip the oars under sail = true\n");
            Load();
            var ship = Spawn("VikingShip");
            Frames(1);
            var model = Named(ship, "HeaveHo_OarModel")[0];
            Assert.True(model.gameObject.activeSelf);
            // The sail is up and the ship is moving. After 100 frames the oar model is tucked
            // away.
            ship.GetComponent<Ship>().m_sailUp = true;
            ship.GetComponent<Rigidbody>().linearVelocity = new Vector3(0f, 0f, 5f);
            Frames(100);
            Assert.False(model.gameObject.activeSelf);
            // Turning visuals off hides the whole oar.
            Plugin.GetShipSettings("VikingShip", null).Visuals.Value = false;
            Frames(1);
            Assert.False(Named(ship, "HeaveHo_Oar_0")[0].gameObject.activeSelf);
        }

        [Fact]
        public void PreviewShipsDrawTheirOarsAtRest()
        {
            Load();
            // A ship whose ZNetView never initialises counts as a preview, and its oar is drawn at
            // rest at (0, 75, 12) degrees.
            ZNetView.m_forceDisableInit = true;
            var ship = Spawn("Skiff");
            ZNetView.m_forceDisableInit = false;
            Frames(2);
            Near(new Vector3(0f, 75f, 12f), Named(ship, "HeaveHo_Oar_0")[0].localEulerAngles);
        }

        [Fact]
        public void SplashEffectsSkipUnknownNamesSpawnNetworkedOnesLocallyAndCacheByText()
        {
            Load();
            var networked = new GameObject("vfx_splash_rule");
            networked.AddComponent<ZNetView>();
            ZNetScene.instance.m_prefabs.AddRange(new[] { networked, new GameObject("vfx_fire"), new GameObject("rock_splash") });
            Plugin.EntryEffects.Value = "vfx_rule_missing, vfx_splash_rule";
            // The missing name is logged and skipped. The networked prefab is cloned with its
            // ZNetView left invalid, the init flag is restored afterwards, and the clone is scaled
            // to 1.25.
            SplashEffects.Spawn(Vector3.zero, Quaternion.identity, true, true);
            Assert.Contains("Splash effect 'vfx_rule_missing' not found.", Log.ToString());
            var clone = Resources.FindObjectsOfTypeAll<GameObject>().Single(g => g.name == "vfx_splash_rule(Clone)");
            Assert.False(clone.GetComponent<ZNetView>().IsValid());
            Assert.False(ZNetView.m_forceDisableInit);
            Near(Vector3.one * 1.25f, clone.transform.localScale);
            ZNetScene.instance.m_prefabs.Add(new GameObject("vfx_rule_missing"));
            // The effect text is unchanged, so the cached list is reused and the newly added
            // prefab is still not spawned.
            SplashEffects.Spawn(Vector3.zero, Quaternion.identity, true, false);
            Assert.DoesNotContain(Resources.FindObjectsOfTypeAll<GameObject>(), g => g.name == "vfx_rule_missing(Clone)");
            // New text is resolved again, and the prefab is found this time.
            Plugin.EntryEffects.Value = "vfx_rule_missing";
            SplashEffects.Spawn(Vector3.zero, Quaternion.identity, true, false);
            Assert.Contains(Resources.FindObjectsOfTypeAll<GameObject>(), g => g.name == "vfx_rule_missing(Clone)");
            // Discovery logs the networked splash prefab under the splashes section.
            SplashEffects.Discover();
            Assert.Contains("(4. Splashes): vfx_splash_rule\n", Log.ToString());
        }
    }
}
