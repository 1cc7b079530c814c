/*
 * Classic monsters from the start: woken by a shot whose sound floods through open sectors, they
 * chase and attack as their kind does, fight back against each other, and the game's weapons kill
 * them for a kill and a drop. The kinds are shown on freedoom2's MAP01 with its things replaced.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using DoomLoader.Doom;
using DoomLoader.Unity;
using FistVR;
using UnityEngine;
using Xunit;

namespace DoomLoader.Tests
{
    [Collection("Game")]
    public class ClassicMonsterTests
    {
        private readonly Game _game;
        public ClassicMonsterTests(Game game) { _game = game; }

        private static FVRPlayerBody Body { get { return GM.CurrentPlayerBody; } }
        private ClassicMonster[] Kind(int type) { return _game.All<ClassicMonster>().Where(m => m.Def.DoomType == type).ToArray(); }
        private bool Hurt { get { return Body.Health < Body.GetMaxHealthPlayerRaw(); } }
        private static readonly Damage Kill = new Damage { Class = Damage.DamageClass.Projectile, Dam_TotalKinetic = 1e7f, Dam_Piercing = 1e7f };

        /// <summary>The monsters woken so far (those killed meanwhile too).</summary>
        private int[] Woken() { return _game.All<ClassicMonster>().Where(m => m.IsAwake || m.IsDead).Select(m => m.ThingIndex).OrderBy(i => i).ToArray(); }

        /// <summary>Runs the game until the check holds, for at most the seconds given.</summary>
        private void Until(Func<bool> check, float seconds = 10f, [CallerLineNumber] int line = 0)
        {
            for (float end = Time.time + seconds; Time.time < end && !check(); ) Engine.Frame();
            Assert.True(check(), "line " + line);
        }

        /// <summary>A PWAD of freedoom2's MAP01 as MAP01, MAP02..., each with the player's start at (-192, -160), facing east, and the monsters given (x, y, angle, type).</summary>
        private static string Pwad(params int[][] maps)
        {
            var iwad = new WadFile(Iwad.Doom2);
            int map01 = iwad.Find("MAP01").Index;
            var lumps = new List<(string, byte[])>();
            for (int k = 0; k < maps.Length; k++)
            {
                var things = new MemoryStream();
                var w = new BinaryWriter(things);
                int[] all = new[] { -192, -160, 0, 1 }.Concat(maps[k]).ToArray();
                for (int i = 0; i < all.Length; i += 4)
                    foreach (int v in new[] { all[i], all[i + 1], all[i + 2], all[i + 3], 7 }) w.Write((short)v);
                lumps.Add(("MAP0" + (k + 1), new byte[0]));
                lumps.Add(("THINGS", things.ToArray()));
                for (int i = 2; i <= 10; i++) lumps.Add((iwad.Lumps[map01 + i].Name, iwad.Read(iwad.Lumps[map01 + i])));
            }
            return WadTests.WritePwad(lumps);
        }

        /// <summary>The player chambers a round and pulls the trigger of the gun in the right hand.</summary>
        private void Shoot()
        {
            FVRViveHand hand = GM.CurrentMovementManager.Hands[1];
            ((FVRFireArm)hand.CurrentInteractable).GetChambers()[0].IsFull = true;
            hand.Trigger();
            _game.Run(0.04f);
        }

        /// <summary>Runs the game for the seconds given or until all the sounds named have played, noting every sound played.</summary>
        private HashSet<string> Heard(float seconds, params string[] all)
        {
            var heard = new HashSet<string>();
            for (float end = Time.time + seconds; Time.time < end && (all.Length == 0 || !all.All(heard.Contains)); Engine.Frame())
                foreach (AudioSource a in _game.All<AudioSource>()) heard.Add(a.name.Replace("DoomSfx_", ""));
            return heard;
        }

        [Fact]
        public void AShotWakesTheMonstersItReachesTheyAttackAndTheGamesWeaponsKillThemForKillsAndDrops()
        {
            _game.Setting("Monsters", "ClassicDamage9mm").BoxedValue = 20f;
            try
            {
                _game.Load("MAP01");
                ClassicMonster[] monsters = _game.All<ClassicMonster>();
                Assert.Equal(15, monsters.Length);
                Assert.All(monsters, m => Assert.Equal(m.Def.Speed * 35f / m.Def.ChaseTics / 32f, m.Agent.speed, 4));
                Assert.All(monsters, m => Assert.NotNull(m.GetComponentInChildren<MeshRenderer>().sharedMaterial));

                GM.CurrentPlayerRoot.position = _game.Spot(600, -160);
                _game.Run(1f);
                Assert.Empty(Woken());                       // none sees the player
                Shoot();                                     // door 27 is shut: the sound reaches the room of zombies 4 and 66
                Assert.Equal(new[] { 4, 66 }, Woken());
                _game.WalkTo(_game.Spot(680, -160));          // door 27 opens
                _game.Run(1.8f);
                Shoot();                                     // now it floods past the door; ambushers 20 and 56 keep still
                Assert.Equal(new[] { 4, 21, 23, 54, 55, 66 }, Woken());
                HashSet<string> heard = Heard(10f, "DSPISTOL", "DSFIRSHT");
                Assert.Contains("DSPISTOL", heard);          // zombies' hitscan
                Assert.Contains("DSFIRSHT", heard);          // imps' fireballs
                for (int i = 0; i < 500 && Body.Health == Body.GetMaxHealthPlayerRaw(); i++) Engine.Frame();
                Assert.InRange(Body.Health, 1f, 4900f);

                MonsterManager manager = _game.All<MonsterManager>().Single();
                int kills = manager.KilledCount, mark = _game.Mark();
                ClassicMonster zombie = _game.All<ClassicMonster>().First(m => m.IsAwake && m.Def.DoomType == 3004);
                GM.CurrentPlayerRoot.position = _game.Spot(216, -640);   // away, so the player doesn't take its drop
                zombie.Damage(new Damage { Class = Damage.DamageClass.Projectile, Dam_TotalKinetic = 500f, Dam_Piercing = 500f });
                Assert.Matches(@"Classic hit: POSS took 20 \(Bullet, raw 500;.*\), health 0/20", _game.LogSince(mark));
                Assert.True(zombie.IsDead);
                Assert.Contains(Heard(0.5f), s => s.StartsWith("DSPODTH"));
                Assert.True(manager.KilledCount > kills);
                Assert.Contains(_game.All<Transform>(), t => t.name == "Sprite_CLIPA0"
                    && new Vector2(t.position.x - zombie.Feet.x, t.position.z - zombie.Feet.z).magnitude < 1f);   // its clip beside it
            }
            finally
            {
                _game.Setting("Monsters", "ClassicDamage9mm").BoxedValue = 10f;
                _game.Load("MAP01");
            }
        }

        [Fact]
        public void EachKindAttacksAsItDoesAndTheyFightEachOtherWhenHurt()
        {
            string pwad = Pwad(
                new[] { 200, -160, 180, 67 },                       // mancubus
                new[] { -64, -160, 180, 3002 },                     // demon
                new[] { 200, -160, 180, 3006 },                     // lost soul
                new[] { 200, -160, 180, 71 },                       // pain elemental
                new[] { 200, -160, 0, 64, 60, -160, 0, 3004 },      // arch-vile, a zombie on its way
                new[] { 200, -160, 180, 64 },                       // arch-vile
                new[] { -140, -160, 0, 3003, 200, -160, 180, 9 },   // a baron, looking away, in the line of a shotgun guy's fire
                new[] { -100, -160, 0, 2035, 100, -160, 180, 7 });  // a barrel before the spider mastermind, which stops 144 units off
            _game.Setting("General", "Pwad").BoxedValue = pwad;
            try
            {
                var heard = new HashSet<string>();
                Func<string, bool> hears = lump => { heard.UnionWith(_game.All<AudioSource>().Select(a => a.name)); return heard.Contains("DoomSfx_" + lump); };
                int missiles = 0;
                _game.Load("MAP01");
                Until(() => (missiles = Math.Max(missiles, _game.All<ClassicProjectile>().Length)) >= 2 && hears("DSMANATK") && Hurt);   // volleys of two
                _game.Load("MAP02");
                Until(() => hears("DSSGTATK") && Hurt);
                _game.Load("MAP03");
                Until(() => hears("DSSKLATK") && Hurt);
                var graze = new Damage { Class = Damage.DamageClass.Projectile, Dam_TotalKinetic = 5f };
                Until(() => { Kind(3006)[0].Damage(graze); return hears("DSDMPAIN"); });   // it always flinches, but not in flight

                _game.Load("MAP04");
                Until(() => Kind(3006).Length > 0);                  // it spits a lost soul
                int souls = Kind(3006).Length;
                Kind(71)[0].Damage(Kill);
                Until(() => Kind(3006).Length > souls);
                Assert.Equal(souls + 3, Kind(3006).Length);        // and three more as it dies

                _game.Load("MAP05");
                ClassicMonster zombie = Kind(3004)[0];
                zombie.Damage(Kill);
                _game.Run(1f);
                Shoot();                                             // wakes the arch-vile, which faces away
                Until(() => !zombie.IsDead);                         // raised

                _game.Load("MAP06");
                bool flame = false;
                Until(() => hears("DSVILATK") && (flame |= _game.All<VileFlame>().Length > 0)
                    && Body.Health <= Body.GetMaxHealthPlayerRaw() * 0.8f);   // its fire burns a fifth at least

                _game.Load("MAP07");
                ClassicMonster baron = Kind(3003)[0], shotgunner = Kind(9)[0];
                // The player is healed every frame, so only they fall.
                Until(() => { Body.ResetHealth(); return baron.CurrentMonsterTarget == shotgunner; });   // hit by its pellets
                Until(() => { Body.ResetHealth(); return shotgunner.CurrentMonsterTarget == baron || shotgunner.IsDead; });   // which fights back or falls

                _game.Load("MAP08");
                Until(() => { Body.ResetHealth(); return Barrel.Exploded.Contains(1); }, 30f);   // thing 1, blown by its bullets
            }
            finally
            {
                _game.Setting("General", "Pwad").BoxedValue = "";
                _game.Load("MAP01");
                File.Delete(pwad);
            }
        }
    }
}
