/*
 * Spawns exploding barrels for a loaded map, animates them, and resolves their blast against the
 * player, Sosigs, classic monsters, other barrels and loose rigidbodies. SpawnAll builds one
 * GameObject per present barrel thing and skips indices recorded in Exploded for the same map, so
 * blown barrels stay gone when the map is rebuilt. Damage or Hurt lowers health; at zero, Explode
 * runs a timed frame sequence and calls Blast on the third frame. Blast is static and public so
 * other code can call it with an attacker and a different blast value; All lets it find barrels to
 * chain.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using DoomLoader.Doom;
using FistVR;
using UnityEngine;

namespace DoomLoader.Unity
{
    // Exploding barrel (thing type 2035): 20 health, an idle two-frame animation, then a
    // five-frame detonation whose blast deals 128 minus distance, with line of sight.
    public sealed class Barrel : MonoBehaviour, IFVRDamageable
    {
        public AmmoSystem Ammo;
        public GameObject Sprite;
        public int ThingIndex;
        public int Light;
        public float MetersPerUnit;
        public int Layer;
        public ManualLogSource Log;

        /// <summary>
        /// Kept current by OnEnable and OnDisable; Blast walks a copy of it.
        /// </summary>
        public static readonly List<Barrel> All = new List<Barrel>();

        // Barrels already blown on the current map.
        public static string ExplodedMap;
        /// <summary>
        /// Holds thing indices, so it only means something together with ExplodedMap; SpawnAll
        /// clears it when the map name changes.
        /// </summary>
        public static readonly HashSet<int> Exploded = new HashSet<int>();

        int _health = 20;
        bool _dead;
        float _nextFrame;
        int _frame;

        void OnEnable() { All.Add(this); }
        void OnDisable() { All.Remove(this); }

        void Update()
        {
            var b = GM.CurrentPlayerBody;
            if (Sprite != null && b != null && b.Head != null)
                AmmoSystem.Billboard(Sprite.transform, b.Head.position);
            if (_dead || Time.time < _nextFrame) return;
            // 6 tics per frame, alternating A0/B0.
            _nextFrame = Time.time + 6f / 35f;
            _frame ^= 1;
            Ammo.SetSpriteFrame(Sprite, _frame == 0 ? "BAR1A0" : "BAR1B0", Light);
        }

        public void Damage(Damage d)
        {
            if (_dead || d == null) return;
            Hurt(d.Class == FistVR.Damage.DamageClass.Explosive ? 20 : 10);
        }

        // 20 health: an explosive hit ends it outright, any other hit takes two.
        // Chain detonation comes through Blast, which applies the blast damage
        // directly at whatever distance falloff works out to.
        public void Hurt(int doomDamage)
        {
            if (_dead || doomDamage <= 0) return;
            _health -= doomDamage;
            // StartCoroutine runs Explode up to its first yield at once, setting _dead, so a
            // second lethal hit cannot start it again.
            if (_health <= 0) StartCoroutine(Explode());
        }

        IEnumerator Explode()
        {
            _dead = true;
            Exploded.Add(ThingIndex);
            var col = GetComponent<Collider>();
            if (col != null) col.enabled = false;

            // Frames B and C each follow 5 tics: the sound plays on B and the blast lands on C,
            // about 0.29 s after death; D and E hold 10 tics each before the object is destroyed.
            const float tic = 1f / 35f;
            Ammo.SetSpriteFrame(Sprite, "BEXPA0");
            yield return new WaitForSeconds(5f * tic);
            Ammo.SetSpriteFrame(Sprite, "BEXPB0");
            DoomSfx.Play("DSBAREXP", Center());
            yield return new WaitForSeconds(5f * tic);
            Ammo.SetSpriteFrame(Sprite, "BEXPC0");
            Blast(Center(), MetersPerUnit, Layer, this);
            yield return new WaitForSeconds(5f * tic);
            Ammo.SetSpriteFrame(Sprite, "BEXPD0");
            yield return new WaitForSeconds(10f * tic);
            Ammo.SetSpriteFrame(Sprite, "BEXPE0");
            yield return new WaitForSeconds(10f * tic);
            Destroy(gameObject);
        }

        Vector3 Center()
        {
            // 21 units up is half of the 42-unit capsule height set in SpawnAll, the barrel's
            // middle.
            return transform.position + Vector3.up * (21f * MetersPerUnit);
        }

        public static void Blast(Vector3 center, float s, int layer, Barrel source,
            ClassicMonster attacker = null, int blast = 128)
        {
            // Only colliders on the level layer are tested for line of sight; the rigidbody push
            // at the end ignores this mask.
            int mask = 1 << layer;

            // The player takes the falloff damage as a fraction of max health.
            var player = GM.CurrentPlayerBody;
            if (player != null && player.Head != null)
            {
                // The sample point is 0.4 m below the head.
                var pc = player.Head.position - Vector3.up * 0.4f;
                if (InReach(center, pc, s, ClassicRules.PlayerRadius, mask, blast))
                {
                    // DamageAt receives map-unit offsets on the horizontal plane only, plus a
                    // target radius: 16 for the player, 20 for Sosigs, the monster's own radius,
                    // and 10 for barrels.
                    int dam = BarrelRules.DamageAt(
                        (pc.x - center.x) / s, (pc.z - center.z) / s, ClassicRules.PlayerRadius, blast);
                    if (ThingFlags.Skill == 1) dam /= 2; // I'm Too Young To Die
                    // registers through ArmorPatch, so armor, invincibility and pause all apply
                    var maxHp = player.GetMaxHealthPlayerRaw();
                    // Damage is read as points out of 100: 40 points against a max of 250 gives a
                    // hit of 100, which ArmorPatch may then reduce.
                    if (dam > 0 && maxHp > 0) player.RegisterPlayerHit(dam / 100f * maxHp, true, 0);
                }
            }

            // Sosigs take it as explosive damage on every link.
            foreach (var sg in MonsterManager.Live.ToArray())
            {
                if (sg == null || sg.Links == null) continue;
                var sp = MonsterManager.PositionOf(sg) + Vector3.up * 0.8f;
                if (!InReach(center, sp, s, 20f, mask, blast)) continue;
                int d = BarrelRules.DamageAt((sp.x - center.x) / s, (sp.z - center.z) / s, 20d, blast);
                if (d <= 0) continue;
                foreach (var link in sg.Links)
                {
                    if (link == null) continue;
                    Vector3 away = (link.transform.position - center).normalized;
                    // Every link receives the full d, so a Sosig with several links takes it once
                    // per link; d of 10 gives 250 blunt and kinetic, 50 thermal and energetic, and
                    // about 0.16 stun.
                    link.Damage(new Damage
                    {
                        Class = FistVR.Damage.DamageClass.Explosive,
                        Dam_Blunt = d * 25f, Dam_Thermal = d * 5f,
                        Dam_TotalKinetic = d * 25f, Dam_TotalEnergetic = d * 5f,
                        Dam_Stunning = d / 64f,
                        point = link.transform.position, hitNormal = -away, strikeDir = away,
                        damageSize = 0.5f, Source_IFF = 0, Source_Point = center
                    });
                }
            }

            // Classic monsters take the damage into their own health pool.
            foreach (var m in ClassicMonster.All.ToArray())
            {
                if (m == null || m.IsDead) continue;
                if (m.Def.DoomType == 16 || m.Def.DoomType == 7) continue; // bosses take no blast damage
                var cp = m.Center;
                if (!InReach(center, cp, s, m.Def.Radius, mask, blast)) continue;
                int d = BarrelRules.DamageAt((cp.x - center.x) / s, (cp.z - center.z) / s, m.Def.Radius, blast);
                if (d > 0) m.Hurt(d, attacker, cp);
            }

            // Chain detonation: barrels in range take the blast too.
            foreach (var b in All.ToArray())
            {
                // source excludes the exploding barrel itself, and dead barrels are already
                // counting down.
                if (b == null || b == source || b._dead) continue;
                var bp = b.Center();
                if (!InReach(center, bp, s, 10f, mask, blast)) continue;
                b.Hurt(BarrelRules.DamageAt((bp.x - center.x) / s, (bp.z - center.z) / s, 10d, blast));
            }

            // push loose rigidbodies away
            float radius = blast * s;
            var seen = new HashSet<Rigidbody>();
            foreach (var c in Physics.OverlapSphere(center, radius, ~0, QueryTriggerInteraction.Ignore))
            {
                var rb = c.attachedRigidbody;
                // seen.Add fails for a second collider on the same body, so each rigidbody is
                // pushed once.
                if (rb == null || rb.isKinematic || !seen.Add(rb)) continue;
                rb.AddExplosionForce(6f, center, radius, 0.5f, ForceMode.Impulse);
            }
        }

        // Box reach, then line of sight against level geometry.
        static bool InReach(Vector3 center, Vector3 target, float s, float targetRadius, int mask, int blast)
        {
            // The box grows by the target's radius: for the player with blast 128, reach is 144
            // units on each axis, vertical included.
            float reach = (blast + targetRadius) * s;
            if (Mathf.Abs(target.x - center.x) > reach || Mathf.Abs(target.z - center.z) > reach) return false;
            if (Mathf.Abs(target.y - center.y) > reach) return false;
            // Hits along the segment come in no set order; any one wall or floor blocks the
            // target.
            foreach (var h in Physics.RaycastAll(center, target - center,
                (target - center).magnitude, mask, QueryTriggerInteraction.Ignore))
            {
                // a barrel, a monster or a decoration is a body, not geometry; only walls
                // and floors answer for sight
                if (h.collider.GetComponent<Barrel>() != null) continue;
                if (h.collider.GetComponent<ClassicMonster>() != null) continue;
                if (h.collider.GetComponent<DoomDecoration>() != null) continue;
                return false;
            }
            return true;
        }

        public static int SpawnAll(DoomMap map, LevelGeometryBuilder builder, AmmoSystem ammo,
            Transform root, float s, int layer, ManualLogSource log)
        {
            // Switching maps forgets blown barrels; reloading the same map keeps them.
            if (ExplodedMap != map.Name) { Exploded.Clear(); ExplodedMap = map.Name; }
            int n = 0;
            for (int i = 0; i < map.Things.Count; i++)
            {
                var t = map.Things[i];
                // 2035 is the barrel thing type; Present filters on the thing's flags.
                if (t.Type != 2035 || !ThingFlags.Present(t.Flags)) continue;
                if (Exploded.Contains(i)) continue; // already blew on this map
                int si = builder.SectorAt(t.X, t.Y);
                if (si < 0) continue;
                var sec = map.Sectors[si];
                var go = new GameObject("Barrel_" + i);
                go.layer = layer;
                go.transform.SetParent(root, false);
                // Map X and Y become Unity X and Z; height comes from the sector floor.
                go.transform.localPosition = new Vector3(t.X * s, sec.Floor * s, t.Y * s);
                var cap = go.AddComponent<CapsuleCollider>();
                // The capsule matches a 20-unit-wide, 42-unit-tall barrel, centred 21 units up to
                // line up with Center.
                cap.radius = 20f * 0.5f * s;
                cap.height = 42f * s;
                cap.center = new Vector3(0f, 21f * s, 0f);
                var spr = ammo.MakeSprite("BAR1A0", Vector3.zero, sec.Light);
                if (spr == null) { Destroy(go); continue; }
                spr.transform.SetParent(go.transform, false);
                spr.transform.localPosition = Vector3.zero;
                var b = go.AddComponent<Barrel>();
                b.Ammo = ammo; b.Sprite = spr; b.ThingIndex = i; b.Light = sec.Light;
                b.MetersPerUnit = s; b.Layer = layer; b.Log = log;
                ammo.AttachToFloor(go.transform);
                n++;
            }
            if (n > 0) log.LogInfo("Placed " + n + " barrels.");
            return n;
        }

        public static void ResetMap()
        {
            // Lets the next SpawnAll restore every barrel even on the same map, because
            // ExplodedMap no longer matches.
            Exploded.Clear();
            ExplodedMap = null;
        }
    }
}
