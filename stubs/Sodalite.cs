/*
 * Stand-in for the Sodalite mod's API (Sodalite.Api): the wrist menu keeps its sections and
 * buttons so a host can list them and press one (run its delegate), and SosigAPI.Spawn
 * instantiates a template's Sosig at a point with the spawn options (it starts on its first frame).
 */
using System;
using System.Collections.Generic;
using FistVR;
using UnityEngine;

namespace Sodalite.Api
{
    public sealed class WristMenuButton
    {
        private readonly Action _clickAction;

        public WristMenuButton(string text, Action clickAction) { Text = text; _clickAction = clickAction; }

        public string Text { get; set; }

        /// <summary>The player presses the button.</summary>
        public void Click() { _clickAction(); }
    }

    public sealed class WristMenuSectionProxy
    {
        internal WristMenuSectionProxy(string name) { Name = name; }

        public string Name { get; }
        public List<WristMenuButton> Buttons { get; } = new List<WristMenuButton>();
    }

    public static class WristMenuAPI
    {
        /// <summary>The sections of the wrist menu, in the order they were added.</summary>
        public static readonly List<WristMenuSectionProxy> Sections = new List<WristMenuSectionProxy>();

        public static WristMenuSectionProxy CreateSection(string name)
        {
            var section = new WristMenuSectionProxy(name);
            Sections.Add(section);
            return section;
        }
    }

    public static class SosigAPI
    {
        public sealed class SpawnOptions
        {
            [Flags]
            public enum EquipmentSlots { Primary = 1, Secondary = 2, Tertiary = 4, All = 7 }

            public bool SpawnActivated;
            public Sosig.SosigOrder SpawnState;
            public int IFF;
            public bool SpawnWithFullAmmo;
            public EquipmentSlots EquipmentMode = EquipmentSlots.All;
            public Vector3 SosigTargetPosition;
            public Vector3 SosigTargetRotation;
        }

        public static Sosig Spawn(SosigEnemyTemplate template, SpawnOptions spawnOptions, Vector3 position, Quaternion rotation)
        {
            int n = template.SosigPrefabs.Count;
            GameObject prefab = template.SosigPrefabs[Mathf.Min((int)(UnityEngine.Random.value * n), n - 1)].GetGameObject();
            Sosig sosig = UnityEngine.Object.Instantiate(prefab, position, rotation).GetComponent<Sosig>();
            sosig.SetIFF(spawnOptions.IFF);
            sosig.SetOriginalIFFTeam(spawnOptions.IFF);
            if (spawnOptions.SpawnActivated && spawnOptions.SpawnState == Sosig.SosigOrder.GuardPoint)
                sosig.CommandGuardPoint(spawnOptions.SosigTargetPosition, true);
            else if (spawnOptions.SpawnActivated) sosig.CommandAssaultPoint(spawnOptions.SosigTargetPosition);
            sosig.SetDominantGuardDirection(spawnOptions.SosigTargetRotation);
            return sosig;
        }
    }
}
