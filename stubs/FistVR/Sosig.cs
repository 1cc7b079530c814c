/*
 * Stand-in for the host game's enemies (FistVR's Sosig): a body with a NavMeshAgent, a core
 * rigidbody, links that take Damage, an AI entity and IFF priorities. It starts (Init) at its
 * first frame and fails to without the scene's AI manager. Damage on a link counts against the
 * Sosig's health and it dies (BodyState Dead) when that runs out; orders move its agent; an
 * invisibility material goes on its links' renderers. Templates (SosigEnemyTemplate) name its
 * prefab and weapons.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.AI;

namespace FistVR
{
    public enum SosigEnemyID { None, M_Swat_Scout, M_Swat_Guard, M_Swat_Heavy, W_Grey_Guard, W_Brown_Guard, W_Green_Guard, D_Gambler, D_Melee, M_Popsicles_Melee }

    public interface IFVRDamageable
    {
        void Damage(Damage d);
    }

    public class Damage
    {
        public enum DamageClass { Abstract, Projectile, Melee, Explosive, Environment }

        public DamageClass Class;
        public float Dam_Blunt, Dam_Piercing, Dam_Cutting, Dam_TotalKinetic, Dam_Thermal, Dam_TotalEnergetic, Dam_Stunning;
        public Vector3 point, hitNormal, strikeDir, Source_Point;
        public float damageSize;
        public int Source_IFF;
    }

    public class SosigEnemyTemplate : ScriptableObject
    {
        public string DisplayName;
        public SosigEnemyID SosigEnemyID;
        public List<FVRObject> SosigPrefabs = new List<FVRObject>();
        public List<FVRObject> WeaponOptions = new List<FVRObject>();
    }

    public class SosigLink : MonoBehaviour, IFVRDamageable
    {
        public Sosig S;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Damage(Damage d)
        {
            float mult;
            switch (d.Class)
            {
                case FistVR.Damage.DamageClass.Projectile: mult = S.DamMult_Projectile; break;
                case FistVR.Damage.DamageClass.Melee: mult = S.DamMult_Melee; break;
                case FistVR.Damage.DamageClass.Explosive: mult = S.DamMult_Explosive; break;
                default: mult = 1f; break;
            }
            S.TakeDamage((d.Dam_Blunt * S.DamMult_Blunt + d.Dam_Piercing * S.DamMult_Piercing + d.Dam_Cutting * S.DamMult_Cutting
                + d.Dam_Thermal * S.DamMult_Thermal) * mult);
        }
    }

    public class Sosig : MonoBehaviour
    {
        public enum SosigBodyState { InControl, Ballistic, Dead }
        public enum SosigOrder { Disabled, GuardPoint, Wander, Assault, SearchForEquipment, TakeCover, Skirmish, Investigate, Flee }

        public List<SosigLink> Links = new List<SosigLink>();
        public NavMeshAgent Agent;
        public Rigidbody CoreRB;
        public AIEntity E;
        public AIEntityIFFPriority Priority;
        public Material InvisMaterial;
        public SosigBodyState BodyState;
        public SosigOrder CurrentOrder;
        public float DamMult_Projectile = 1f, DamMult_Explosive = 1f, DamMult_Melee = 1f, DamMult_Piercing = 1f,
            DamMult_Blunt = 1f, DamMult_Cutting = 1f, DamMult_Thermal = 1f;
        /// <summary>What its links can take before it dies.</summary>
        internal float Health = 1000f;
        private int _iff, _originalIff;

        private void Start() { Init(); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Init()
        {
            // It joins the scene's AI, as the game's Sosig does.
            if (GM.CurrentAIManager == null) throw new NullReferenceException("Sosig.Init: the scene has no AI manager");
            Priority = new AIEntityIFFPriority { Entity = E };
            BodyState = SosigBodyState.InControl;
        }

        internal void TakeDamage(float amount)
        {
            if (BodyState == SosigBodyState.Dead) return;
            Health -= amount;
            if (Health <= 0f) { BodyState = SosigBodyState.Dead; Agent.enabled = false; }
        }

        public int GetIFF() { return _iff; }
        public void SetIFF(int i) { _iff = i; }
        public void SetOriginalIFFTeam(int i) { _originalIff = i; }
        public void SetInvisMaterial(Material m) { foreach (SosigLink l in Links) l.GetComponent<Renderer>().sharedMaterial = m; }

        public void CommandGuardPoint(Vector3 point, bool hardGuard)
        {
            CurrentOrder = SosigOrder.GuardPoint;
            if (Agent.enabled) Agent.SetDestination(point);
        }

        public void CommandAssaultPoint(Vector3 point)
        {
            CurrentOrder = SosigOrder.Assault;
            if (Agent.enabled) Agent.SetDestination(point);
        }

        public void SetDominantGuardDirection(Vector3 v)
        {
            if (v.sqrMagnitude > 1e-6f) transform.rotation = Quaternion.LookRotation(new Vector3(v.x, 0f, v.z));
        }

        public void TeleportSosig(Vector3 pos) { Agent.Warp(pos); }

        public void DeSpawnSosig() { Destroy(gameObject); }

        /// <summary>A Sosig's body: head, torso and legs links around a core rigidbody, walking on an agent.</summary>
        internal static GameObject Prefab(string name)
        {
            var go = new GameObject(name, true);
            Sosig s = go.AddComponent<Sosig>();
            s.Agent = go.AddComponent<NavMeshAgent>();
            s.E = go.AddComponent<AIEntity>();
            foreach (string part in new[] { "Head", "Torso", "Legs" })
            {
                var link = new GameObject(part, true);
                link.transform.SetParent(go.transform, false);
                link.transform.localPosition = new Vector3(0f, part == "Head" ? 1.6f : part == "Torso" ? 1.1f : 0.5f, 0f);
                link.AddComponent<CapsuleCollider>().radius = 0.2f;
                link.AddComponent<MeshRenderer>();
                Rigidbody rb = link.AddComponent<Rigidbody>();
                SosigLink l = link.AddComponent<SosigLink>();
                l.S = s;
                s.Links.Add(l);
                if (part == "Torso") s.CoreRB = rb;
            }
            return go;
        }
    }
}
