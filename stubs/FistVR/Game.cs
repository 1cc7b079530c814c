/*
 * Stand-in for the host game's managers and player (FistVR): GM, IM and AM singletons, the player
 * rig kept across scene loads (FVRMovementManager with two FVRViveHands, FVRPlayerBody with its
 * head camera, health, death and respawn), each scene's FVRSceneSettings and AIManager, and the
 * host's post-processing components on the head camera. GM.Boot starts it all with one call.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace FistVR
{
    public class ManagerSingleton<T> : MonoBehaviour where T : ManagerSingleton<T>
    {
        public static T Instance { get; private set; }

        protected virtual void Awake() { Instance = (T)this; }
    }

    public class GM : ManagerSingleton<GM>
    {
        private FVRPlayerBody _body;
        private FVRMovementManager _movement;
        private FVRSceneSettings _settings;
        internal AIManager AI;

        public static FVRPlayerBody CurrentPlayerBody { get { return Instance != null ? Instance._body : null; } }
        public static FVRMovementManager CurrentMovementManager { get { return Instance != null ? Instance._movement : null; } }
        public static FVRSceneSettings CurrentSceneSettings { get { return Instance != null ? Instance._settings : null; } }
        public static AIManager CurrentAIManager { get { return Instance != null ? Instance.AI : null; } }
        public static Transform CurrentPlayerRoot { get { return Instance != null && Instance._movement != null ? Instance._movement.transform : null; } }

        public static bool IsDead() { return CurrentPlayerBody != null && CurrentPlayerBody.Dead; }

        /// <summary>Starts the game: the managers, the player rig and the first scene's settings.</summary>
        public static void Boot()
        {
            if (Instance != null) return;
            var managers = new GameObject("_GameManager");
            DontDestroyOnLoad(managers);
            GM gm = managers.AddComponent<GM>();
            managers.AddComponent<IM>();
            managers.AddComponent<AM>();
            Content.Fill();

            var rig = new GameObject("[CameraRig]");
            DontDestroyOnLoad(rig);
            gm._movement = rig.AddComponent<FVRMovementManager>();
            var head = new GameObject("Camera (eye)");
            head.transform.SetParent(rig.transform, false);
            head.transform.localPosition = new Vector3(0f, FVRPlayerBody.EyeHeight, 0f);
            head.AddComponent<Camera>();
            head.AddComponent<AmplifyColorBase>();
            head.AddComponent<AmplifyBloom.AmplifyBloomBase>();
            gm._body = rig.AddComponent<FVRPlayerBody>();
            gm._body.Head = head.transform;
            gm._body.AddEntity(head.AddComponent<AIEntity>());
            var hands = new FVRViveHand[2];
            for (int i = 0; i < 2; i++)
            {
                var hand = new GameObject(i == 0 ? "Controller (left)" : "Controller (right)");
                hand.transform.SetParent(rig.transform, false);
                hand.transform.localPosition = new Vector3(i == 0 ? -0.25f : 0.25f, 1.1f, 0.3f);
                hands[i] = hand.AddComponent<FVRViveHand>();
                hands[i].IsThisTheRightHand = i == 1;
            }
            hands[0].OtherHand = hands[1];
            hands[1].OtherHand = hands[0];
            gm._movement.Hands = hands;
            gm.SceneUp();
            SceneManager.sceneLoaded += (scene, mode) => gm.SceneUp();
        }

        // Every scene has its own settings and AI manager.
        private void SceneUp()
        {
            var scene = new GameObject("_SceneSettings");
            _settings = scene.AddComponent<FVRSceneSettings>();
            scene.AddComponent<AIManager>();
            _movement.TeleportToPoint(Vector3.zero, true, Vector3.forward);
        }

        public void BringBackPlayer()
        {
            if (!_body.Dead) return;
            _body.ResetHealth();
            _body.Dead = false;
            _movement.TeleportToPoint(Vector3.zero, true, Vector3.forward);
        }
    }

    /// <summary>A scene's AI: the newest one is GM's current.</summary>
    public class AIManager : MonoBehaviour
    {
        private void Awake() { GM.Instance.AI = this; }
    }

    public class FVRSceneSettings : MonoBehaviour
    {
        public float PlayerDeathFade = 2f;
        public float PlayerRespawnLoadDelay = 3f;
        /// <summary>Whether the scene brings a dead player back by itself.</summary>
        public bool RespawnsPlayer = true;

        public event Action<FVRFireArm> ShotFiredEvent;

        internal void OnShotFired(FVRFireArm gun) { if (ShotFiredEvent != null) ShotFiredEvent(gun); }
    }

    public class FVRMovementManager : MonoBehaviour
    {
        public FVRViveHand[] Hands;

        /// <summary>Puts the rig's feet at the point, facing lookDir.</summary>
        public void TeleportToPoint(Vector3 point, bool isAbsolute, Vector3 lookDir)
        {
            transform.position = isAbsolute ? point : transform.position + point;
            Vector3 flat = new Vector3(lookDir.x, 0f, lookDir.z);
            if (flat.sqrMagnitude > 1e-6f) transform.rotation = Quaternion.LookRotation(flat);
        }
    }

    public class FVRPlayerBody : MonoBehaviour
    {
        internal const float EyeHeight = 1.6f;
        private const float MaxHealth = 5000f;

        public Transform Head;
        public float Health = MaxHealth;
        internal bool Dead;
        private float _diedAt;
        private List<AIEntity> PlayerEntities = new List<AIEntity>();

        public bool IsGhosted { get { return false; } }
        /// <summary>How much harder the player is to see: the player entity's multiplier.</summary>
        public float VisibilityMult { get { return PlayerEntities[0].VisibilityMultiplier; } }

        internal void AddEntity(AIEntity e) { PlayerEntities.Add(e); }

        public int GetPlayerIFF() { return 0; }
        public float GetMaxHealthPlayerRaw() { return MaxHealth; }
        public void ResetHealth() { Health = MaxHealth; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RegisterPlayerHit(float DamagePoints, bool FromSelf = false, int iff = 0)
        {
            if (Dead) return;
            Health -= DamagePoints;
            if (Health <= 0f) { Health = 0f; Dead = true; _diedAt = Time.time; }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void PlayerEntityUpdate()
        {
            foreach (AIEntity e in PlayerEntities) e.VisibilityMultiplier = 1f;
        }

        private void Update()
        {
            PlayerEntityUpdate();
            FVRSceneSettings s = GM.CurrentSceneSettings;
            if (Dead && s != null && s.RespawnsPlayer && Time.time - _diedAt >= s.PlayerDeathFade + s.PlayerRespawnLoadDelay)
                GM.Instance.BringBackPlayer();
        }
    }

    public struct HandInput
    {
        public bool GripDown;
        public bool TriggerDown;
    }

    public class FVRViveHand : MonoBehaviour
    {
        public FVRViveHand OtherHand;
        public bool IsThisTheRightHand;
        public Transform PoseOverride;
        public HandInput Input;
        public FVRInteractiveObject CurrentInteractable;
        private HandInput _next;

        /// <summary>The player squeezes the grip for one frame: an object the hand touches is grabbed.</summary>
        public void Grip() { _next.GripDown = true; }

        /// <summary>The player pulls the trigger for one frame; a held firearm fires.</summary>
        public void Trigger() { _next.TriggerDown = true; }

        /// <summary>The player opens the hand: what it holds is let go where it is.</summary>
        public void Release() { if (CurrentInteractable != null) EndInteractionIfHeld(CurrentInteractable); }

        public void RetrieveObject(FVRPhysicalObject obj)
        {
            if (CurrentInteractable != null) EndInteractionIfHeld(CurrentInteractable);
            if (obj.m_hand != null) obj.m_hand.EndInteractionIfHeld(obj);
            obj.transform.position = transform.position;
            obj.transform.rotation = transform.rotation;
            obj.transform.SetParent(transform, true);
            CurrentInteractable = obj;
            obj.m_hand = this;
        }

        public void EndInteractionIfHeld(FVRInteractiveObject inter)
        {
            if (CurrentInteractable != inter || inter == null) return;
            inter.transform.SetParent(null, true);
            inter.m_hand = null;
            CurrentInteractable = null;
        }

        private void Awake() { PoseOverride = transform; }

        private void Update()
        {
            Input = _next;
            _next = new HandInput();
            if (Input.GripDown && CurrentInteractable == null)
            {
                // Grabs the nearest loose object within reach.
                FVRPhysicalObject best = null;
                float bestDist = 0.15f;
                foreach (FVRPhysicalObject o in FindObjectsOfType<FVRPhysicalObject>())
                {
                    float d = Vector3.Distance(o.transform.position, transform.position);
                    if (d < bestDist && !o.IsHeld) { best = o; bestDist = d; }
                }
                if (best != null) RetrieveObject(best);
            }
            if (Input.TriggerDown && CurrentInteractable is FVRFireArm gun) gun.Fire();
        }
    }

    public class AIEntity : MonoBehaviour
    {
        public float MaximumSightRange = 200f;
        public float VisibilityMultiplier = 1f;
    }

    public class AIEntityIFFPriority
    {
        private readonly HashSet<int> _friends = new HashSet<int>();
        internal AIEntity Entity;

        public bool IsFriend(int iff) { return _friends.Contains(iff); }
        public void MakeFriendly(int iff) { _friends.Add(iff); }
        public void MakeEnemy(int iff) { _friends.Remove(iff); }

        /// <summary>An enemy player within the entity's sight range, shortened as the player is harder to see.</summary>
        public bool HasFreshTarget()
        {
            FVRPlayerBody body = GM.CurrentPlayerBody;
            if (Entity == null || body == null || body.Dead || IsFriend(body.GetPlayerIFF())) return false;
            return Vector3.Distance(Entity.transform.position, body.Head.position) <= Entity.MaximumSightRange / body.VisibilityMult;
        }
    }
}

/// <summary>Stand-in for the host's colour grading on its cameras.</summary>
public class AmplifyColorBase : MonoBehaviour { }

namespace AmplifyBloom
{
    /// <summary>Stand-in for the host's bloom on its cameras.</summary>
    public class AmplifyBloomBase : MonoBehaviour { }
}
