/*
 * Stand-in for the host game's items (FistVR): FVRObject, the item table's entries, whose
 * GetGameObject builds a prefab with the right component (firearm, magazine, clip, speedloader,
 * round, rail attachment, underbarrel launcher, melee weapon); held objects report IsHeld and
 * their hand; magazines, clips and speedloaders hold rounds; a firearm fires from its magazine
 * and chambers.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FistVR
{
    public enum FireArmRoundType { a9_19_Parabellum, a12g_Shotgun, a762_39_Soviet, aRPG7Rocket, a40_46_Grenade, aRailgunSlug, a357_Magnum }
    public enum FireArmRoundClass { FMJ, Buckshot, HE }
    public enum FireArmMagazineType { mNone, m9_19_M9, mSpectreM4, mAKM, mRailgun }
    public enum FireArmClipType { None, SKS }

    public class AnvilAsset : ScriptableObject { }

    public class FVRObject : AnvilAsset
    {
        public enum ObjectCategory { Uncategorized, Firearm, Magazine, Clip, Cartridge, Attachment, SpeedLoader, MeleeWeapon, Firearm_Melee, Firearm_Sidearm_Special }
        public enum OTagSet { Real, GroundedFictional, SciFiFictional, Meme, MeatFortress, Holiday, TNH, NonCombat, Sulfur }
        public enum OTagFirearmSize { None, Pocket, Pistol, Compact, Carbine, FullSize, Bulky, Oversize }
        public enum OTagFirearmAction { None, BreakAction, BoltAction, Revolver, PumpAction, LeverAction, Automatic, RollingBlock, OpenBreach, Preloaded, SingleActionRevolver }
        public enum OTagFirearmRoundPower { None, Tiny, Pistol, Shotgun, Intermediate, FullPower, AntiMaterial, Ordnance, Exotic, Fire }
        public enum OTagFirearmFiringMode { None, SemiAuto, Burst, FullAuto, SingleFire }
        public enum OTagFirearmMount { None, Picatinny, Russian, Muzzle, Stock, Bespoke }
        public enum OTagAttachmentFeature { None, IronSight, Magnification, Reflex, Suppression, Stock, Laser, Illumination, Grip, Decoration, RecoilMitigation, BarrelExtension, Adapter, Bayonet, ProjectileWeapon }
        public enum OTagMeleeStyle { None, Tactical, Tool, Improvised, Medieval, Shield }

        public string ItemID;
        public string DisplayName;
        public ObjectCategory Category;
        public OTagSet TagSet;
        public bool IsModContent;
        public OTagFirearmSize TagFirearmSize;
        public OTagFirearmAction TagFirearmAction;
        public OTagFirearmRoundPower TagFirearmRoundPower;
        public List<OTagFirearmFiringMode> TagFirearmFiringModes = new List<OTagFirearmFiringMode>();
        public OTagFirearmMount TagAttachmentMount;
        public OTagAttachmentFeature TagAttachmentFeature;
        public OTagMeleeStyle TagMeleeStyle;
        public FireArmRoundType RoundType;
        public FireArmMagazineType MagazineType;
        public FireArmClipType ClipType;
        public int MagazineCapacity;
        public List<FVRObject> CompatibleMagazines = new List<FVRObject>();
        public List<FVRObject> CompatibleClips = new List<FVRObject>();
        public List<FVRObject> CompatibleSpeedLoaders = new List<FVRObject>();
        /// <summary>Which prefab the item is: its main component.</summary>
        internal Type Kind;
        private GameObject _prefab;

        /// <summary>The item's prefab, built once: an object with its main component (and its chambers or mount).</summary>
        public GameObject GetGameObject()
        {
            if (_prefab != null) return _prefab;
            if (Kind == typeof(Sosig)) return _prefab = Sosig.Prefab(ItemID);
            // The host game loads each item's prefab from its asset bundles; this stub builds one
            // in code the first time it is asked (a rigidbody, a small capsule collider and the
            // component named by Kind) and caches it.
            _prefab = new GameObject(ItemID, true);
            var body = _prefab.AddComponent<Rigidbody>();
            _prefab.AddComponent<CapsuleCollider>().radius = 0.05f;
            var main = (FVRPhysicalObject)typeof(GameObject).GetMethod("AddComponent").MakeGenericMethod(Kind).Invoke(_prefab, null);
            main.ObjectWrapper = this;
            main.RootRigidbody = body;
            if (main is FVRFireArm gun)
            {
                gun.RoundType = RoundType; gun.MagazineType = MagazineType; gun.ClipType = ClipType;
                var chamber = new GameObject("Chamber", true);
                chamber.transform.SetParent(_prefab.transform, false);
                gun.Chambers.Add(chamber.AddComponent<FVRFireArmChamber>());
                gun.Mount = new GameObject("Mount", true).AddComponent<FVRFireArmAttachmentMount>();
                gun.Mount.transform.SetParent(_prefab.transform, false);
            }
            else if (main is FVRFireArmMagazine mag)
            {
                mag.RoundType = RoundType; mag.MagazineType = MagazineType; mag.m_capacity = mag.m_numRounds = MagazineCapacity;
            }
            else if (main is FVRFireArmClip clip) { clip.RoundType = RoundType; clip.m_capacity = clip.m_numRounds = MagazineCapacity; }
            else if (main is AttachableFirearmInterface ub) { ub.FA = _prefab.AddComponent<AttachableFirearm>(); ub.FA.RoundType = RoundType; }
            else if (main is FVRFireArmRound round) round.RoundType = RoundType;
            else if (main is Speedloader sl)
                for (int i = 0; i < MagazineCapacity; i++)
                {
                    var ch = new GameObject("Chamber" + i, true);
                    ch.transform.SetParent(_prefab.transform, false);
                    SpeedloaderChamber c = ch.AddComponent<SpeedloaderChamber>();
                    c.Type = RoundType;
                    c.IsLoaded = true;
                    sl.Chambers.Add(c);
                }
            return _prefab;
        }
    }

    public class FVRQuickBeltSlot : MonoBehaviour { }

    public class FVRInteractiveObject : MonoBehaviour
    {
        public FVRViveHand m_hand;
        public bool IsHeld { get { return m_hand != null; } }
    }

    public class FVRPhysicalObject : FVRInteractiveObject
    {
        public FVRObject ObjectWrapper;
        public Rigidbody RootRigidbody;
        public FVRQuickBeltSlot QuickbeltSlot;

        public void SetQuickBeltSlot(FVRQuickBeltSlot slot) { QuickbeltSlot = slot; }
    }

    public class FVRFireArmChamber : MonoBehaviour
    {
        public bool IsFull;
        public void Unload() { IsFull = false; }
    }

    public class FVRFireArm : FVRPhysicalObject
    {
        public FireArmRoundType RoundType;
        public FireArmMagazineType MagazineType;
        public FireArmClipType ClipType;
        public bool UsesClips;
        public Transform ClipMountPos;
        public FVRFireArmMagazine Magazine;
        internal readonly List<FVRFireArmChamber> Chambers = new List<FVRFireArmChamber>();
        /// <summary>The gun's rail, where attachments mount.</summary>
        public FVRFireArmAttachmentMount Mount;

        public List<FVRFireArmChamber> GetChambers() { return Chambers; }

        public void EjectMag(bool PhysicalRelease = false)
        {
            if (Magazine == null) return;
            Magazine.FireArm = null;
            Magazine.transform.SetParent(null, true);
            Magazine = null;
        }

        /// <summary>Fires the chambered round, then chambers the next one from the magazine.</summary>
        internal void Fire()
        {
            FVRFireArmChamber chamber = Chambers.Count > 0 ? Chambers[0] : null;
            if (chamber == null) return;
            if (!chamber.IsFull && Magazine != null && Magazine.m_numRounds > 0) { Magazine.RemoveRound(); chamber.IsFull = true; }
            if (!chamber.IsFull) return;
            chamber.IsFull = false;
            if (Magazine != null && Magazine.m_numRounds > 0) { Magazine.RemoveRound(); chamber.IsFull = true; }
            if (GM.CurrentSceneSettings != null) GM.CurrentSceneSettings.OnShotFired(this);
        }
    }

    public class FVRFireArmMagazine : FVRPhysicalObject
    {
        public FVRFireArm FireArm;
        public FireArmMagazineType MagazineType;
        public FireArmRoundType RoundType;
        public bool IsIntegrated;
        public int m_capacity;
        public int m_numRounds;

        /// <summary>
        /// The round class is ignored here and only a count is stored, capped at capacity, whereas
        /// the host's magazine loads its rounds as the given class.
        /// </summary>
        public void ReloadMagWithTypeUpToAmount(FireArmRoundClass rClass, int amount) { m_numRounds = Math.Min(m_capacity, amount); }
        public void RemoveRound() { if (m_numRounds > 0) m_numRounds--; }
    }

    public class FVRFireArmClip : FVRPhysicalObject
    {
        public FVRFireArm FireArm;
        public FireArmRoundType RoundType;
        public int m_capacity;
        public int m_numRounds;

        /// <summary>
        /// As with the magazine, the round class is ignored and only a count is kept, capped at
        /// capacity.
        /// </summary>
        public void ReloadClipWithTypeUpToAmount(FireArmRoundClass rClass, int amount) { m_numRounds = Math.Min(m_capacity, amount); }
    }

    public class FVRFireArmRound : FVRPhysicalObject
    {
        public FireArmRoundType RoundType;
        public List<object> ProxyRounds = new List<object>();
        internal bool Spent;

        public bool IsSpent { get { return Spent; } }
    }

    public class Speedloader : FVRPhysicalObject
    {
        public List<SpeedloaderChamber> Chambers = new List<SpeedloaderChamber>();
    }

    public class SpeedloaderChamber : MonoBehaviour
    {
        public FireArmRoundType Type;
        public bool IsLoaded;

        /// <summary>
        /// Both the round class and the sound flag are ignored; the host's chamber also records the
        /// loaded class and can play a sound.
        /// </summary>
        public void Load(FireArmRoundClass rclass, bool playSound = false) { IsLoaded = true; }
        public void Unload() { IsLoaded = false; }
    }

    public class FVRFireArmAttachmentMount : MonoBehaviour { }

    public class FVRFireArmAttachment : FVRPhysicalObject
    {
        public FVRFireArmAttachmentMount curMount;

        /// <summary>The player mounts the attachment on a rail.</summary>
        public void AttachToMount(FVRFireArmAttachmentMount m)
        {
            if (m_hand != null) m_hand.EndInteractionIfHeld(this);
            transform.SetParent(m.transform, false);
            curMount = m;
        }

        public void DetachFromMount()
        {
            transform.SetParent(null, true);
            curMount = null;
        }
    }

    public class AttachableFirearm : MonoBehaviour
    {
        public FireArmRoundType RoundType;
    }

    public class AttachableBreakActions : AttachableFirearm
    {
        public FVRFireArmChamber Chamber;
        private bool m_isBreachOpen;
    }

    public class AttachableFirearmInterface : FVRFireArmAttachment
    {
        public AttachableFirearm FA;
    }

    public class FVRMeleeWeapon : FVRPhysicalObject { }

    public class BallisticProjectile : MonoBehaviour { }

    public class FVRFireArmRoundDisplayData : ScriptableObject
    {
        public class DisplayDataClass
        {
            public FVRObject ObjectID;
        }

        public DisplayDataClass[] Classes;
    }

    public class ItemSpawnerID : ScriptableObject
    {
        public FVRObject MainObject;
        public ItemSpawnerID[] Secondaries;
        public List<string> Secondaries_ByStringID = new List<string>();
    }

    public class IM : ManagerSingleton<IM>
    {
        public Dictionary<FVRObject.ObjectCategory, List<FVRObject>> odicTagCategory = new Dictionary<FVRObject.ObjectCategory, List<FVRObject>>();
        public Dictionary<SosigEnemyID, SosigEnemyTemplate> odicSosigObjsByID = new Dictionary<SosigEnemyID, SosigEnemyTemplate>();
        internal static readonly Dictionary<string, ItemSpawnerID> Spawners = new Dictionary<string, ItemSpawnerID>();

        public static Dictionary<string, FVRObject> OD { get; } = new Dictionary<string, FVRObject>();
        public static Dictionary<FireArmMagazineType, List<FVRObject>> CompatMags { get; } = new Dictionary<FireArmMagazineType, List<FVRObject>>();

        public static ItemSpawnerID GetSpawnerID(string key) { return Spawners.TryGetValue(key, out ItemSpawnerID id) ? id : null; }
    }

    public class AM : ManagerSingleton<AM>
    {
        internal static readonly Dictionary<FireArmRoundType, FVRObject> Rounds = new Dictionary<FireArmRoundType, FVRObject>();

        public static Dictionary<FireArmRoundType, FVRFireArmRoundDisplayData> SRoundDisplayDataDic { get; } = new Dictionary<FireArmRoundType, FVRFireArmRoundDisplayData>();

        public static FireArmRoundClass GetDefaultRoundClass(FireArmRoundType rType)
        {
            return rType == FireArmRoundType.a12g_Shotgun ? FireArmRoundClass.Buckshot
                : rType == FireArmRoundType.aRPG7Rocket || rType == FireArmRoundType.a40_46_Grenade ? FireArmRoundClass.HE : FireArmRoundClass.FMJ;
        }

        /// <summary>
        /// The round class is ignored, so each round type has a single prefab, whereas the host
        /// looks up the prefab by both type and class.
        /// </summary>
        public static FVRObject GetRoundSelfPrefab(FireArmRoundType rType, FireArmRoundClass rClass) { return Rounds.TryGetValue(rType, out FVRObject o) ? o : null; }
    }
}
