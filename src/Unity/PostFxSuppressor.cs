/*
 * Turns off known post-processing components on every camera while the caller wants suppression,
 * and turns exactly those back on afterwards. Tick takes the current wish on each call: false
 * after suppression calls Restore. While it stays true, Tick rescans at most once a second, adding
 * to the disabled list until Restore clears it.
 */
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;

namespace DoomLoader.Unity
{
    // While suppression is wanted, known post-processing components on all cameras are
    // switched off (re-scanned once a second) and switched back on when it is no longer wanted.
    public sealed class PostFxSuppressor
    {
        /// <summary>
        /// Matched by full type name, base types included, so no compile-time reference to the
        /// effect assemblies is needed.
        /// </summary>
        private static readonly HashSet<string> Targets = new HashSet<string>
        {
            "AmplifyColorBase",
            "AmplifyBloom.AmplifyBloomBase",
            "UnityEngine.Rendering.PostProcessing.PostProcessLayer",
        };

        private readonly ManualLogSource _log;
        private float _nextScan;
        private readonly List<Behaviour> _disabled = new List<Behaviour>();

        public PostFxSuppressor(ManualLogSource log) { _log = log; }

        public bool Active { get; private set; }

        public void Tick(bool wantSuppressed)
        {
            if (!wantSuppressed) { if (Active) Restore(); return; }
            Active = true;
            // Unscaled time keeps the rescan going even when the game's time scale is zero.
            if (Time.unscaledTime < _nextScan) return;
            _nextScan = Time.unscaledTime + 1f;   // cheap re-scan: new effects get caught a second later
            // Only enabled components are taken, so ones that were already off stay off after
            // Restore.
            foreach (Camera cam in Camera.allCameras)
                foreach (Behaviour b in cam.GetComponents<Behaviour>())
                    if (b != null && b.enabled && IsTarget(b.GetType()))
                    {
                        b.enabled = false;
                        _disabled.Add(b);
                        _log.LogInfo("Post-FX off while in Doom: " + b.GetType().Name + " on " + cam.name);
                    }
        }

        public void Restore()
        {
            // Components destroyed in the meantime compare equal to null and are skipped.
            foreach (Behaviour b in _disabled) if (b != null) b.enabled = true;
            if (_disabled.Count > 0) _log.LogInfo("Post-FX restored (" + _disabled.Count + " components).");
            _disabled.Clear();
            Active = false;
        }

        private static bool IsTarget(System.Type t)
        {
            while (t != null && t != typeof(MonoBehaviour))
            {
                if (Targets.Contains(t.FullName)) return true;
                t = t.BaseType;
            }
            return false;
        }
    }
}
