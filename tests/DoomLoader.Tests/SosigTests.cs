/*
 * Sosig style from the wrist menu's "Monsters" button to its results on MAP02 of freedoom2:
 * templates from the config entries, toughness and invisibility, the MaxSosigs cap and its
 * reserve, a failed start retried, a stuck Sosig moved, and deaths counted with their drops.
 */
using System;
using System.Linq;
using DoomLoader.Unity;
using FistVR;
using UnityEngine;
using Xunit;

namespace DoomLoader.Tests
{
    /// <summary>
    /// Runs the Sosig style end to end on MAP02, with a cap of 54, a forced weapon drop and a
    /// Zombieman entry that names an unknown template, a skipped one and auto. After the spawn it
    /// kills Sosigs to bring in the reserve, destroys the AI manager so a newcomer's start fails,
    /// restores it and waits for the retry, while one Zombieman with a stopped agent must be moved.
    /// Kills, drops, toughness groups and invisible Sosigs are then checked, and the finally block
    /// puts back the settings, the AI manager and the classic style.
    /// </summary>
    [Collection("Game")]
    public class SosigTests
    {
        /// <summary>
        /// The shared "Game" fixture, the same game the menu tests use.
        /// </summary>
        private readonly Game _game;
        public SosigTests(Game game) { _game = game; }

        /// <summary>
        /// Piercing projectile damage of 1000 on the link at index 1, enough to kill.
        /// </summary>
        static void Kill(Sosig s)
        {
            s.Links[1].Damage(new Damage { Class = Damage.DamageClass.Projectile, Dam_Piercing = 1000f, Dam_TotalKinetic = 1000f });
        }

        [Fact]
        public void SosigsTakeTheirTemplatesTraitsCapRetriesUnstickAndDrop()
        {
            // Kept so a new AIManager can be added to the same object after the current one is
            // destroyed.
            GameObject scene = GM.CurrentAIManager.gameObject;
            // With 54 allowed, MAP02's 56 monsters leave 2 in reserve.
            _game.Setting("Monsters", "MaxSosigs").BoxedValue = 54;
            // Every death drops its weapon, so drops can be counted exactly.
            _game.Setting("Monsters", "WeaponDropChance").BoxedValue = 1f;
            // An unknown ID, a template skipped for not carrying a pistol, then auto.
            _game.Setting("Monsters", "Zombieman").BoxedValue = "Nonsense, M_Swat_Heavy, auto";
            try
            {
                _game.Load("MAP02");
                int mark = _game.Mark();
                _game.Press("Monsters: Classic");
                _game.Run(2f);
                string log = _game.LogSince(mark);
                Assert.Contains("Unknown SosigEnemyID 'Nonsense'.", log);
                Assert.Contains("  Zombieman: skip M_Swat_Heavy, weapons AKM(not pistol)", log);
                Assert.Contains("Zombieman -> Sosig template M_Swat_Scout", log);
                Assert.Contains("Spectre -> Sosig template M_Popsicles_Melee", log);
                Assert.Contains("Spawned 54 Sosigs on MAP02; 2 farthest wait in reserve until Sosigs die (MaxSosigs 54).", log);

                // Zombiemen take full damage; one gets a path its agent can't walk.
                var zombies = _game.All<Sosig>().Where(s => s.DamMult_Projectile == 1f).ToArray();
                // Not one of the two Zombiemen killed below.
                Sosig stuck = zombies[2];
                Vector3 stood = stuck.transform.position;
                // An assault point 3 m ahead, with its agent stopped so it stalls short of it.
                stuck.CommandAssaultPoint(stood + Vector3.forward * 3f);
                stuck.Agent.isStopped = true;
                // Counts before the deaths, to compare with afterwards.
                int clips = _game.All<Transform>().Count(t => t.name == "Sprite_CLIPA0"), guns = _game.All<FVRFireArm>().Length;

                // A death lets the reserve in; with the AI manager gone the next one fails to start and is retried.
                Kill(zombies[0]);
                _game.Run(1f);
                // The first death lets one reserve Sosig in.
                Assert.Contains(") from reserve; 1 waiting.", _game.LogSince(mark));
                Assert.Equal(54, _game.All<Sosig>().Count(s => s.BodyState != Sosig.SosigBodyState.Dead));

                // Without an AI manager, the next Sosig's start throws.
                UnityEngine.Object.Destroy(GM.CurrentAIManager);
                Kill(zombies[1]);
                // Polls up to 50 × 0.02 = 1 s until the failure is recorded.
                for (int i = 0; i < 50 && SosigInitWatch.Failed.Count == 0; i++) _game.Run(0.02f);
                Assert.Contains("A Sosig failed to start (NullReferenceException: Sosig.Init: the scene has no AI manager); AI manager MISSING.", _game.LogSince(mark));
                // The AI manager is back; five seconds let the retry and the unstick happen.
                scene.AddComponent<AIManager>();
                _game.Run(5f);
                log = _game.LogSince(mark);
                Assert.Contains(") again after a failed start; 0 waiting.", log);
                Assert.Matches(@"Unstuck Zombieman \(thing \d+, stalled, x1\)", log);
                Assert.True((stuck.transform.position - stood).magnitude > 1f);

                // Two kills counted, each leaving a clip sprite and a gun.
                Assert.Equal(2, _game.All<MonsterManager>()[0].KilledCount);
                Assert.Equal(clips + 2, _game.All<Transform>().Count(t => t.name == "Sprite_CLIPA0"));
                Assert.Equal(guns + 2, _game.All<FVRFireArm>().Length);
                var sosigs = _game.All<Sosig>();
                // Toughness as 1 / projectile damage multiplier, rounded: 10 at 1.0, 10 at 1.5, 21
                // at 3.0 and 15 at 7.5, 56 Sosigs in all once the reserve has spawned.
                Assert.Equal(new[] { (1.0, 10), (1.5, 10), (3.0, 21), (7.5, 15) },
                    sosigs.GroupBy(s => Math.Round(1f / s.DamMult_Projectile, 1)).OrderBy(g => g.Key).Select(g => (g.Key, g.Count())));
                // Sosigs whose every link renderer has a shared material set; all 5 have toughness
                // 7.5.
                var invisible = sosigs.Where(s => s.Links.All(l => l.GetComponent<Renderer>().sharedMaterial != null)).ToArray();
                Assert.Equal(5, invisible.Length);
                Assert.All(invisible, s => Assert.Equal(1f / 7.5f, s.DamMult_Projectile, 4));
            }
            finally
            {
                // Re-added only if the test stopped before restoring it.
                if (GM.CurrentAIManager == null) scene.AddComponent<AIManager>();
                _game.Setting("Monsters", "MaxSosigs").BoxedValue = 60;
                _game.Setting("Monsters", "WeaponDropChance").BoxedValue = 0.25f;
                _game.Setting("Monsters", "Zombieman").BoxedValue = "auto";
                _game.Load("MAP01");
                // Switches back to classic when the button still reads Sosigs, and runs half a
                // second only when Host.Press reports true.
                if (Host.Press("Monsters: Sosigs")) _game.Run(0.5f);
            }
        }
    }
}
