/*
 * The player's gear through the plug-in as the host runs it: pickups, the status bar on the pouch's
 * lid, the ammo pouch, weapons and powerups. Each test starts and ends with a new game on MAP01.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using DoomLoader.Doom;
using DoomLoader.Unity;
using FistVR;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace DoomLoader.Tests
{
    [Collection("Game")]
    public class GearTests
    {
        private readonly Game _game;
        public GearTests(Game game) { _game = game; }

        AmmoSystem Ammo { get { return _game.All<AmmoSystem>().Single(); } }
        static FVRViveHand Hand(int i) { return GM.CurrentMovementManager.Hands[i]; }
        static string Held(FVRViveHand h) { return ((FVRPhysicalObject)h.CurrentInteractable).ObjectWrapper.ItemID; }
        static FVRPhysicalObject Spawn(string id) { return Object.Instantiate(IM.OD[id].GetGameObject()).GetComponent<FVRPhysicalObject>(); }

        /// <summary>Empty hands, full health and a new game (pistol start) on MAP01.</summary>
        void Fresh()
        {
            // Both hands are emptied before the new game starts, and health is reset first. The
            // map setting has to be written before "New game" is pressed, because the new game
            // reads it. The half second of run time lets the level come up before a test goes on.
            Hand(0).Release(); Hand(1).Release();
            GM.CurrentPlayerBody.ResetHealth();
            _game.Setting("General", "Map").BoxedValue = "MAP01";
            _game.Press("New game");
            _game.Run(0.5f);
        }

        /// <summary>The nearest zombieman still standing.</summary>
        ClassicMonster Zombie()
        {
            // First throws when every zombieman is dead. Squared distance gives the same nearest
            // one as true distance, without a square root.
            return _game.All<ClassicMonster>().Where(m => m.Def.DoomType == 3004 && !m.IsDead)
                .OrderBy(m => (m.transform.position - GM.CurrentPlayerRoot.position).sqrMagnitude).First();
        }

        /// <summary>The status bar's pixels, and which of its areas differ between two of them.</summary>
        byte[] Bar()
        {
            // Single throws unless exactly one renderer is named StatusBar. That means a WAD
            // without STBAR can't use Bar.
            var tex = _game.All<MeshRenderer>().Single(r => r.name == "StatusBar").sharedMaterial.mainTexture;
            // The clone is a snapshot of the bytes at this moment. Later redraws of the texture's
            // Data don't change it, so two snapshots can be compared.
            return (byte[])Traverse.Create(tex).Field("Data").GetValue<byte[]>().Clone();
        }

        static string Areas(byte[] a, byte[] b)
        {
            string areas = "";
            for (int i = 0; i < a.Length; i++)
                if (a[i] != b[i])
                {
                    // Each pixel takes four bytes, and the bar is StatusBar.Width pixels wide. So
                    // i / 4 % Width is the pixel's column. For example, i = 4 * (Width + 50) is
                    // row 1, column 50, which falls in "health".
                    int x = i / 4 % StatusBar.Width;
                    // Columns 0–47 are ready, 48–103 health, 104–142 arms, 143–178 face, 179–235
                    // armor, 236–248 keys, and the rest counts.
                    string area = x < 48 ? "ready" : x < 104 ? "health" : x < 143 ? "arms" : x < 179 ? "face" : x < 236 ? "armor" : x < 249 ? "keys" : "counts";
                    // Each area is added once, however many of its bytes differ. The result is
                    // space-separated, in the order the areas were first seen.
                    if (!areas.Contains(area)) areas += area + " ";
                }
            return areas;
        }

        [Fact]
        public void WalkingOntoItemsAndDropsTakesThemForGoodAndCountsThem()
        {
            Fresh();
            try
            {
                FVRPlayerBody body = GM.CurrentPlayerBody;
                // Health is full at 5000, so 2500 leaves 50 %.
                body.RegisterPlayerHit(2500f);                   // down to 50 %
                int mark = _game.Mark();
                _game.WalkTo(_game.Spot(-160, 32));              // a stimpack
                // The stimpack's 10 points bring 50 % up to 60 %.
                Assert.Equal(60, Mathf.RoundToInt(Ammo.HealthPercent()));
                Assert.Contains(_game.All<AudioSource>(), s => s.clip != null && s.clip.name == "DSITEMUP");
                Assert.Equal("PICKED UP STIMPACK.", Traverse.Create(_game.All<BitmapText>().Single()).Field("_text").GetValue<string>());
                _game.WalkTo(_game.Spot(248, 112));              // past a stimpack, onto a health bonus
                _game.WalkTo(_game.Spot(600, 128));              // past an armor bonus, onto a clip
                // 60, plus 10 from the stimpack passed on the way, plus 1 from the health bonus,
                // gives 71.
                Assert.Equal(71, Mathf.RoundToInt(Ammo.HealthPercent()));
                Assert.Equal(1f, Ammo.Status.Armor);
                // The pistol start's 50 bullets plus the clip's 10 give 60.
                Assert.Equal(60, Ammo.Pool[DoomAmmo.Bullets]);

                // A zombieman's clip, where he fell.
                var clips = _game.All<MeshRenderer>().Where(r => r.name == "Sprite_CLIPA0").ToList();
                // The clip sprites that existed before the kill were listed first. The zombieman's
                // drop is then the one renderer not in that list, and Single proves exactly one
                // appeared.
                Zombie().Hurt(1000);
                _game.Run(1f);
                _game.WalkTo(_game.All<MeshRenderer>().Single(r => r.name == "Sprite_CLIPA0" && !clips.Contains(r)).transform.position);
                Assert.Contains("Picked up Clip (dropped) -> ", _game.LogSince(mark));

                // Built again, the map leaves out what was taken; at the exit switch the bonuses count.
                int taken = Regex.Matches(_game.LogSince(mark), @"\] Picked up (?!Clip \(dropped)").Count;
                // Dropped clips are left out of the count, since they aren't among the map's 45
                // placed pickups. If 5 map pickups were taken, the rebuilt map logs "Placed 40
                // pickups".
                _game.Press("Load");
                Assert.Contains("Placed " + (45 - taken) + " pickups", _game.LogSince(mark));
                _game.WalkTo(_game.Spot(216, -640));
                // The feet are moved to the switch first. Then the hand is put a metre above the
                // switch's spot, and the short run lets the exit trigger.
                Hand(0).transform.position = _game.Spot(216, -616) + Vector3.up;
                _game.Run(0.1f);
                // The items tally equals the number of health and armor bonuses logged as picked
                // up, out of the map's 24.
                Assert.Contains("items " + Regex.Matches(_game.LogSince(mark), @"\] Picked up (Health|Armor) bonus").Count + "/24 (", _game.LogSince(mark));
            }
            finally { Fresh(); }
        }

        [Fact]
        public void StatusBarOnThePouchLidShowsWhatChanges()
        {
            try
            {
                // There is no Fresh before this: Load itself resets health and builds MAP02.
                _game.Load("MAP02");
                byte[] bar = Bar();
                _game.WalkTo(_game.Spot(496, -608));             // a clip
                // Arguments are evaluated left to right. The first is the old snapshot, and the
                // assignment then stores the new one in bar, so each step is compared with the one
                // before it.
                string areas = Areas(bar, bar = Bar());
                Assert.Contains("ready", areas);
                Assert.Contains("counts", areas);
                _game.WalkTo(_game.Spot(240, -640));             // an armor bonus
                Assert.Contains("armor", Areas(bar, bar = Bar()));
                _game.WalkTo(_game.Spot(856, -320));             // the red keycard
                Assert.Contains("keys", Areas(bar, bar = Bar()));
                BitmapText lid = _game.All<BitmapText>().Single();
                Assert.Equal("PICKED UP A RED\nKEYCARD.", Traverse.Create(lid).Field("_text").GetValue<string>());
                GM.CurrentPlayerBody.RegisterPlayerHit(2500f);
                // Only 0.02 s passes, so the face is caught while it still flinches.
                _game.Run(0.02f);
                areas = Areas(bar, Bar());
                Assert.Contains("health", areas);
                Assert.Contains("face", areas);                  // he flinches
                _game.Run(3f);
                // After three seconds the pickup message has cleared from the lid.
                Assert.Equal("", Traverse.Create(lid).Field("_text").GetValue<string>());
            }
            finally { Fresh(); }
        }

        [Fact]
        public void WithoutStbarTheLidShowsTheIconCountersAndTheFace()
        {
            // freedoom2 with its STBAR lump renamed.
            byte[] wad = File.ReadAllBytes(Iwad.Doom2);
            // A WAD header holds the lump count at byte 4 and the directory offset at byte 8. Each
            // directory entry is 16 bytes, and its 8-byte name starts at entry offset 8.
            int count = System.BitConverter.ToInt32(wad, 4), dir = System.BitConverter.ToInt32(wad, 8);
            for (int i = 0; i < count; i++)
                if (System.Text.Encoding.ASCII.GetString(wad, dir + i * 16 + 8, 8).TrimEnd('\0') == "STBAR") wad[dir + i * 16 + 8] = (byte)'X';
            // The changed WAD and the separate game folder are both placed in the shared game
            // folder, and the finally block removes them.
            string path = Path.Combine(_game.Folder, "nostbar.wad"), game = Path.Combine(_game.Folder, "nofont");
            File.WriteAllBytes(path, wad);
            int mark = _game.Mark();
            try
            {
                // WadPath must be set before Fresh, so that the new game loads the changed WAD.
                _game.Setting("General", "WadPath").BoxedValue = path;
                Fresh();
                Assert.Contains("Status bar: the WAD has no STBAR, keeping the icon lid.", _game.LogSince(mark));
                Assert.DoesNotContain(_game.All<MeshRenderer>(), r => r.name == "StatusBar");
                Assert.True(_game.All<MeshRenderer>().Single(r => r.name == "Face").enabled);
                BitmapText lid = _game.All<BitmapText>().Single();
                // The pistol start shows as 100 % health, 0 % armor and 50 of 200 bullets, with
                // sprite names in braces.
                Assert.Contains("{MEDIA0}100% {ARM1A0}  0%\n{CLIPA0} 50/200", Traverse.Create(lid).Field("_text").GetValue<string>());

                // Without the STCFN font too, a session of its own (the lid is built once) gets the plain-text lid in Arial.
                for (int i = 0; i < count; i++)
                    if (System.Text.Encoding.ASCII.GetString(wad, dir + i * 16 + 8, 5) == "STCFN") wad[dir + i * 16 + 8] = (byte)'X';
                // The same bytes are written again, now with every lump whose name starts with
                // STCFN renamed as well.
                File.WriteAllBytes(path, wad);
                Directory.CreateDirectory(Path.Combine(game, "BepInEx", "config"));
                File.WriteAllText(Path.Combine(game, "BepInEx", "config", "local.doomloader.cfg"), "[General]\nWadPath = " + path + "\nMap = MAP01\n");
                // The host runs as a separate dotnet process. The new folder is both its working
                // directory and its HOME, it presses Load, and its standard output is returned
                // after it exits.
                string log = Game.Session(game, game, "Load");
                Assert.Contains("Pouch skin from the WAD: no HUD font, keeping the TTF", log);
                Assert.Contains("Doom font not found next to the DLL; using Arial.", log);
                Assert.DoesNotContain("Exception", log);
            }
            finally
            {
                // WadPath is restored before Fresh, so the shared game goes back to the normal WAD
                // before the file is deleted.
                _game.Setting("General", "WadPath").BoxedValue = Iwad.Doom2;
                Fresh();
                File.Delete(path);
                if (Directory.Exists(game)) Directory.Delete(game, true);
            }
        }

        [Fact]
        public void PouchTurnsLoadersIntoAmmoAndHandsThemOutForTheGunInTheOtherHand()
        {
            Fresh();
            FVRViveHand left = Hand(0), right = Hand(1);
            var guns = new List<FVRPhysicalObject>();
            try
            {
                AmmoSystem ammo = Ammo;
                // Each row holds a gun's item id, a loader for it, and how many rounds that loader
                // puts in the pool.
                foreach (var row in new[] { new[] { "M9A1", "MagazineM9A1", "15" }, new[] { "SW686", "Speedloader686", "6" },
                    new[] { "SKS", "StripperClipSKS", "10" }, new[] { "I37Shorty", "Cartridge12gBuckshot", "1" }, new[] { "M203", "Grenade40mmHE", "1" } })
                {
                    guns.Add(Spawn(row[0]));
                    // The right hand holds the gun, so the pouch knows which loader to hand out.
                    right.RetrieveObject(guns[guns.Count - 1]);
                    left.transform.position = ammo.PouchTransform.position;
                    left.RetrieveObject(Spawn(row[1]));
                    _game.Run(0.02f);
                    // The pool is keyed by the kind mapped from the loader's round type, not by
                    // the loader itself.
                    DoomAmmo kind = AmmoSystem.AmmoFor(IM.OD[row[1]].RoundType);
                    int before = ammo.Pool[kind];
                    // Releasing inside the pouch turns the loader into rounds. For example, the
                    // M9A1 magazine adds 15.
                    left.Release();                              // let go in the pouch
                    _game.Run(0.02f);
                    Assert.Equal(before + int.Parse(row[2]), ammo.Pool[kind]);
                    // Gripping in the pouch hands out the same loader for the gun in the right
                    // hand, and its rounds leave the pool, which returns to the count before.
                    left.Grip();                                 // grab in the pouch
                    _game.Run(0.02f);
                    Assert.Equal(row[1], Held(left));
                    Assert.Equal(before, ammo.Pool[kind]);
                    Component got = (Component)left.CurrentInteractable;
                    // The hand is lifted out of the pouch before letting go, so the loader isn't
                    // put back in. It is then destroyed.
                    left.transform.position += Vector3.up;
                    left.Release();
                    Object.Destroy(got.gameObject);
                    _game.Run(0.02f);
                }
                // No rockets left for another grenade: the pouch flashes red.
                MeshRenderer box = _game.All<MeshRenderer>().Single(r => r.name == "Box");
                Material plain = box.sharedMaterials[0];
                left.transform.position = ammo.PouchTransform.position;
                // The last row was the M203 grenade, and its rounds have gone back out. With none
                // left, the grip yields nothing.
                left.Grip();
                _game.Run(0.02f);
                Assert.Null(left.CurrentInteractable);
                Assert.NotSame(plain, box.sharedMaterials[0]);
                _game.Run(0.3f);
                // The red flash lasts less than 0.3 s, and then the box's first material is the
                // plain one again.
                Assert.Same(plain, box.sharedMaterials[0]);
            }
            finally
            {
                // Fresh runs before the guns are destroyed, so both hands release them first.
                Fresh();
                foreach (FVRPhysicalObject gun in guns) Object.Destroy(gun.gameObject);
            }
        }

        [Fact]
        public void WeaponsHoverUntilClaimedAndFollowTheSlotSettings()
        {
            string poses = Path.Combine(_game.Folder, "BepInEx", "config", "GlovesTan3Poses");
            // A drop chance of 1 makes the killed zombieman's drop a weapon every time.
            _game.Setting("Monsters", "WeaponDropChance").BoxedValue = 1f;
            Fresh();
            try
            {
                FVRViveHand left = Hand(0), right = Hand(1);
                Assert.Equal("M9A1", Held(right));
                byte[] bar = Bar();
                Vector3 spot = _game.Spot(1536, -160);             // the shotgun
                // Stopping a metre short of the shotgun shows that a weapon isn't taken by walking
                // near it.
                _game.WalkTo(spot - GM.CurrentPlayerRoot.forward);
                FVRFireArm shotgun = _game.All<FVRFireArm>().OrderBy(g => (g.transform.position - spot).sqrMagnitude).First();
                // The shotgun hovers 0.5–0.6 m above the floor of its spot.
                Assert.InRange(shotgun.transform.position.y - spot.y, 0.5f, 0.6f);
                int mark = _game.Mark();
                left.transform.position = shotgun.transform.position;
                left.Grip();
                // The claim happens on the grip, and it adds the shotgun's 8 shells and redraws
                // the arms area.
                _game.Run(0.1f);
                Assert.Same(shotgun, left.CurrentInteractable);
                Assert.Contains("You got the Shotgun! +8 Shells", _game.LogSince(mark));
                Assert.Equal(8, Ammo.Pool[DoomAmmo.Shells]);
                Assert.Contains("arms", Areas(bar, Bar()));
                Zombie().Hurt(1000);
                _game.Run(1f);
                Assert.Contains("Placed Pistol as M9A1", _game.LogSince(mark));

                left.Release();
                // With random guns on, the new game's pistol comes from the four-gun pool.
                _game.Press("Random guns");
                _game.Press("New game");
                _game.Run(0.5f);
                Assert.Contains("Random Pistol pool: 4 guns (Beretta92FS, M9A1, M9A3, SW686)", _game.LogSince(mark));
                Assert.Contains(Held(right), new[] { "Beretta92FS", "M9A1", "M9A3", "SW686" });

                Directory.CreateDirectory(poses);
                // This pose file matches only M9A3. With "Posed guns only" set, the pool narrows
                // to that one gun.
                File.WriteAllText(Path.Combine(poses, "m9a3.json"),
                    "{\"format\":\"gt3poses\",\"match\":{\"itemIds\":[\"M9A3\"]},\"poses\":[{\"slot\":\"grip\",\"joints\":[{\"p\":[0,0,0]}]}]}");
                _game.Press("Posed guns only");
                _game.Press("New game");
                _game.Run(0.5f);
                Assert.Equal("M9A3", Held(right));
            }
            finally
            {
                // The finally block restores the defaults. It presses "Random guns" until
                // Randomize is Off, turns "Posed guns only" off if it is on, and removes the pose
                // folder.
                _game.Setting("Monsters", "WeaponDropChance").BoxedValue = 0.25f;
                while ((RandomWeapons)_game.Setting("Weapons", "Randomize").BoxedValue != RandomWeapons.Off) _game.Press("Random guns");
                if ((bool)_game.Setting("Weapons", "PosedWeaponsOnly").BoxedValue) _game.Press("Posed guns only");
                if (Directory.Exists(poses)) Directory.Delete(poses, true);
                Fresh();
            }
        }

        /// <summary>Walks to a powerup, grabs its attachment and mounts it on the pistol's rail.</summary>
        FVRFireArmAttachment Mount(double x, double y)
        {
            Vector3 spot = _game.Spot(x, y);
            _game.WalkTo(spot);
            // The attachment nearest the powerup's spot is taken as the one it placed.
            FVRFireArmAttachment part = _game.All<FVRFireArmAttachment>().OrderBy(a => (a.transform.position - spot).sqrMagnitude).First();
            Hand(0).transform.position = part.transform.position;
            Hand(0).Grip();
            _game.Run(0.04f);
            Assert.Same(part, Hand(0).CurrentInteractable);
            // The right hand must hold a firearm, as it does after a pistol start. The cast fails
            // otherwise.
            part.AttachToMount(((FVRFireArm)Hand(1).CurrentInteractable).Mount);
            _game.Run(0.04f);
            return part;
        }

        static bool Lit(string colormap)
        {
            // Every texture whose name contains "_cm" must end with "_cm" plus the given colormap.
            // With no such textures, the result is true.
            return Object.FindObjectsOfType<MeshRenderer>().Select(r => r.sharedMaterial != null ? r.sharedMaterial.mainTexture : null)
                .Where(t => t != null && t.name.Contains("_cm")).All(t => t.name.EndsWith("_cm" + colormap));
        }

        [Fact]
        public void PowerupsAreRailAttachmentsThatWorkWhileMounted()
        {
            _game.Setting("Monsters", "Enabled").BoxedValue = false;   // quicker frames
            _game.Setting("Powerups", "RadiationSuit").BoxedValue = "Scope4x";
            Fresh();
            try
            {
                FVRPlayerBody body = GM.CurrentPlayerBody;
                int mark = _game.Mark();
                _game.Load("MAP21");
                Vector3 suit = _game.Spot(-192, -432);           // a radiation suit, on slime
                _game.WalkTo(suit);
                MeshRenderer marker = _game.All<MeshRenderer>().Where(r => r.name == "Sprite_SUITA0")
                    .OrderBy(r => (r.transform.position - suit).sqrMagnitude).First();
                // The suit's sprite floats 0.2–0.3 m above the slime floor.
                Assert.InRange(marker.transform.position.y - suit.y, 0.2f, 0.3f);
                float hurt = body.Health;
                _game.Run(1f);
                // Standing on slime without the suit costs health within a second.
                Assert.True(body.Health < hurt);
                Assert.Equal("Scope4x", Mount(-192, -432).ObjectWrapper.ItemID);   // as configured
                // Unity's == reports a destroyed object as null, so this shows the sprite went
                // when the part was mounted.
                Assert.True(marker == null);
                Assert.Contains("Powerup on: RadiationSuit for 60 s", _game.LogSince(mark));
                hurt = body.Health;
                _game.Run(2f);
                // With the suit on, two more seconds on slime cost nothing.
                Assert.Equal(hurt, body.Health);

                _game.Load("MAP32");
                Mount(-32, -512);                                // invulnerability
                // While invulnerability is mounted, every "_cm" texture uses colormap 32.
                Assert.True(Lit("32"));
                hurt = body.Health;
                body.RegisterPlayerHit(1000f);
                Assert.Equal(hurt, body.Health);
                // The warning comes within 27 s, and the effect ends by 30.5 s.
                _game.Run(27f);
                Assert.Contains("Message: Invulnerability is wearing off", _game.LogSince(mark));
                _game.Run(3.5f);
                Assert.Contains("Invulnerability wore off", _game.LogSince(mark));
                Assert.False(Lit("32"));
                Mount(864, -608);                                // berserk
                // Mounting berserk fills health to the raw maximum and sets the patch's flag.
                Assert.Equal(body.GetMaxHealthPlayerRaw(), body.Health);
                Assert.True(BerserkPatch.Berserk);
                Mount(-288, -192);                               // partial invisibility
                Assert.Equal(2.2f, body.Head.GetComponent<AIEntity>().VisibilityMultiplier);
                Mount(736, -1344);                               // computer map
                Transform map = _game.All<MeshFilter>().Single(f => f.name == "DoomComputerMap").transform;
                // The computer map sits 8–10 cm above the pouch.
                Assert.InRange(map.position.y - Ammo.PouchTransform.position.y, 0.08f, 0.1f);
                Mount(736, -928);                                // light amplification
                Assert.True(Lit("0"));
            }
            finally
            {
                _game.Setting("Monsters", "Enabled").BoxedValue = true;
                _game.Setting("Powerups", "RadiationSuit").BoxedValue = "auto";
                Fresh();
            }
        }
    }
}
