/*
 * Damage through the plug-in as the host runs it: exploding barrels and their blast, the map's
 * decorations, and the player's damage patches (armor, the intermission's pause, berserk, partial
 * invisibility).
 */
using System.Collections.Generic;
using System.Linq;
using DoomLoader.Doom;
using DoomLoader.Unity;
using FistVR;
using HarmonyLib;
using Sodalite.Api;
using UnityEngine;
using UnityEngine.AI;
using Xunit;

namespace DoomLoader.Tests
{
    [Collection("Game")]
    public class DamageTests
    {
        private readonly Game _game;
        public DamageTests(Game game) { _game = game; }

        static FVRPlayerBody Body { get { return GM.CurrentPlayerBody; } }

        /// <summary>Full health and a new game (pistol start) on MAP01.</summary>
        void NewGame()
        {
            Body.ResetHealth();
            _game.Setting("General", "Map").BoxedValue = "MAP01";
            _game.Press("New game");
            _game.Run(0.5f);
        }

        /// <summary>Puts the player's feet at a map spot at once (no walk, so no line is crossed).</summary>
        void Jump(double x, double y) { GM.CurrentPlayerRoot.position = _game.Spot(x, y); Engine.Frame(); }

        Barrel BarrelAt(int thing) { return _game.All<Barrel>().Single(b => b.ThingIndex == thing); }

        /// <summary>The material a sprite lump is drawn with at full brightness.</summary>
        static Material Frame(string lump)
        {
            Assert.True(AmmoSystem.Current.SpriteParts(lump, -1, out Material mat, out Mesh mesh));
            return mat;
        }

        static Material Shown(Barrel b) { return b.Sprite.GetComponent<MeshRenderer>().sharedMaterial; }

        bool Heard(string lump) { return _game.All<AudioSource>().Any(a => a.name == "DoomSfx_" + lump); }

        [Fact]
        public void BarrelsBlowUpUnderFireAndTheBlastHurtsThePlayerMonstersSosigsAndBarrelsAndTheyStayGone()
        {
            _game.Setting("Monsters", "Enabled").BoxedValue = false;   // nothing else hurts the player
            NewGame();
            try
            {
                Jump(864, 188);                                      // 100 units from barrel 118
                Barrel barrel = BarrelAt(118);
                var shot = new Damage { Class = Damage.DamageClass.Projectile, Dam_Piercing = 500f };
                barrel.Damage(shot);
                Assert.NotSame(Frame("BEXPA0"), Shown(barrel));
                barrel.Damage(shot);                                 // the second hit ends its 20 health
                _game.Run(0.1f);
                Assert.Same(Frame("BEXPA0"), Shown(barrel));
                Assert.False(Heard("DSBAREXP"));
                _game.Run(0.1f);
                Assert.Same(Frame("BEXPB0"), Shown(barrel));
                Assert.True(Heard("DSBAREXP"));
                Assert.Equal(5000f, Body.Health);
                _game.Run(0.16f);
                Assert.Same(Frame("BEXPC0"), Shown(barrel));
                Assert.Equal(5000f - (128 - (100 - 16)) * 50f, Body.Health);   // 44 of 100
                Assert.Same(Frame("BEXPA0"), Shown(BarrelAt(13)));   // 48 units off: it goes too, and so does 14
                _game.Run(1f);
                Assert.Equal(new[] { 53, 116, 117 }, _game.All<Barrel>().Select(b => b.ThingIndex).OrderBy(i => i));
                _game.Press("Load");
                _game.Run(0.5f);
                Assert.Equal(3, _game.All<Barrel>().Length);

                // A classic monster beside barrel 116 dies in its blast, and barrel 117 goes too.
                _game.Setting("Monsters", "Enabled").BoxedValue = true;
                Body.ResetHealth();
                _game.Press("Load");
                _game.Run(0.5f);
                ClassicMonster zombie = _game.All<ClassicMonster>().First(m => m.Def.DoomType == 3004);
                zombie.TeleportTo(_game.Spot(1264, 16), 90f);
                BarrelAt(116).Damage(new Damage { Class = Damage.DamageClass.Explosive, Dam_Blunt = 500f });
                _game.Run(0.4f);
                Assert.True(zombie.IsDead);
                Assert.Same(Frame("BEXPA0"), Shown(BarrelAt(117)));

                // A Sosig beside barrel 53 takes the blast on its links.
                _game.Press("Monsters: Classic");
                _game.Run(2f);
                Sosig sosig = MonsterManager.Live.First();
                sosig.TeleportSosig(_game.Spot(704, -640));
                BarrelAt(53).Damage(new Damage { Class = Damage.DamageClass.Explosive, Dam_Blunt = 500f });
                _game.Run(0.4f);
                Assert.Equal(Sosig.SosigBodyState.Dead, sosig.BodyState);
            }
            finally
            {
                _game.Setting("Monsters", "Enabled").BoxedValue = true;
                if ((MonsterStyle)_game.Setting("Monsters", "Style").BoxedValue == MonsterStyle.Sosigs) _game.Press("Monsters: Sosigs");
                NewGame();
            }
        }

        [Fact]
        public void DecorationsStandOrHangAsAnimatedSpritesAndTheSolidOnesHaveColliders()
        {
            _game.Setting("Monsters", "Enabled").BoxedValue = false;   // quicker frames
            int mark = _game.Mark();
            try
            {
                _game.Load("MAP04");
                Assert.Contains("Placed 19 decorations (9 solid).", _game.LogSince(mark));
                List<Transform> decos = _game.Level.transform.GetComponentsInChildren<Transform>().Where(t => t.name.StartsWith("Deco_")).ToList();
                Assert.Equal(19, decos.Count);
                Assert.All(decos, d => Assert.NotNull(d.Find("Sprite").GetComponent<MeshFilter>().sharedMesh));
                // Hanging ones reach down from the ceiling: HDB4 64 units in a 104-unit sector, GOR4 68 in 128.
                Assert.Equal(new[] { "Deco_HDB4_331 1.25", "Deco_GOR4_345 1.875" },
                    decos.Where(d => d.Find("Sprite").localPosition.y > 0f).Select(d => d.name + " " + d.Find("Sprite").localPosition.y));
                // The solid ones (columns, lamps, HDB4 but not GOR4) block: a floor-to-ceiling capsule and a nav obstacle.
                List<Transform> solid = decos.Where(d => d.GetComponent<CapsuleCollider>() != null).ToList();
                Assert.Equal(9, solid.Count);
                Assert.All(solid, d => Assert.NotNull(d.GetComponent<DoomDecoration>()));
                Assert.All(solid, d => Assert.True(d.GetComponent<NavMeshObstacle>().carving));
                Assert.Equal(104f / 32f, decos.Single(d => d.name == "Deco_HDB4_331").GetComponent<CapsuleCollider>().height);

                // Their frames go round: the tall lamp's four, the impaled body's two, a column's one.
                var shown = new[] { "TLP2_349", "POL6_346", "COLU_261" }
                    .Select(n => decos.Single(d => d.name == "Deco_" + n).Find("Sprite").GetComponent<MeshRenderer>()).ToArray();
                var seen = shown.Select(r => new HashSet<Material>()).ToArray();
                for (int i = 0; i < 30; i++)
                {
                    Engine.Frame();
                    for (int k = 0; k < shown.Length; k++) seen[k].Add(shown[k].sharedMaterial);
                }
                Assert.Equal(new[] { 4, 2, 1 }, seen.Select(s => s.Count));
            }
            finally
            {
                _game.Setting("Monsters", "Enabled").BoxedValue = true;
                _game.Load("MAP01");
            }
        }

        /// <summary>A hit of the given points on the player, and what it cost.</summary>
        void Hit(float points, float lost)
        {
            float before = Body.Health;
            Body.RegisterPlayerHit(points);
            Assert.Equal(before - lost, Body.Health);
        }

        [Fact]
        public void ArmorSoaksAThirdOrAHalfUntilItRunsOutThePauseStopsDamageBerserkAndInvisibilityWork()
        {
            _game.Setting("Monsters", "Enabled").BoxedValue = false;   // no hits but ours
            NewGame();
            Sosig sosig = null;
            try
            {
                DoomPlayerStatus status = AmmoSystem.Current.Status;
                Jump(976, -256);                                     // an armor bonus: 1 green point
                Hit(300f, 250f);                                     // a third would be 100; the one point holds 50
                Assert.Equal(0, status.ArmorClass);
                Hit(300f, 300f);
                Jump(1088, 352);                                     // green armor
                Hit(1500f, 1000f);
                Assert.Equal(90f, status.Armor);
                Jump(472, -1344);                                    // blue armor
                Hit(3000f, 1500f);
                Assert.Equal(170f, status.Armor);

                // Berserk: melee hits on a Sosig count ten times, others once.
                sosig = SosigAPI.Spawn(IM.Instance.odicSosigObjsByID[SosigEnemyID.D_Melee], new SosigAPI.SpawnOptions(),
                    Body.Head.position + Vector3.right * 100f, Quaternion.identity);
                Engine.Frame();                                      // it starts
                BerserkPatch.Berserk = true;
                sosig.Links[1].Damage(new Damage { Class = Damage.DamageClass.Melee, Dam_Blunt = 10f });
                sosig.Links[1].Damage(new Damage { Class = Damage.DamageClass.Projectile, Dam_Piercing = 10f });
                Assert.Equal(890f, Traverse.Create(sosig).Field("Health").GetValue<float>());

                // Partial invisibility: each frame the player's entity is harder to see, and the Sosig
                // 100 m away loses sight of the player until it ends.
                Assert.True(sosig.Priority.HasFreshTarget());
                InvisibilityPatch.Invisible = true;
                Engine.Frame();
                Assert.Equal(2.2f, Body.Head.GetComponent<AIEntity>().VisibilityMultiplier);
                Assert.False(sosig.Priority.HasFreshTarget());
                InvisibilityPatch.Invisible = false;
                Engine.Frame();
                Assert.True(sosig.Priority.HasFreshTarget());

                // The exit switch: while the intermission is up nothing hurts.
                Jump(216, -560);
                Transform hand = GM.CurrentMovementManager.Hands[1].transform;
                hand.position = _game.Spot(216, -616) + Vector3.up;
                Engine.Frame();
                hand.localPosition = new Vector3(0.25f, 1.1f, 0.3f);
                Assert.True(_game.All<IntermissionScreen>().Single().Showing);
                Hit(1000f, 0f);
            }
            finally
            {
                BerserkPatch.Berserk = InvisibilityPatch.Invisible = false;
                if (sosig != null) Object.Destroy(sosig.gameObject);
                _game.Setting("Monsters", "Enabled").BoxedValue = true;
                NewGame();
            }
        }
    }
}
