/*
 * Loads Doom WAD files and builds playable levels inside the host game. It is driven from the
 * wrist menu or a hotkey. Awake binds every config entry, creates the helper components (line
 * triggers, ammo, monsters, powerups, intermission) and wires callbacks between them. LoadMap is
 * the central path: it reads the WAD, builds geometry and the level object, attaches doors and
 * moving floors, then spawns pickups, weapons, barrels, decorations, powerups and monsters.
 * Finally it places the player. Update polls each frame for boss kills, death and restart,
 * secrets, falls and music. Shared state such as _level, _geo, _map and _builder must be set
 * together; Unload clears them together.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using DoomLoader.Doom;
using DoomLoader.Unity;
using HarmonyLib;
using MeltySynth;
using Sodalite.Api;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace DoomLoader
{
    /// <summary>
    /// BepInEx loads this plugin only inside h3vr.exe, and only once the Sodalite plugin is
    /// present, because the wrist menu is built through Sodalite's API.
    /// </summary>
    [BepInPlugin(Guid, "DLH3VR", Version)]
    [BepInDependency("nrgill28.Sodalite")]
    [BepInProcess("h3vr.exe")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance id in Awake, so every patch applied here is grouped
        /// under this id.
        /// </summary>
        public const string Guid = "local.doomloader";
        public const string Version = "1.3.0";

        /// <summary>
        /// Reciprocals of the meters-per-Doom-unit scale that CycleScale steps through; 32 means
        /// 1/32 m per unit.
        /// </summary>
        private static readonly int[] ScalePresets = { 28, 32, 36, 40, 44, 48 };
        /// <summary>
        /// Search priority for an IWAD, by file name, used first in the data folder and then among
        /// Steam copies; earlier names win.
        /// </summary>
        private static readonly string[] IwadOrder = { "DOOM2.WAD", "DOOM.WAD", "TNT.WAD", "PLUTONIA.WAD", "freedoom2.wad", "freedoom1.wad", "DOOM1.WAD" };

        private ConfigEntry<string> _wadPath;
        private ConfigEntry<string> _pwadPath;
        private ConfigEntry<string> _wadFolder;
        private WristMenuButton _wadButton;
        private ConfigEntry<string> _mapName;
        private ConfigEntry<float> _scale;
        private ConfigEntry<float> _originHeight;
        private ConfigEntry<float> _originOffset;
        private ConfigEntry<int> _brightness;
        private ConfigEntry<KeyboardShortcut> _loadKey;
        private ConfigEntry<string> _firstScene;
        // ---- Doom's difficulty -----------------------------------------------------------
        private ConfigEntry<int> _skill;
        /// <summary>
        /// Wrist menu buttons are kept in fields so their Text can be updated when the value they
        /// show changes.
        /// </summary>
        private WristMenuButton _skillButton;
        /// <summary>
        /// Set on the first Load of a session; a scene switch to FirstLoadScene happens only while
        /// this is still false.
        /// </summary>
        private bool _firstLoadHandled;
        /// <summary>
        /// A map waiting to be built once a scene load or player setup finishes; non-null also
        /// blocks LoadMap from building immediately.
        /// </summary>
        private string _pendingMap;
        /// <summary>
        /// Keyed by Doom thing type; filled in Awake from PowerupDef.All and read back on each map
        /// load.
        /// </summary>
        private readonly Dictionary<int, ConfigEntry<string>> _powerupIds = new Dictionary<int, ConfigEntry<string>>();
        private ConfigEntry<bool> _requireKeys;
        private ConfigEntry<bool> _noPostFx;
        private ConfigEntry<bool> _musicOn;
        private ConfigEntry<string> _soundFontPath;
        private ConfigEntry<float> _musicVolume;
        private MusicPlayer _music;
        /// <summary>
        /// Latches after a missing or unreadable SoundFont, so music is not retried and the warning
        /// is not repeated every map.
        /// </summary>
        private bool _soundFontFailed;
        private WristMenuButton _musicButton;
        private AmmoSystem _ammo;
        private ConfigEntry<string> _pistolIds, _shotgunIds, _chaingunIds, _superShotgunIds, _chaingunMags;
        private ConfigEntry<string> _rocketIds, _plasmaIds, _chainsawIds, _bfgIds;
        private ConfigEntry<bool> _deathRestart;
        private PowerupSystem _powerups;
        /// <summary>
        /// Map to restart after the player respawns; non-null means a death restart is still
        /// pending.
        /// </summary>
        private string _deathMap;
        private float _deadSince;
        private bool _wasDead;
        /// <summary>
        /// Set once the fallback revival has been tried, so BringBackPlayer is called at most once
        /// per death.
        /// </summary>
        private bool _broughtBack;
        private ConfigEntry<RandomWeapons> _randomWeapons;
        private ConfigEntry<bool> _randomModded;
        private ConfigEntry<string> _randomSets;
        private WristMenuButton _randomButton;
        private WristMenuButton _warpButton;
        /// <summary>
        /// Map shown on the Warp button; it changes only the label until Warp! is pressed.
        /// </summary>
        private string _warpTarget;
        private LineTriggers _lines;
        private ConfigEntry<string> _pouchOffset;
        private ConfigEntry<string> _magOverrides;
        private ConfigEntry<bool> _monstersOn;
        private MonsterManager _monsters;
        private ConfigEntry<int> _maxSosigs;
        private ConfigEntry<float> _weaponDropChance;
        private ConfigEntry<bool> _preferLoaders;
        private readonly Dictionary<int, ConfigEntry<string>> _monsterSosigs = new Dictionary<int, ConfigEntry<string>>();
        private ConfigEntry<MonsterStyle> _monsterStyle;
        private ConfigEntry<float> _classicDamage, _classicCurve, _classicExplosive, _classicMelee;
        private WristMenuButton _styleButton;
        /// <summary>
        /// Door controllers of the current level, keyed by sector index; the monster CeilingOf
        /// callback reads it to get a door sector's live ceiling height.
        /// </summary>
        private Dictionary<int, DoorController> _doors = new Dictionary<int, DoorController>();
        private SpriteIndex _sprites;
        private WadFile _wad;
        private DoomTextures _textures;
        private DoomPalette _palette;
        private GameObject _level;
        private LevelGeometry _geo;
        private WristMenuButton _loadButton;
        private WristMenuButton _scaleButton;
        private DoomMap _map;
        private LevelGeometryBuilder _builder;
        private PostFxSuppressor _postFx;
        private string _foundWad;
        private List<string> _steamWads;
        /// <summary>
        /// Last Sets, IncludeModdedGuns and PosedWeaponsOnly values pushed into the catalog.
        /// ApplyRandomSettings compares against these so the catalog is reset only when something
        /// changed. -1 for the pose version means no pose data has been applied yet.
        /// </summary>
        private string _appliedSets;
        private bool _appliedModded, _appliedPosed;
        private int _appliedPoseVersion = -1;
        private ConfigEntry<bool> _posedOnly;
        private WristMenuButton _posedButton;
        /// <summary>
        /// True from the moment an exit starts until the next map is chosen. It blocks a second
        /// exit, boss checks and secret tracking in between.
        /// </summary>
        private bool _exiting;
        /// <summary>
        /// Time of the next boss-death poll; CheckBossExit runs at most once a second.
        /// </summary>
        private float _nextBossCheck;
        // ---- the intermission screen -----------------------------------------------------
        private readonly HashSet<int> _secretsFound = new HashSet<int>();
        /// <summary>
        /// Episode maps visited in the current episode, in visit order, for the intermission map's
        /// splats.
        /// </summary>
        private readonly List<string> _episodeVisited = new List<string>();
        /// <summary>
        /// Map the level timer and secret counters belong to; null forces them to restart on the
        /// next build.
        /// </summary>
        private string _statsMap;
        private float _levelStart;
        private IntermissionScreen _intermission;
        private ConfigEntry<bool> _intermissionOn;

        /// <summary>
        /// Config bindings happen here, so every entry and default is written to the BepInEx config
        /// file on first run. Components that read config at map-load time, rather than here, pick
        /// up edits made while the game runs.
        /// </summary>
        private void Awake()
        {
            _wadPath = Config.Bind("General", "WadPath", "",
                "Path to your DOOM.WAD / DOOM2.WAD / FREEDOOM*.WAD (not distributed with this mod). Empty = a WAD in " +
                "BepInEx/config/DLH3VR (DOOM2.WAD, then DOOM.WAD, then Freedoom, else the first IWAD there), else your Steam copy of DOOM II / Doom / Final Doom.");
            _pwadPath = Config.Bind("General", "Pwad", "",
                "Optional custom map WAD (PWAD) layered on top of WadPath; its maps, textures, sprites, sounds and music replace the base WAD's. Empty = none. Set by the wrist menu's WAD button.");
            _wadFolder = Config.Bind("General", "WadFolder", "",
                "Folder the wrist menu's WAD button cycles through (and its subfolders). Empty = the folder WadPath is in. " +
                "IWADs play on their own; PWADs (map packs) are paired with a matching IWAD (DOOM II-style maps with DOOM2.WAD, ExMy maps with DOOM.WAD).");
            _mapName = Config.Bind("General", "Map", "E1M1", "Map to load (ExMy or MAPxx).");
            _scale = Config.Bind("General", "MetersPerUnit", 1f / 32f, "World scale. 1/32 makes the 56-unit Doom player 1.75 m tall.");
            _originHeight = Config.Bind("General", "OriginHeight", 500f, "Height (m) at which the Doom map is built, to keep it clear of the host scene.");
            _originOffset = Config.Bind("General", "OriginOffset", 3000f,
                "How far (m) east and north of the host scene the Doom map is built. Keeps the level's NavMesh well away from the scene's " +
                "own, which otherwise captured monsters (they spawned under the map or vanished).");
            _brightness = Config.Bind("Visuals", "BrightnessBoost", 8, "Colormap steps to brighten sector lighting by (0 = Doom's far-distance darkness, 16+ = nearly fullbright).");
            _firstScene = Config.Bind("General", "FirstLoadScene", "Grillhouse_2Story",
                "Scene to switch to the first time you press Load in a session (the map is built once it has loaded). Empty = never switch.");
            // Subscribed early so a scene switch started by the first Load can hand its pending
            // map to OnSceneLoaded.
            SceneManager.sceneLoaded += OnSceneLoaded;
            _loadKey = Config.Bind("Debug", "LoadKey", new KeyboardShortcut(KeyCode.F8), "Desktop hotkey to load the configured map.");
            _skill = Config.Bind("Gameplay", "Skill", 3, new ConfigDescription(
                "Difficulty, Doom's numbering: 1 I'm Too Young To Die, 2 Hey Not Too Rough, 3 Hurt Me Plenty, 4 Ultra-Violence, 5 Nightmare. " +
                "Decides which monsters and items appear; 1 and 5 double ammo pickups.", new AcceptableValueRange<int>(1, 5)));
            // ThingFlags.Skill is static state read when things are filtered by difficulty; it is
            // seeded from config here and kept in step by CycleSkill.
            ThingFlags.Skill = _skill.Value;
            _requireKeys = Config.Bind("Gameplay", "RequireKeys", true, "Colored-key doors and switches need the matching keycard or skull key, as in Doom. "
                + "Keys are kept for the current level only.");
            _noPostFx = Config.Bind("Visuals", "DisableGameColorGrading", true,
                "Turn off H3VR's color grading / tonemapping / bloom while a Doom level is loaded, so the WAD palette shows as-is.");
            _postFx = new PostFxSuppressor(Logger);
            _musicOn = Config.Bind("Music", "Enabled", true, "Play the map's music (MUS/MIDI from the WAD) through a SoundFont.");
            _soundFontPath = Config.Bind("Music", "SoundFont", "",
                "General MIDI .sf2 used to play the music (not distributed with this mod). Empty = the first .sf2 in " +
                "BepInEx/config/DLH3VR. No SoundFont = no music.");
            // Creating the data folder before any path lookup lets WadPath and SoundFontPath fall
            // back to it.
            EnsureDataFolder();
            _pistolIds = Config.Bind("Gameplay", "StartingPistol", "M9A1,M9A3,Beretta92FS", "H3VR item IDs to try (in order) for the starting pistol.");
            _shotgunIds = Config.Bind("Gameplay", "Shotgun", "I37Shorty",
                "H3VR item IDs to try for Doom's shotgun (thing 2001): the Ithaca 37 Shorty pump-action by default. If none exist, a pump-action named 'I37Shorty' is searched for.");
            _superShotgunIds = Config.Bind("Gameplay", "SuperShotgun", "BreakActionShorty",
                "H3VR item IDs to try for DOOM II's super shotgun (thing 82): the Break Action Shorty by default (else a break-action named 'Shorty'). Picking it up gives 8 shells.");
            _chaingunIds = Config.Bind("Gameplay", "Chaingun", "SpectreM4",
                "H3VR item IDs to try for Doom's chaingun (thing 2002): the Spectre M4 by default (else any firearm with 'Spectre' in its name). Picking it up gives 20 bullets; the pouch hands out its magazines from your bullets.");
            _chaingunMags = Config.Bind("Gameplay", "ChaingunMagazine", "",
                "Magazines the pouch hands out for the chaingun, first that fits wins. Empty = the compatible magazine closest to 50 rounds.");
            _rocketIds = Config.Bind("Gameplay", "RocketLauncher", "RPG7", "H3VR item IDs to try for Doom's rocket launcher (thing 2003): the RPG-7 by default. " +
                "Picking it up gives 2 rockets; the pouch hands out one rocket at a time.");
            _plasmaIds = Config.Bind("Gameplay", "PlasmaRifle", "AKM",
                "H3VR item IDs to try for Doom's plasma rifle (thing 2004): the AKM by default. Picking it up gives 40 cells; it draws from cells, 30-round magazines.");
            _chainsawIds = Config.Bind("Gameplay", "Chainsaw", "Chainsaw",
                "H3VR item IDs to try for Doom's chainsaw (thing 2005): H3VR's own power-tool chainsaw by default. Any melee item works.");
            _bfgIds = Config.Bind("Gameplay", "BFG", "HiroEnkiYTRailgun",
                "H3VR item IDs to try for Doom's BFG 9000 (thing 2006): a railgun by default (else any firearm with 'Railgun' in its name). It draws 40 cells per round, like the BFG's 40 cells a shot; picking it up gives 40 cells.");
            _deathRestart = Config.Bind("Gameplay", "RestartOnDeath", true,
                "Doom rules when you die in a Doom level: you lose your weapons, ammo, armor and keys, and the level restarts from a pistol start.");
            // One rail attachment per pickup, named after the thing; the entry's comment carries the searchable features.
            foreach (PowerupDef d in PowerupDef.All)
                _powerupIds[d.DoomType] = Config.Bind("Powerups", d.Name, "auto",
                    "Picatinny rail attachment(s) standing in for Doom's " + d.Message + " (thing " + d.DoomType
                    + "); mount it on a gun to use the powerup. \"auto\" = the first " + string.Join(" / ", d.Features)
                    + " attachment (a random one when Randomize is on). Or H3VR item IDs, first that exists wins.");
            _randomWeapons = Config.Bind("Weapons", "Randomize", RandomWeapons.Off,
                "Off = the fixed guns (StartingPistol / Shotgun / Chaingun). PerGame = one random gun per Doom weapon slot each pistol start. " +
                "PerPickup = every gun placed on the map is rolled separately. Pools: Pistol = semi-auto handguns, Shotgun = non-break-action shotguns, " +
                "Super shotgun = break-action shotguns, Chaingun = full-auto SMGs/rifles/LMGs and sniper rifles, " +
                "Rocket launcher = launchers and anti-materiel rifles, Plasma rifle = battle rifles, BFG = bulky machine guns (1 cell per round), " +
                "Chainsaw = melee weapons (no shields). Powerup attachments are randomised too.");
            _randomModded = Config.Bind("Weapons", "IncludeModdedGuns", false, "Let random weapons include guns added by mods.");
            _posedOnly = Config.Bind("Weapons", "PosedWeaponsOnly", false,
                "Only spawn weapons that have hand poses in the GlovesTan3 PoseKit (the pose files in BepInEx/config/GlovesTan3Poses, matched by item ID like the PoseKit does; " +
                "with its auto copy on, similarly named guns count too). Random picks come only from posed guns of the slot's category (this overrides Sets and IncludeModdedGuns); a " +
                "configured gun without poses is swapped for a posed one of the same kind. A category with no posed guns falls back to the usual gun. " +
                "Also on the DOOM Options wrist page.");
            _randomSets = Config.Bind("Weapons", "Sets", "Real,GroundedFictional",
                "H3VR item sets random weapons may come from: Real, GroundedFictional, SciFiFictional, Meme, MeatFortress, Holiday, TNH, NonCombat, Sulfur.");
            // LineTriggers runs the map's linedef actions and calls back here to exit the level,
            // teleport the player or read the live monster list.
            _lines = gameObject.AddComponent<LineTriggers>();
            _lines.Log = Logger;
            _lines.OnExit = secret => StartCoroutine(ExitLevel(secret));
            _lines.OnTeleport = TeleportTo;
            // Returns an empty list when no monster manager exists, so trigger code never has to
            // handle null.
            _lines.Monsters = () => _monsters != null ? _monsters.Handles() : new List<MonsterManager.MonsterHandle>();
            _pouchOffset = Config.Bind("Gameplay", "PouchOffset", "0,-0.4,0.18",
                "Ammo pouch position relative to your head (meters: right,up,forward). Default = lower chest. " +
                "Grab it with an empty hand to pull a magazine; drop magazines into it to return rounds.");
            _magOverrides = Config.Bind("Gameplay", "MagazineOverrides", "",
                "Force a magazine per gun: GunItemID=MagazineItemID, comma separated (e.g. M9A1=MagazineM9A3). Candidates are listed in the log.");
            _preferLoaders = Config.Bind("Gameplay", "PreferLoaders", true,
                "Guns without a box magazine get a loader from the pouch when H3VR pairs one with them: a speedloader or removable chamber / cylinder (revolvers, " +
                "the P11's barrel packs, Jackhammer and P6 cylinders), else a stripper clip or en-bloc clip (Mosin, K98k, Lee-Enfield, M1 Garand...). Filled from your reserve; drop it back in the pouch to return its rounds. Off = one loose round at a time.");
            _ammo = gameObject.AddComponent<AmmoSystem>();
            _ammo.Log = Logger;
            _ammo.Catalog = new WeaponCatalog { Log = Logger };
            // A missing or broken font file is not fatal; TextFont stays null and text falls back
            // to Arial.
            try
            {
                string dir = Path.GetDirectoryName(Info.Location);
                _ammo.TextFont = BitmapFontData.Load(Path.Combine(dir, "DoomFont.png"), Path.Combine(dir, "DoomFont.txt"));
                Logger.LogInfo(_ammo.TextFont != null ? "Doom font loaded (" + _ammo.TextFont.Glyphs.Count + " glyphs)." : "Doom font not found next to the DLL; using Arial.");
            }
            catch (Exception e) { Logger.LogWarning("Doom font failed to load, using Arial: " + e.Message); }
            _monstersOn = Config.Bind("Monsters", "Enabled", true, "Spawn Sosigs in place of Doom monsters.");
            // Builds one config entry per monster. Its help text says whether the replacement must
            // carry only a given weapon type (from m.Weapons), its toughness and its auto default.
            // A Weapons value of 0 adds no weapon note.
            foreach (MonsterDef m in MonsterDef.All)
            {
                string only = m.Weapons == 0 ? "" : " Must be " + m.Weapons.ToString().ToLowerInvariant() + "-only.";
                _monsterSosigs[m.DoomType] = Config.Bind("Monsters", m.Name, "auto", "SosigEnemyID(s) for the " + m.Name + " (Doom type " + m.DoomType
                    + "), first usable one wins." + only + " Toughness x" + m.Toughness + (m.Invisible ? ", invisible" : "")
                    + ". \"auto\" = " + string.Join(", ", m.Auto) + ". Empty = don't spawn.");
            }
            _maxSosigs = Config.Bind("Monsters", "MaxSosigs", 60,
                "Most Sosigs spawned per map (the nearest to you first). Some Doom maps have 100+ monsters; 0 = no limit.");
            _weaponDropChance = Config.Bind("Monsters", "WeaponDropChance", 0.25f, new ConfigDescription(
                "Chance that a zombieman, shotgun guy, chaingunner or SS also drops its gun (the Pistol / Shotgun / Chaingun slot's gun, " +
                "random when Randomize is on), on top of its usual ammo drop. The gun comes empty.", new AcceptableValueRange<float>(0f, 1f)));
            _monsterStyle = Config.Bind("Monsters", "Style", MonsterStyle.Classic,
                "Classic (default) = the original Doom monsters. Sosigs = Doom monsters played by H3VR Sosigs. Classic = the original Doom monsters: their sprites, health, speed, attacks (bullets, fireballs, rockets, bites) and sounds, waking up when they see you or hear your gunfire. Covers every DOOM / DOOM II monster, including the arch-vile's resurrections and the pain elemental's lost souls. Also on the wrist menu.");
            _classicDamage = Config.Bind("Monsters", "ClassicDamage9mm", 10f,
                "Classic monsters: Doom damage of one 9mm hit (Doom's pistol does 5-15, average 10). Everything else scales from it by hit energy. Raise to make all guns stronger.");
            _classicCurve = Config.Bind("Monsters", "ClassicDamageCurve", 0.5f, new ConfigDescription(
                "How damage grows with a round's energy. 0.5 (square root): buckshot ~7 a pellet (a full blast ≈ Doom's shotgun, 70), 5.56 ~18, 7.62x39 ~20, 7.62 NATO ~26, .50 BMG ~60. 1 = proportional to energy (rifles get very strong: 7.62 NATO ~70, .50 BMG ~360).",
                new AcceptableValueRange<float>(0.2f, 1.5f)));
            _classicExplosive = Config.Bind("Monsters", "ClassicExplosiveMultiplier", 3f, "Classic monsters: extra multiplier for explosions (rockets, grenades).");
            _classicMelee = Config.Bind("Monsters", "ClassicMeleeMultiplier", 1f, "Classic monsters: extra multiplier for melee hits (berserk adds x10 on top).");
            // The monster manager reacts to moving floors and doors through these static events,
            // so monsters can follow platforms and door openings as they change.
            _monsters = gameObject.AddComponent<MonsterManager>();
            _monsters.Log = Logger;
            _monsters.Ammo = _ammo;
            FloorMover.Settled += _monsters.OnMoverSettled;
            FloorMover.Started += _monsters.OnMoverStarted;
            DoorController.Changed += _monsters.OnDoorChanged;
            // A door sector reports the door's current ceiling. Any other sector reports its
            // static ceiling from the map, and 0 is returned when no map is loaded.
            _monsters.CeilingOf = s => _doors.TryGetValue(s, out DoorController d) && d != null ? d.CurrentCeiling : (_map != null ? _map.Sectors[s].Ceiling : 0f);
            _musicVolume = Config.Bind("Music", "Volume", 0.5f, new ConfigDescription("Music volume.", new AcceptableValueRange<float>(0f, 1f)));
            _intermission = gameObject.AddComponent<IntermissionScreen>();
            _intermissionOn = Config.Bind("Gameplay", "Intermission", true,
                "Show Doom's end-of-level screen when you exit: the level name and FINISHED, your KILLS / ITEMS / SECRET percentages and TIME against PAR counting up, " +
                "then ENTERING the next level (on DOOM's episode maps with splats and a blinking 'you are here'), with the intermission music. Pull a trigger to skip " +
                "the count / move on. Off = straight to the next level.");
            _powerups = gameObject.AddComponent<PowerupSystem>();
            _powerups.Log = Logger;
            _powerups.Ammo = _ammo;
            // A powerup-driven floor exit goes through the same ExitLevel path as a normal exit
            // switch, so stats and the intermission still apply.
            _powerups.OnFloorExit = () => StartCoroutine(ExitLevel(false));
            // The wrist menu depends on Sodalite; a failure there is logged and the rest of the
            // plugin still starts.
            try { BuildWristMenu(); }
            catch (Exception e) { Logger.LogError("Wrist menu setup failed: " + e); }
            Harmony harmony = new Harmony(Guid);
            SosigInitWatch.Log = Logger;
            // Each patch class is applied on its own so that one failing patch does not stop the
            // others.
            foreach (Type t in new[] { typeof(ArmorPatch), typeof(InvisibilityPatch), typeof(BerserkPatch), typeof(SosigInitWatch) })
            {
                try { harmony.PatchAll(t); }
                catch (Exception e) { Logger.LogError("Patch " + t.Name + " failed: " + e.Message); }
            }
            Logger.LogInfo("DLH3VR " + Version + " ready. WAD: " + WadPath);
        }

        /// <summary>Adds the DOOM Levels, DOOM Options and DOOM Warp sections to Sodalite's wrist menu.</summary>
        private void BuildWristMenu()
        {
            // Three Sodalite sections are created; buttons run their delegate when pressed and
            // update their own labels afterwards.
            WristMenuSectionProxy section = WristMenuAPI.CreateSection("DOOM Levels");
            _wadButton = new WristMenuButton(WadLabel(), delegate { CycleWad(); });
            section.Buttons.Add(_wadButton);
            _loadButton = new WristMenuButton("Load " + _mapName.Value, delegate { LoadMap(_mapName.Value); });
            section.Buttons.Add(_loadButton);
            section.Buttons.Add(new WristMenuButton("Next map", delegate { LoadMap(NextMap(+1)); }));
            section.Buttons.Add(new WristMenuButton("Prev map", delegate { LoadMap(NextMap(-1)); }));
            section.Buttons.Add(new WristMenuButton("Back to start", delegate { TeleportToStart(); }));
            // Clears ammo, kills, used lines, powerups, barrels, stats and episode progress before
            // reloading the configured map. Resetting _statsMap makes StartLevelStats restart the
            // timer even if the same map is rebuilt.
            section.Buttons.Add(new WristMenuButton("New game (pistol start)", delegate
            {
                _ammo.NewGame();
                _monsters.ResetKills();
                _lines.ResetUsed();
                _powerups.EndAll();
                Barrel.ResetMap();
                _statsMap = null;
                _episodeVisited.Clear();
                LoadMap(_mapName.Value);
            }));
            section.Buttons.Add(new WristMenuButton("Unload level", delegate { Unload(); }));

            WristMenuSectionProxy options = WristMenuAPI.CreateSection("DOOM Options");
            _skillButton = new WristMenuButton(SkillLabel(), delegate { CycleSkill(); });
            options.Buttons.Add(_skillButton);
            _scaleButton = new WristMenuButton(ScaleLabel(), delegate { CycleScale(); });
            options.Buttons.Add(_scaleButton);
            _randomButton = new WristMenuButton(RandomLabel(), delegate { CycleRandom(); });
            options.Buttons.Add(_randomButton);
            _posedButton = new WristMenuButton(PosedLabel(), delegate { TogglePosed(); });
            options.Buttons.Add(_posedButton);
            _musicButton = new WristMenuButton(MusicLabel(), delegate { ToggleMusic(); });
            options.Buttons.Add(_musicButton);
            _styleButton = new WristMenuButton(StyleLabel(), delegate { CycleStyle(); });
            options.Buttons.Add(_styleButton);

            WristMenuSectionProxy warp = WristMenuAPI.CreateSection("DOOM Warp");
            _warpTarget = _mapName.Value.ToUpperInvariant();
            // Stepping the warp target only moves through the current WAD's map list and updates
            // the label; nothing loads until Warp! is pressed.
            _warpButton = new WristMenuButton(WarpLabel(), delegate
            {
                _warpTarget = StepMap(_warpTarget, +1);
                _warpButton.Text = WarpLabel();
            });
            warp.Buttons.Add(_warpButton);
            // Jumps the target to the start of the next episode or MAP group, as found by
            // NextEpisode.
            warp.Buttons.Add(new WristMenuButton("Next episode", delegate
            {
                _warpTarget = NextEpisode(_warpTarget);
                _warpButton.Text = WarpLabel();
            }));
            warp.Buttons.Add(new WristMenuButton("Warp!", delegate
            {
                Logger.LogInfo("Warping to " + _warpTarget);
                LoadMap(_warpTarget);
            }));
            Logger.LogInfo("Wrist menu: added sections DOOM Levels (7 buttons), DOOM Options (6 buttons) and DOOM Warp (3 buttons).");
        }

        /// <summary>
        /// Runs every frame. Post effects are suppressed only while a level exists and the setting
        /// is on. Boss, death and secret checks each return early when they have nothing to do.
        /// </summary>
        private void Update()
        {
            if (_loadKey.Value.IsDown())
                LoadMap(_mapName.Value);
            _postFx.Tick(_level != null && _noPostFx.Value);
            CheckBossExit();
            CheckDeath();
            TrackSecrets();
            // An intermission left open after its level was destroyed is closed here, and the
            // pause and exit flags it set are cleared.
            if (_level == null && _intermission != null && _intermission.Showing)
            { _intermission.Close(false); ArmorPatch.Paused = false; _exiting = false; }
            if (_music != null)
            {
                _music.Volume = _musicVolume.Value;
                // Music stops once no level is loaded, so music never plays outside a Doom level.
                if (_level == null && _music.Playing != null) _music.Stop();
            }
            // The head is compared in metres, relative to the level object's height, against the
            // level's lowest point less a 20 margin; below that the player is returned to the
            // start.
            if (_level != null && _geo != null && FistVR.GM.CurrentPlayerBody != null &&
                FistVR.GM.CurrentPlayerBody.Head.position.y - _level.transform.position.y < _geo.MinY - 20f)
            {
                Logger.LogInfo("Player fell out of the map; returning to start.");
                TeleportToStart();
            }
        }

        /// <summary>Folder for the pack's WADs and SoundFont (the note in the folder tells you what goes there).</summary>
        public static string DataFolder { get { return Path.Combine(Paths.ConfigPath, "DLH3VR"); } }

        /// <summary>
        /// Creates the folder and writes a help note only when none exists, so a user's edits to
        /// the note are kept. Failures such as permissions only log a warning.
        /// </summary>
        private void EnsureDataFolder()
        {
            try
            {
                Directory.CreateDirectory(DataFolder);
                string notes = Path.Combine(DataFolder, "PUT YOUR WADS HERE.txt");
                if (!File.Exists(notes))
                    File.WriteAllText(notes,
                        "DLH3VR looks in this folder for:\r\n" +
                        "\r\n" +
                        "  * Your Doom IWAD: DOOM2.WAD, DOOM.WAD (from your copy of Doom / Doom II), or Freedoom's\r\n" +
                        "    freedoom1.wad / freedoom2.wad (free: https://freedoom.github.io). Not included with the mod.\r\n" +
                        "  * Custom map WADs (PWADs) to pick with the wrist menu's WAD button (subfolders work too).\r\n" +
                        "  * A General MIDI SoundFont (.sf2) for the music. Without one there's no music.\r\n" +
                        "\r\n" +
                        "Or point WadPath / SoundFont in BepInEx/config/local.doomloader.cfg somewhere else.\r\n" +
                        "\r\n" +
                        "If you own The Ultimate Doom, DOOM II or Final Doom on Steam and there's no IWAD here, their WADs are\r\n" +
                        "found by themselves (and show up in the wrist menu's WAD button).\r\n");
            }
            catch (Exception e) { Logger.LogWarning("Couldn't create " + DataFolder + ": " + e.Message); }
        }

        /// <summary>
        /// A non-empty config value always wins. Otherwise the found IWAD is cached and searched
        /// again only when its file disappears. With nothing found, a DOOM2.WAD path in the data
        /// folder is returned even though it does not exist, so the error in EnsureWad names the
        /// expected location.
        /// </summary>
        private string WadPath
        {
            get
            {
                string configured = _wadPath.Value.Trim();
                if (configured.Length > 0) return configured;
                if (_foundWad == null || !File.Exists(_foundWad)) _foundWad = FindWad();
                return _foundWad ?? Path.Combine(DataFolder, "DOOM2.WAD");
            }
        }

        /// <summary>First IWAD in the data folder (in IwadOrder, then any other IWAD there), else your Steam copy's.</summary>
        private string FindWad()
        {
            // Known names are tried first in IwadOrder. After that, any .wad whose header marks it
            // an IWAD is used, in the order Directory.GetFiles returns.
            if (Directory.Exists(DataFolder))
            {
                foreach (string name in IwadOrder)
                {
                    string path = Path.Combine(DataFolder, name);
                    if (File.Exists(path)) return path;
                }
                foreach (string path in Directory.GetFiles(DataFolder, "*.wad"))
                    if (WadFile.Kind(path) == "IWAD") return path;
            }
            // For Steam copies, IwadOrder also decides among several games. For example, with both
            // DOOM.WAD and DOOM2.WAD installed, DOOM2.WAD is chosen; an IWAD of any other name is
            // used only as a last resort.
            List<string> steam = SteamWads;
            foreach (string name in IwadOrder)
                foreach (string path in steam)
                    if (string.Equals(Path.GetFileName(path), name, StringComparison.OrdinalIgnoreCase)
                        && WadFile.Kind(path) == "IWAD")
                    { Logger.LogInfo("No IWAD in " + DataFolder + "; using your Steam copy: " + path); return path; }
            foreach (string path in steam)
                if (WadFile.Kind(path) == "IWAD") return path;
            return null;
        }

        /// <summary>
        /// Lazily scanned once per session. The empty list is stored before the scan, so a failing
        /// scan leaves an empty result that is not retried.
        /// </summary>
        private List<string> SteamWads
        {
            get
            {
                if (_steamWads != null) return _steamWads;
                _steamWads = new List<string>();
                try
                {
                    string library;
                    _steamWads = SteamLocator.FindWads(out library);
                    Logger.LogInfo(_steamWads.Count > 0
                        ? "Found " + _steamWads.Count + " WAD(s) from " + library + ": " + string.Join(", ",
                            _steamWads.ConvertAll(f => Path.GetFileName(f)).ToArray()) + "."
                        : "Steam check: " + library + ".");
                }
                catch (Exception e) { Logger.LogWarning("Steam check failed: " + e.Message); }
                return _steamWads;
            }
        }

        /// <summary>The .sf2 to play music through: the config value, else the first .sf2 in the data folder, else there's no music.</summary>
        private string SoundFontPath
        {
            // An empty string means no data folder exists. A placeholder path inside the folder is
            // returned when it has no .sf2, so the later not-found warning shows where it looked.
            get
            {
                string configured = _soundFontPath.Value.Trim();
                if (configured.Length > 0) return configured;
                if (!Directory.Exists(DataFolder)) return "";
                string[] found = Directory.GetFiles(DataFolder, "*.sf2");
                return found.Length > 0 ? found[0] : Path.Combine(DataFolder, "(no .sf2 here)");
            }
        }

        /// <summary>
        /// Identifies the loaded WAD combination, for example "DOOM2.WAD|pack.wad" with a PWAD or
        /// just the IWAD path without one. EnsureWad compares it to decide whether the cached
        /// WadFile can be reused.
        /// </summary>
        private string WadKey() { string pwad = _pwadPath.Value.Trim(); return WadPath + (pwad.Length > 0 ? "|" + pwad : ""); }

        /// <summary>
        /// Returns true once _wad matches the current IWAD and PWAD settings. Palette, textures,
        /// sounds and sprite index are rebuilt only when the WAD combination changes. They are read
        /// from the merged WAD, so PWAD replacements take effect.
        /// </summary>
        private bool EnsureWad()
        {
            if (_wad != null && _wad.Key == WadKey()) return true;
            if (!File.Exists(WadPath))
            {
                Logger.LogError("No WAD found: put DOOM2.WAD, DOOM.WAD or a Freedoom WAD in " + DataFolder
                    + " , set WadPath, or install Doom / DOOM II on Steam. Looked for: " + WadPath);
                return false;
            }
            try
            {
                WadFile wad = new WadFile(WadPath);
                string pwad = _pwadPath.Value.Trim();
                if (pwad.Length > 0)
                {
                    // A PWAD that has gone missing does not block play; the base IWAD loads alone.
                    if (File.Exists(pwad)) wad.AddPwad(pwad);
                    else Logger.LogWarning("PWAD not found, playing the base WAD alone: " + pwad);
                }
                _wad = wad;
            }
            catch (Exception e) { Logger.LogError("Couldn't read " + WadKey() + ": " + e.Message); return false; }
            _palette = new DoomPalette(_wad);
            _textures = new DoomTextures(_wad);
            DoomSfx.Load(_wad);
            _sprites = new SpriteIndex(_wad);
            Logger.LogInfo("Sprite index: " + _sprites.Count + " frames.");
            Logger.LogInfo("Loaded " + string.Join(" + ", _wad.Files.ConvertAll(f => Path.GetFileName(f)).ToArray())
                + ": " + _wad.Lumps.Count + " lumps, maps: " + string.Join(" ", _wad.MapNames().ToArray()));
            return true;
        }

        /// <summary>
        /// Every playable combination: each IWAD with maps on its own, plus every PWAD with maps paired with an IWAD
        /// of the same map style (MAPxx or ExMy).
        ///
        /// Folder: WadFolder, else the folder WadPath is in (with its subfolders); when WadFolder is empty your Steam
        /// copies are listed too.
        /// </summary>
        private List<WadChoice> ScanWads()
        {
            // Only the chosen folder and its direct subfolders are scanned, one level deep; deeper
            // folders are ignored.
            List<WadChoice> choices = new List<WadChoice>();
            string folder = _wadFolder.Value.Trim();
            if (folder.Length == 0) folder = Path.GetDirectoryName(WadPath);
            if (!Directory.Exists(folder)) { Logger.LogWarning("WAD folder not found: " + folder); return choices; }
            List<string> files = new List<string>();
            foreach (string path in Directory.GetFiles(folder)) if (path.EndsWith(".wad", StringComparison.OrdinalIgnoreCase)) files.Add(path);
            foreach (string sub in Directory.GetDirectories(folder)) foreach (string path in Directory.GetFiles(sub))
                    if (path.EndsWith(".wad", StringComparison.OrdinalIgnoreCase)) files.Add(path);
            // Sorting by name gives the WAD button a stable cycle order across scans.
            files.Sort(StringComparer.OrdinalIgnoreCase);
            // Steam copies are merged in only when no WadFolder is set. A Steam file whose name
            // matches a local file is skipped, so a local DOOM2.WAD hides the Steam one.
            if (_wadFolder.Value.Trim().Length == 0)
                foreach (string steam in SteamWads)
                {
                    bool dup = false;
                    foreach (string f in files) if (string.Equals(Path.GetFileName(f), Path.GetFileName(steam), StringComparison.OrdinalIgnoreCase)) { dup = true; break; }
                    if (!dup) files.Add(steam);
                }

            List<KeyValuePair<string, List<string>>> iwads = new List<KeyValuePair<string, List<string>>>();
            List<KeyValuePair<string, List<string>>> pwads = new List<KeyValuePair<string, List<string>>>();
            foreach (string path in files)
            {
                // A null kind means the file is not a readable WAD, so it is left out. PWADs with
                // no maps, such as texture-only packs, are also dropped.
                string kind = WadFile.Kind(path);
                if (kind == null) continue;
                List<string> maps = WadFile.ListMaps(path);
                if (kind == "IWAD") iwads.Add(new KeyValuePair<string, List<string>>(path, maps));
                else if (maps.Count > 0) pwads.Add(new KeyValuePair<string, List<string>>(path, maps));
            }
            // An IWAD on its own plays straight away.
            foreach (var iwad in iwads)
                if (iwad.Value.Count > 0)
                    choices.Add(new WadChoice { Iwad = iwad.Key, Pwad = "", Label = Path.GetFileName(iwad.Key), Maps = iwad.Value });
            // Each PWAD pairs with an IWAD of its map style, preferring DOOM2.WAD / DOOM.WAD, then other DOOM* files, then the rest.
            foreach (var pwad in pwads)
            {
                // A PWAD's style comes from its first map name: MAPxx means DOOM II style,
                // anything else Doom 1 style. An IWAD with no maps counts as not MAP-style when
                // matched.
                bool doom2Style = pwad.Value[0].StartsWith("MAP");
                string best = null; int score = -1;
                foreach (var iwad in iwads)
                {
                    if ((iwad.Value.Count > 0 && iwad.Value[0].StartsWith("MAP")) != doom2Style) continue;
                    string name = Path.GetFileName(iwad.Key).ToUpperInvariant();
                    // Score 3 for DOOM2.WAD or DOOM.WAD, 2 for other names starting with DOOM, 1
                    // otherwise. The strict > keeps the first IWAD among equal scores, which is
                    // the first in sorted order.
                    int s = name == "DOOM2.WAD" || name == "DOOM.WAD" ? 3 : name.StartsWith("DOOM") ? 2 : 1;
                    if (s > score) { best = iwad.Key; score = s; }
                }
                if (best == null) { Logger.LogInfo("No " + (doom2Style ? "DOOM II" : "DOOM") + "-style IWAD for " + Path.GetFileName(pwad.Key) + "; skipped."); continue; }
                choices.Add(new WadChoice { Iwad = best, Pwad = pwad.Key,
                    Label = Path.GetFileNameWithoutExtension(pwad.Key) + " (" + Path.GetFileNameWithoutExtension(best) + ")", Maps = pwad.Value });
            }
            return choices;
        }

        /// <summary>
        /// Shows the PWAD name without extension when one is set, otherwise the IWAD file name.
        /// </summary>
        private string WadLabel()
        {
            string pwad = _pwadPath.Value.Trim();
            return "WAD: " + (pwad.Length > 0 ? Path.GetFileNameWithoutExtension(pwad) : Path.GetFileName(WadPath));
        }

        /// <summary>
        /// Advances to the choice after the current IWAD and PWAD pair. When the current pair is
        /// not in the list, FindIndex gives -1 and (-1 + 1) % n picks the first choice. It only
        /// selects the WAD; the map is built on the next Load.
        /// </summary>
        private void CycleWad()
        {
            List<WadChoice> choices = ScanWads();
            if (choices.Count == 0) { Logger.LogWarning("No playable WADs found."); return; }
            int i = choices.FindIndex(c => string.Equals(c.Iwad, WadPath, StringComparison.OrdinalIgnoreCase) && string.Equals(c.Pwad, _pwadPath.Value.Trim(), StringComparison.OrdinalIgnoreCase));
            WadChoice next = choices[(i + 1) % choices.Count];
            _wadPath.Value = next.Iwad;
            _pwadPath.Value = next.Pwad;
            // Starts at the new WAD's first listed map. MAP01 is the fallback, though every choice
            // built by ScanWads has at least one map.
            _mapName.Value = next.Maps.Count > 0 ? next.Maps[0] : "MAP01";
            _warpTarget = _mapName.Value;
            if (_warpButton != null) _warpButton.Text = WarpLabel();
            if (_loadButton != null) _loadButton.Text = "Load " + _mapName.Value;
            _wadButton.Text = WadLabel();
            // A different WAD is a different game: fresh ammo, keys and stats.
            _ammo.NewGame();
            _monsters.ResetKills();
            _lines.ResetUsed();
            _powerups.EndAll();
            Barrel.ResetMap();
            _statsMap = null;
            _episodeVisited.Clear();
            if (_music != null) _music.Stop();
            Logger.LogInfo("WAD selected: " + next.Label + " (" + next.Maps.Count + " maps, starts at " + _mapName.Value + "). Press Load to play.");
        }

        /// <summary>
        /// Steps through the WAD's map list with wraparound. With 9 maps and the current at index
        /// 0, dir -1 gives ((0 - 1) % 9 + 9) % 9 = 8, the last map. A map not in the list yields
        /// the first map whatever the direction.
        /// </summary>
        private string NextMap(int dir)
        {
            if (!EnsureWad()) return _mapName.Value;
            List<string> maps = _wad.MapNames();
            if (maps.Count == 0) return _mapName.Value;
            int i = maps.IndexOf(_mapName.Value.ToUpperInvariant());
            i = ((i < 0 ? 0 : i + dir) % maps.Count + maps.Count) % maps.Count;
            return maps[i];
        }

        private void LoadMap(string mapName) { LoadMap(mapName, false); }

        /// <summary>
        /// keepPosition is true only for in-place rebuilds, such as a scale change. It also skips
        /// the first-load scene switch so a rebuild never leaves the scene.
        /// </summary>
        private void LoadMap(string mapName, bool keepPosition)
        {
            // While a scene is loading or a build is already queued, the request replaces the
            // queued map, so the last request wins. It is built later by LoadWhenPlayerReady.
            if (_pendingMap != null || SteamVR_LoadLevel.loading) { _pendingMap = mapName; Logger.LogInfo("Scene still loading; " + mapName + " will be built when it's ready."); return; }
            // Loading from the menu during an intermission closes it and clears its pause and exit
            // flags, so the new level does not stay frozen.
            if (_intermission != null && _intermission.Showing) { _intermission.Close(false); ArmorPatch.Paused = false; _exiting = false; }
            if (!_firstLoadHandled && !keepPosition)
            {
                _firstLoadHandled = true;
                string first = _firstScene.Value.Trim();
                if (first.Length > 0 && SceneManager.GetActiveScene().name != first)
                {
                    // If a scene is already loading, the first-load flag is reset so the next
                    // press tries the scene switch again.
                    if (SteamVR_LoadLevel.loading) { Logger.LogWarning("A scene is already loading; try again in a moment."); _firstLoadHandled = false; return; }
                    _pendingMap = mapName;
                    Logger.LogInfo("First load: switching to scene " + first + ", then building " + mapName + ".");
                    // The map is built from OnSceneLoaded once the scene is up.
                    SteamVR_LoadLevel.Begin(first, false, 0.5f, 0, 0, 0, 1);
                    return;
                }
            }
            try
            {
                if (!EnsureWad()) return;
                Stopwatch stopwatch = Stopwatch.StartNew();
                // Keep the player's position across rebuilds (scale slider).
                bool keep = false; double keepDx = 0, keepDy = 0; Vector3 keepForward = Vector3.forward;
                // The head position is turned into Doom units with the old scale so it can be
                // rescaled. For example, x = 32 m at 1/32 is 1024 units, which becomes 28.4 m at
                // 1/36.
                if (keepPosition && _level != null && FistVR.GM.CurrentPlayerBody != null)
                {
                    Transform head = FistVR.GM.CurrentPlayerBody.Head;
                    Vector3 local = _level.transform.InverseTransformPoint(head.position); // map-local metres
                    // Uses the built geometry's own scale when it is known; _scale may already
                    // hold the new value after CycleScale.
                    float oldMpu = (_geo != null && _geo.MetersPerUnit > 0) ? _geo.MetersPerUnit : _scale.Value;
                    keepDx = local.x / oldMpu; keepDy = local.z / oldMpu;
                    keepForward = Vector3.ProjectOnPlane(head.forward, Vector3.up);
                    keep = true;
                }
                // Drop references to the old map's monsters before the old level is destroyed.
                _monsters.Clear();
                // Destroy takes effect at the end of the frame; the new level is built in the
                // meantime under a separate object.
                if (_level != null) Destroy(_level);
                DoomMap map = DoomMap.Load(_wad, mapName);
                float mpu = _scale.Value;
                LevelGeometryBuilder geoBuilder = new LevelGeometryBuilder(map, _textures, mpu);
                LevelGeometry geo = geoBuilder.Build();
                _geo = geo; _map = map; _builder = geoBuilder;
                long geoMs = stopwatch.ElapsedMilliseconds;
                LevelBuilder.PickBlockLayer(Logger);
                LevelBuilder builder = new LevelBuilder(Logger, _textures, _palette, _brightness.Value);
                // The level is built far from the scene origin, at OriginOffset east and north and
                // OriginHeight up, so its NavMesh and colliders stay apart from the host scene.
                _level = builder.Build(geo, map.Name, new Vector3(_originOffset.Value, _originHeight.Value, _originOffset.Value), mpu);
                if (builder.AnimatedCount > 0)
                    Logger.LogInfo("Animated textures: " + builder.AnimatedCount + " materials (" + _textures.Animations.All.Count + " sequences from the " + _textures.Animations.Source + ").");
                Dictionary<int, DoorController> doors = new Dictionary<int, DoorController>();
                // Door controllers attach to the sector objects named "Sector_" plus the index
                // that the level builder creates. Doors whose object is missing are skipped and
                // get no controller.
                foreach (DoorInfo door in geo.Doors)
                {
                    Transform sectorObject = _level.transform.Find("Sector_" + door.Sector);
                    if (sectorObject == null) continue;
                    DoorController dc = sectorObject.gameObject.AddComponent<DoorController>();
                    dc.Door = door;
                    dc.MetersPerUnit = mpu;
                    dc.RequireKeys = _requireKeys.Value;
                    dc.Log = Logger;
                    dc.Init(map, _level.transform);
                    doors[door.Sector] = dc;
                }
                _doors = doors;
                // Moving floors.
                Dictionary<int, FloorMover> floors = new Dictionary<int, FloorMover>();
                // Moving floors attach to "Floor_" objects in the same way. The resulting map is
                // given to the static MonsterManager.Movers and to the line triggers so both drive
                // the same movers.
                foreach (FloorMoverInfo info in geo.FloorMovers)
                {
                    Transform sectorObject = _level.transform.Find("Floor_" + info.Sector);
                    if (sectorObject == null) continue;
                    FloorMover fm = sectorObject.gameObject.AddComponent<FloorMover>();
                    fm.Info = info;
                    fm.MetersPerUnit = mpu;
                    floors[info.Sector] = fm;
                }
                MonsterManager.Movers = floors;
                _lines.RequireKeys = _requireKeys.Value;
                _lines.MaterialFor = (tex, u) => builder.WallMaterial(tex, u);
                // Triggers are initialised after doors and floors exist, because Init receives
                // both dictionaries.
                _lines.Init(map, geo, _level.transform, mpu, floors, doors);
                _mapName.Value = map.Name;
                // Passing false keeps the timer and secrets running when the same map is rebuilt,
                // such as on a scale change, and restarts them for a different map.
                StartLevelStats(map.Name, false);
                _loadButton.Text = "Load " + map.Name;
                Logger.LogInfo(string.Format("Built {0} in {1} ms (geometry {2} ms): {3} sectors, {4} lines, {5} subsector polys ({6} skipped), {7} doors, layer {8}",
                    map.Name, stopwatch.ElapsedMilliseconds, geoMs, map.Sectors.Count, map.Linedefs.Count,
                    geo.SubsectorPolys, geo.SkippedSubsectors, geo.Doors.Count, builder.Layer));
                PlayMapMusic(map.Name);
                // Pistol IDs are split on commas with empty parts dropped and then trimmed, so
                // "M9A1, M9A3" yields "M9A1" and "M9A3".
                _ammo.PistolIds = _pistolIds.Value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < _ammo.PistolIds.Length; i++) _ammo.PistolIds[i] = _ammo.PistolIds[i].Trim();
                _ammo.MagazineOverrides.Clear();
                _ammo.ClearMagazineCache();
                // Each override must be GunID=MagazineID; pairs without exactly one '=' are
                // ignored. The magazine cache is cleared first so changed overrides take effect.
                foreach (string pair in _magOverrides.Value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string[] kv = pair.Split('=');
                    if (kv.Length == 2) _ammo.MagazineOverrides[kv[0].Trim()] = kv[1].Trim();
                }
                _ammo.PouchOffset = ParseVec(_pouchOffset, new Vector3(0f, -0.4f, 0.18f));
                _ammo.PreferLoaders = _preferLoaders.Value;
                // The item pickup sound is decoded from the WAD's DSITEMUP lump when present;
                // otherwise the ammo system keeps its own default.
                byte[] pickupLump = _wad.Read("DSITEMUP");
                if (pickupLump != null)
                {
                    int rate;
                    float[] pcm = DoomSound.Decode(pickupLump, out rate);
                    if (pcm != null) { AudioClip clip = AudioClip.Create("DSITEMUP", pcm.Length, 1, rate, false); clip.SetData(pcm, 0); _ammo.SetPickupSound(clip); }
                }
                DoomSfx.MetersPerUnit = mpu;
                _ammo.SpawnPickups(map, geoBuilder, _textures, _palette, _brightness.Value, _level.transform, mpu, LevelBuilder.CutoutShader);
                // Random settings are applied after pickups spawn but before the weapon slot IDs
                // are set and weapons spawn. The catalog is therefore current when weapons are
                // rolled.
                ApplyRandomSettings();
                // Slot keys are Doom thing types, as the config help names them: 2001 shotgun,
                // 2002 chaingun, 82 super shotgun, 2003 rocket launcher, 2005 chainsaw, 2004
                // plasma rifle, 2006 BFG.
                _ammo.WeaponDefs[2001].Ids = _shotgunIds.Value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                _ammo.WeaponDefs[2002].Ids = _chaingunIds.Value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                _ammo.WeaponDefs[2002].MagazineIds = _chaingunMags.Value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                _ammo.WeaponDefs[82].Ids = _superShotgunIds.Value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                _ammo.WeaponDefs[2003].Ids = _rocketIds.Value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                _ammo.WeaponDefs[2005].Ids = _chainsawIds.Value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                _ammo.WeaponDefs[2004].Ids = _plasmaIds.Value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                _ammo.WeaponDefs[2006].Ids = _bfgIds.Value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                byte[] weaponLump = _wad.Read("DSWPNUP");
                if (weaponLump != null)
                {
                    int rate;
                    float[] pcm = DoomSound.Decode(weaponLump, out rate);
                    if (pcm != null) { AudioClip clip = AudioClip.Create("DSWPNUP", pcm.Length, 1, rate, false); clip.SetData(pcm, 0); _ammo.SetWeaponSound(clip); }
                }
                _ammo.SpawnWeapons(map, geoBuilder, _level.transform, mpu);
                _ammo.OnLevelLoaded(_level.transform);
                Barrel.SpawnAll(map, geoBuilder, _ammo, _level.transform, mpu, builder.Layer, Logger);
                Decorations.SpawnAll(map, geoBuilder, _ammo, _sprites, _level.transform, mpu, builder.Layer, Logger);
                _powerups.Ids.Clear();
                // Only explicit ID lists are stored. "auto" or an empty value leaves no entry, and
                // the powerup system uses its automatic choice.
                foreach (var pair in _powerupIds)
                {
                    string v = pair.Value.Value.Trim();
                    if (v.Length > 0 && !v.Equals("auto", StringComparison.OrdinalIgnoreCase))
                        _powerups.Ids[pair.Key] = v.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                }
                _powerups.RandomMode = _randomWeapons.Value;
                _powerups.IncludeModded = _randomModded.Value;
                _powerups.OnLevelLoaded(map, geoBuilder, builder, _level.transform, mpu);
                // Replacements are cleared on every load; a monster entry left empty adds nothing
                // to the table.
                _monsters.Replacements.Clear();
                if (_monstersOn.Value)
                {
                    _monsters.MaxSosigs = _maxSosigs.Value;
                    _monsters.WeaponDropChance = _weaponDropChance.Value;
                    _monsters.ClassicStyle = _monsterStyle.Value == MonsterStyle.Classic;
                    _monsters.Sprites = _sprites;
                    // Damage tuning is pushed before Begin so the new level's classic monsters use
                    // the current settings.
                    ApplyClassicTuning();
                    foreach (var pair in _monsterSosigs)
                    {
                        string[] ids = pair.Value.Value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                        if (ids.Length > 0) _monsters.Replacements[pair.Key] = ids;
                    }
                    _monsters.Begin(map, geoBuilder, _level.transform, mpu);
                }
                else _monsters.Clear();
                if (keep)
                {
                    // Keep walking position; drop to the floor under it.
                    int sector = geoBuilder.SectorAt(keepDx, keepDy);
                    float floor = sector >= 0 ? map.Sectors[sector].Floor * mpu : geo.PlayerStart.Y;
                    Vector3 here = _level.transform.TransformPoint(new Vector3((float)keepDx * mpu, floor + 0.05f, (float)keepDy * mpu));
                    // The saved facing is used only when it has a usable length; a head looking
                    // straight up or down projects to near zero and falls back to forward.
                    FistVR.GM.CurrentMovementManager.TeleportToPoint(here, true, keepForward.sqrMagnitude > 0.0001f ? keepForward.normalized : Vector3.forward);
                }
                else TeleportToStart();
            }
            catch (Exception e) { Logger.LogError("Failed to load " + mapName + ": " + e); }
        }

        /// <summary>
        /// Rounds the reciprocal, so 0.03125 displays as "Scale 1/32".
        /// </summary>
        private string ScaleLabel() { return "Scale 1/" + Mathf.RoundToInt(1f / _scale.Value); }

        /// <summary>Another grid step (28 / 32 / 36 / 40 / 44 / 48); the geometry is rebuilt in place.</summary>
        private void CycleScale()
        {
            // Moves to the next preset. From 1/32, index 1 gives 36, so the player becomes 56 / 36
            // ≈ 1.56 m tall. A scale not in the list gives index -1, which wraps to the first
            // preset, 28.
            int current = Mathf.RoundToInt(1f / _scale.Value);
            int i = Array.IndexOf(ScalePresets, current);
            int next = ScalePresets[(i + 1) % ScalePresets.Length];
            _scale.Value = 1f / next;
            _scaleButton.Text = ScaleLabel();
            Logger.LogInfo("Scale set to 1/" + next + " m per Doom unit (Doom player = " + (56f / next).ToString("0.00") + " m tall).");
            // Rebuilds only when a level is loaded, keeping the player's map position; otherwise
            // the new scale applies on the next Load.
            if (_level != null) LoadMap(_mapName.Value, true);
        }

        /// <summary>
        /// Clears _level, _geo, _map and _builder together, so every check on them sees that no
        /// level is loaded. Color grading is restored and music stops immediately.
        /// </summary>
        private void Unload()
        {
            if (_intermission != null && _intermission.Showing) { _intermission.Close(false); ArmorPatch.Paused = false; _exiting = false; }
            if (_level != null) Destroy(_level);
            _level = null; _geo = null; _map = null; _builder = null;
            _postFx.Restore();
            if (_music != null) _music.Stop();
            _ammo.OnLevelUnloaded();
            _powerups.OnLevelUnloaded();
            _monsters.Clear();
            _lines.Clear();
        }

        /// <summary>
        /// When the player dies in a Doom level, Doom rules apply: you lose your weapons and ammo and the level
        /// restarts from a pistol start. H3VR handles the respawn itself, so here we just remember the map, watch
        /// for you to come back, and then restart: we drop the gear, rebuild the level and respawn you at its start.
        /// </summary>
        private void CheckDeath()
        {
            // The restart is armed only on the frame the player goes from alive to dead, with a
            // level loaded, RestartOnDeath on and no restart already pending.
            bool dead = FistVR.GM.IsDead();
            if (dead && !_wasDead && _level != null && _deathRestart.Value && _deathMap == null)
            {
                _deathMap = _mapName.Value;
                _deadSince = Time.time;
                _broughtBack = false;
                Logger.LogInfo("You died on " + _deathMap + ". The level restarts when you respawn.");
            }
            _wasDead = dead;
            if (_deathMap == null) return;
            if (dead)
            {
                // Normally H3VR brings you back on its own after its fade + respawn delay; if that hasn't happened
                // some time past that, bring you back ourselves.
                FistVR.FVRSceneSettings settings = FistVR.GM.CurrentSceneSettings;
                // The wait is 4 s plus the scene's death fade and respawn delay, then 6 s more.
                // For example, a fade of 2 and a delay of 3 give 4 + 5 = 9, so the fallback
                // revival fires after 15 s dead.
                float respawnBy = 4f + (settings != null ? settings.PlayerDeathFade + settings.PlayerRespawnLoadDelay : 0f);
                if (!_broughtBack && Time.time - _deadSince > respawnBy + 6f)
                {
                    _broughtBack = true;
                    Logger.LogInfo("Still dead after " + (Time.time - _deadSince).ToString("0") + " s; bringing the player back.");
                    try { FistVR.ManagerSingleton<FistVR.GM>.Instance.BringBackPlayer(); }
                    catch (Exception e) { Logger.LogWarning("BringBackPlayer failed: " + e.Message); }
                }
                return;
            }
            // After respawn, the restart waits while any scene is still loading.
            if (SteamVR_LoadLevel.loading) return; // a scene is loading; wait for it
            string map = _deathMap;
            _deathMap = null;
            Logger.LogInfo("Respawned: restarting " + map + " from a pistol start.");
            // A death restart clears gear, stats, kills, used triggers, powerups and barrels, then
            // refills health before rebuilding.
            _ammo.LoseEverything();
            _statsMap = null;
            _monsters.ResetKills();
            _lines.ResetUsed();
            _powerups.EndAll();
            Barrel.ResetMap();
            if (FistVR.GM.CurrentPlayerBody != null) FistVR.GM.CurrentPlayerBody.ResetHealth();
            // Rebuild the level now, or once the player is ready if the level is gone.
            if (_level != null) LoadMap(map);
            else { _pendingMap = map; StartCoroutine(LoadWhenPlayerReady()); }
        }

        private string WarpLabel() { return "Warp to: " + _warpTarget; }

        /// <summary>The next map after <paramref name="from"/> in the selected WAD, wrapping around.</summary>
        private string StepMap(string from, int dir)
        {
            if (!EnsureWad()) return from;
            List<string> maps = _wad.MapNames();
            if (maps.Count == 0) return from;
            int i = maps.IndexOf(from);
            i = ((i < 0 ? 0 : i + dir) % maps.Count + maps.Count) % maps.Count;
            return maps[i];
        }

        /// <summary>
        /// The next "episode": E(n+1)M1 in Doom-1 style WADs, otherwise the next MAP01 / MAP11 / MAP21 / MAP31,
        /// wrapping around to the start. Stays put if the next episode isn't in the WAD.
        /// </summary>
        private string NextEpisode(string from)
        {
            if (!EnsureWad()) return from;
            List<string> maps = _wad.MapNames();
            if (maps.Count == 0) return from;
            // An unknown starting map is treated as index 0. The search goes forward through every
            // other map and returns the first episode start it meets. For example, MAP05 gives
            // MAP11 and E1M5 gives E2M1. When nothing matches, the map is unchanged.
            int i = Math.Max(0, maps.IndexOf(from));
            for (int step = 1; step < maps.Count; step++)
            {
                string candidate = maps[(i + step) % maps.Count];
                if ((candidate.Length == 4 && candidate[0] == 'E' && candidate[2] == 'M' && candidate[3] == '1')
                    || (candidate.StartsWith("MAP") && (candidate.EndsWith("01") || candidate.EndsWith("11")
                        || candidate.EndsWith("21") || candidate.EndsWith("31"))))
                    return candidate;
            }
            return from;
        }

        private string RandomLabel() { return "Random guns " + _randomWeapons.Value; }

        private void CycleRandom()
        {
            // Steps through the three modes and wraps from the last back to Off. Only the mode is
            // stored here; the catalog picks it up on the next map load.
            _randomWeapons.Value = (RandomWeapons)(((int)_randomWeapons.Value + 1) % 3);
            _randomButton.Text = RandomLabel();
            Logger.LogInfo("Random weapons: " + _randomWeapons.Value + " (applies from the next New game / map load).");
        }

        private string PosedLabel() { return "Posed guns only: " + (_posedOnly.Value ? "ON" : "OFF"); }

        /// <summary>
        /// Unlike the random mode, the posed-only switch is pushed into the catalog at once, so the
        /// next weapon spawned already uses it.
        /// </summary>
        private void TogglePosed()
        {
            _posedOnly.Value = !_posedOnly.Value;
            _posedButton.Text = PosedLabel();
            ApplyRandomSettings();
            Logger.LogInfo("Posed weapons only: " + (_posedOnly.Value ? "on" : "off") + " (from the next weapon spawned / map load).");
        }

        /// <summary>
        /// Rebuilds the catalog's allowed sets only when Sets or IncludeModdedGuns differ from what
        /// was last applied. Set names are parsed case-insensitively as the game's item set enum;
        /// unknown names are logged and skipped.
        /// </summary>
        private void ApplyRandomSettings()
        {
            WeaponCatalog catalog = _ammo.Catalog;
            _ammo.RandomMode = _randomWeapons.Value;
            if (_appliedSets != _randomSets.Value || _appliedModded != _randomModded.Value)
            {
                _appliedSets = _randomSets.Value;
                _appliedModded = _randomModded.Value;
                catalog.IncludeModded = _randomModded.Value;
                catalog.AllowedSets.Clear();
                foreach (string name in _randomSets.Value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    try { catalog.AllowedSets.Add((FistVR.FVRObject.OTagSet)Enum.Parse(typeof(FistVR.FVRObject.OTagSet), name.Trim(), true)); }
                    catch (Exception) { Logger.LogWarning("Unknown item set '" + name.Trim() + "' in [Weapons] Sets."); }
                }
                catalog.Reset();
            }
            // Pose files are reread whenever posed-only is on. A change in their Version resets
            // the catalog even if the switch itself did not change.
            if (_posedOnly.Value) PoseKitPoses.Refresh(Logger);
            if (_appliedPosed != _posedOnly.Value || (_posedOnly.Value && _appliedPoseVersion != PoseKitPoses.Version))
            {
                _appliedPosed = _posedOnly.Value;
                _appliedPoseVersion = PoseKitPoses.Version;
                catalog.PosedOnly = _posedOnly.Value;
                catalog.Reset();
            }
        }

        private string SkillLabel() { return "Skill: " + ThingFlags.SkillName; }

        private void CycleSkill()
        {
            // Cycles 1 to 5 and wraps, so 5 % 5 + 1 = 1 and 3 % 5 + 1 = 4.
            _skill.Value = _skill.Value % 5 + 1;
            ThingFlags.Skill = _skill.Value;
            _skillButton.Text = SkillLabel();
            Logger.LogInfo("Skill set to " + ThingFlags.SkillName + " (takes effect on the next New game / map load).");
        }

        private string MusicLabel() { return "Music " + (_musicOn.Value ? "ON" : "OFF"); }

        private string StyleLabel() { return "Monsters: " + _monsterStyle.Value; }

        /// <summary>Push the [Monsters] damage settings into the classic rules (before a level's monsters are built).</summary>
        private void ApplyClassicTuning()
        {
            // Tuning is shared static state, changed in place. The 9mm damage is kept at least
            // 0.1, since all other damage scales from it.
            ClassicRules.DamageTuning t = ClassicMonster.Tuning;
            t.NineMil = Mathf.Max(0.1f, _classicDamage.Value);
            t.Curve = _classicCurve.Value;
            t.Explosive = _classicExplosive.Value;
            t.Melee = _classicMelee.Value;
            ClassicMonster.HitsToLog = 20;
        }

        private void CycleStyle()
        {
            // Toggles between Classic and Sosigs. With a level loaded and monsters on, the
            // monsters are restarted in place with the new style at the level's built scale.
            _monsterStyle.Value = _monsterStyle.Value == MonsterStyle.Classic ? MonsterStyle.Sosigs : MonsterStyle.Classic;
            _styleButton.Text = StyleLabel();
            Logger.LogInfo("Monster style: " + _monsterStyle.Value);
            if (_level != null && _map != null && _builder != null && _monstersOn.Value)
            {
                _monsters.ClassicStyle = _monsterStyle.Value == MonsterStyle.Classic;
                _monsters.Sprites = _sprites;
                ApplyClassicTuning();
                _monsters.Begin(_map, _builder, _level.transform, _geo.MetersPerUnit);
            }
        }

        /// <summary>
        /// Turning music on restarts the current map's track only while a level exists.
        /// </summary>
        private void ToggleMusic()
        {
            _musicOn.Value = !_musicOn.Value;
            _musicButton.Text = MusicLabel();
            if (!_musicOn.Value) { if (_music != null) _music.Stop(); }
            else if (_level != null) PlayMapMusic(_mapName.Value);
        }

        /// <summary>Start the map's music. Quiet when the WAD has none for it or the SoundFont is missing.</summary>
        private void PlayMapMusic(string mapName)
        {
            // A missing music lump stops any playing track, so the previous map's music does not
            // carry over.
            if (!_musicOn.Value || _wad == null) return;
            string lump = Song.LumpForMap(_wad, mapName);
            if (lump == null || _wad.Find(lump) == null) { Logger.LogInfo("No music lump for " + mapName); if (_music != null) _music.Stop(); return; }
            PlayMusicLump(lump);
        }

        /// <summary>
        /// Play a MUS / MIDI lump through the SoundFont, loading the SoundFont the first time. A lump already playing
        /// keeps playing.
        /// </summary>
        private void PlayMusicLump(string lump)
        {
            // The MusicPlayer is created once, on the first track that needs it; later tracks
            // reuse it and its loaded SoundFont. A lump already playing is left alone, so
            // replaying the same map does not restart it.
            if (!_musicOn.Value || _wad == null) return;
            try
            {
                if (_wad.Find(lump) == null) { Logger.LogInfo("No music lump " + lump); return; }
                if (_music != null && _music.Playing == lump) return;
                if (_music == null)
                {
                    if (_soundFontFailed) return;
                    string sf2 = SoundFontPath;
                    if (!File.Exists(sf2)) { _soundFontFailed = true; Logger.LogWarning("SoundFont not found, music disabled: " + sf2); return; }
                    Stopwatch sw = Stopwatch.StartNew();
                    SoundFont font = new SoundFont(sf2);
                    _music = MusicPlayer.Create(font);
                    _music.Volume = _musicVolume.Value;
                    Logger.LogInfo("SoundFont " + Path.GetFileName(sf2) + " loaded in " + sw.ElapsedMilliseconds + " ms ("
                        + font.Presets.Count + " presets), output " + AudioSettings.outputSampleRate + " Hz");
                }
                // Song.Load returns null for data that is neither MUS nor MIDI; that track is
                // skipped and the player is kept.
                Song song = Song.Load(_wad.Read(lump), lump);
                if (song == null) { Logger.LogWarning(lump + " is not MUS or MIDI; skipping music."); return; }
                _music.Play(song);
                Logger.LogInfo("Music: " + lump + " (" + song.Length.ToString("0") + " s loop)");
            }
            catch (Exception e) { _soundFontFailed = _music == null; Logger.LogError("Music failed: " + e); }
        }

        /// <summary>
        /// Splits on commas and parses with the invariant culture, so "0,-0.4,0.18" reads as 0,
        /// -0.4 and 0.18 in any locale. Anything other than three numbers logs a warning and
        /// returns the fallback.
        /// </summary>
        private Vector3 ParseVec(ConfigEntry<string> e, Vector3 fallback)
        {
            string[] parts = e.Value.Split(',');
            float x, y, z;
            if (parts.Length == 3 && float.TryParse(parts[0].Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out x)
                && float.TryParse(parts[1].Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out y)
                && float.TryParse(parts[2].Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out z))
                return new Vector3(x, y, z);
            Logger.LogWarning("Bad " + e.Definition.Key + " value '" + e.Value + "', using default.");
            return fallback;
        }

        /// <summary>
        /// Acts only when a map is queued. If a different scene arrived than FirstLoadScene, it
        /// warns and still builds the map there.
        /// </summary>
        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            if (_pendingMap == null) return;
            if (scene.name != _firstScene.Value.Trim())
                Logger.LogWarning("Expected scene " + _firstScene.Value + " but " + scene.name + " loaded; building " + _pendingMap + " here.");
            StartCoroutine(LoadWhenPlayerReady());
        }

        /// <summary>
        /// Waits up to 20 s for the player body and movement manager and for loading to finish. It
        /// then waits 1 s more, and up to 20 s beyond the first limit for a late load. The queued
        /// map is cleared before LoadMap, so LoadMap builds it rather than queuing it again.
        /// </summary>
        private System.Collections.IEnumerator LoadWhenPlayerReady()
        {
            float giveUp = Time.realtimeSinceStartup + 20f;
            while ((FistVR.GM.CurrentPlayerBody == null || FistVR.GM.CurrentMovementManager == null || SteamVR_LoadLevel.loading)
                   && Time.realtimeSinceStartup < giveUp)
                yield return null;
            // The body exists before movement is fully set up; give it a second.
            yield return new WaitForSeconds(1f);
            while (SteamVR_LoadLevel.loading && Time.realtimeSinceStartup < giveUp + 20f)
                yield return null;
            string map = _pendingMap;
            _pendingMap = null;
            if (map != null) LoadMap(map);
        }

        /// <summary>Episode maps: killing the level's boss (E1M8 Barons, E2M8 Cyberdemon, E3M8 and E4M8 Spider Mastermind) exits the level, as in Doom.</summary>
        private void CheckBossExit()
        {
            // Polls once a second and only on the four episode boss maps. total > 0 ensures a map
            // whose boss never spawned, for example due to skill or settings, does not exit at
            // once.
            if (_level == null || _exiting || Time.time < _nextBossCheck) return;
            _nextBossCheck = Time.time + 1f;
            int boss;
            switch (_mapName.Value.ToUpperInvariant())
            {
                case "E1M8": boss = 3003; break;
                // The boss thing types follow the summary above: 3003 for E1M8, 16 for E2M8, and 7
                // for both E3M8 and E4M8.
                case "E2M8": boss = 16; break;
                case "E3M8": boss = 7; break;
                case "E4M8": boss = 7; break;
                default: return;
            }
            int total, alive;
            _monsters.Count(boss, out total, out alive);
            if (total > 0 && alive == 0) { Logger.LogInfo("Boss defeated on " + _mapName.Value + "."); StartCoroutine(ExitLevel(false)); }
        }

        /// <summary>
        /// Doom's exit: count the level's stats (kills / items / secrets, time against par), show the end-of-level screen
        /// when on, then load the next map (secret exits go to the secret map).
        /// </summary>
        private System.Collections.IEnumerator ExitLevel(bool secret)
        {
            // The _exiting latch makes a second exit trigger or boss check a no-op until this one
            // finishes or is cancelled.
            if (_exiting || _wad == null) yield break;
            _exiting = true;
            string from = _mapName.Value;
            // Specials.NextMap picks the normal or secret follow-on within the WAD's maps; null
            // means this was the last map.
            string next = Specials.NextMap(from, secret, _wad.MapNames());
            Logger.LogInfo((secret ? "Secret exit" : "Exit") + " from " + from + (next != null ? " -> " + next : ": that was the last map in this WAD."));
            LevelStats stats = CurrentStats(next, secret);
            Logger.LogInfo(string.Format("Level stats: kills {0}/{1} ({2}%), items {3}/{4} ({5}%), secrets {6}/{7} ({8}%), time {9}, par {10}.",
                stats.Kills, stats.TotalKills, stats.KillPct, stats.Items, stats.TotalItems, stats.ItemPct, stats.Secrets, stats.TotalSecrets, stats.SecretPct,
                Intermission.TimeText(stats.Seconds), stats.ParSeconds >= 0 ? Intermission.TimeText(stats.ParSeconds) : "none"));
            // Without the screen, or with no level to show it on, a short pause precedes loading
            // the next map. On the last map it simply stays put.
            if (!_intermissionOn.Value || _level == null)
            {
                ArmorPatch.Paused = true; // the level has ended: no more damage during the pause
                yield return new WaitForSeconds(1.2f);
                ArmorPatch.Paused = _exiting = false;
                if (next != null) LoadMap(next);
                yield break;
            }
            // Monsters are cleared and armor damage paused while the screen is up. The callback
            // undoes the pause, and the level's monsters are rebuilt if it stays on the same map.
            _monsters.Clear(); // no monsters while this screen is up
            ArmorPatch.Paused = true; // Doom pauses while the screen is up
            // D_DM2INT is played when ParseMapNumber succeeds for the map or the WAD has no
            // D_INTER lump; otherwise D_INTER.
            PlayMusicLump(Intermission.ParseMapNumber(from, out _) || _wad.Find("D_INTER") == null ? "D_DM2INT" : "D_INTER");
            _intermission.Show(new IntermissionView(_textures, _palette, stats), _level.transform, () =>
            {
                ArmorPatch.Paused = false;
                _exiting = false;
                if (next != null) LoadMap(next);
                else
                {
                    Logger.LogInfo("That was the last level; back to it.");
                    PlayMapMusic(from);
                    if (_monstersOn.Value) _monsters.Begin(_map, _builder, _level.transform, _geo.MetersPerUnit);
                }
            });
        }

        /// <summary>Start the per-level counters; unless forced, a rebuild of the same map keeps them running.</summary>
        private void StartLevelStats(string map, bool force)
        {
            // Skips the reset when the same map is rebuilt without force, so a scale change or
            // style change does not reset the clock or secrets found.
            if (!force && _statsMap == map) return;
            _statsMap = map;
            _levelStart = Time.time;
            _secretsFound.Clear();
        }

        /// <summary>Doom counts a secret the first time you're in one of its secret sectors.</summary>
        private void TrackSecrets()
        {
            if (_level == null || _map == null || _builder == null || _exiting || FistVR.GM.CurrentPlayerBody == null) return;
            // The head position is converted to Doom units: level-local metres divided by the
            // scale. Local x and z map to Doom x and y for SectorAt.
            Vector3 head = _level.transform.InverseTransformPoint(FistVR.GM.CurrentPlayerBody.Head.position) / _geo.MetersPerUnit;
            int sector = _builder.SectorAt(head.x, head.z);
            // Sector special 9 marks a secret sector. The HashSet's Add returns false for a sector
            // already counted, so each secret logs once.
            if (sector >= 0 && _map.Sectors[sector].Special == Intermission.SecretSpecial && _secretsFound.Add(sector))
                Logger.LogInfo("Secret found (sector " + sector + "): " + _secretsFound.Count + " on " + _map.Name + ".");
        }

        /// <summary>The level's kills / items / secrets (Doom's percentages) plus time and par.</summary>
        private LevelStats CurrentStats(string next, bool secret)
        {
            // Seconds is whole seconds since StartLevelStats, never negative.
            LevelStats stats = new LevelStats
            {
                Map = _mapName.Value.ToUpperInvariant(),
                NextMap = next, Secret = secret,
                Seconds = Mathf.Max(0, (int)(Time.time - _levelStart)),
            };
            // A map supplied by the PWAD gets -1, meaning no par, since the built-in par table
            // covers only the base games.
            stats.ParSeconds = _wad.PwadMaps.Contains(stats.Map) ? -1 : Intermission.Par(stats.Map);
            if (_map != null)
            {
                for (int i = 0; i < _map.Things.Count; i++)
                {
                    Thing t = _map.Things[i];
                    // Things absent on the current skill count toward no total, matching what was
                    // actually spawned.
                    if (!ThingFlags.Present(t.Flags)) continue; // absent on the selected skill
                    if (Intermission.CountKill(t.Type)) stats.TotalKills++;
                    if (Intermission.CountItems.Contains(t.Type))
                    {
                        stats.TotalItems++;
                        // Items are matched by thing index: the ammo system records which thing
                        // indices were picked up.
                        if (_ammo.IsTaken(i)) stats.Items++;
                    }
                }
                foreach (Sector s in _map.Sectors)
                    if (s.Special == Intermission.SecretSpecial) stats.TotalSecrets++;
            }
            // Kills are capped at the total, so monsters counted beyond the map's own things
            // cannot exceed 100%.
            stats.Kills = Mathf.Min(_monsters.KilledCount, stats.TotalKills);
            stats.Secrets = _secretsFound.Count;
            int episode, dummy;
            if (Intermission.ParseEpisode(stats.Map, out episode, out dummy))
            {
                // E#M# maps: the episode's visited panels; moving to another episode starts them again.
                int oldEpisode, oldMap;
                // Moving to a map of another episode, for example from E1M8 to E2M1, clears the
                // visited list before adding the new map.
                if (_episodeVisited.Count > 0 && Intermission.ParseEpisode(_episodeVisited[0], out oldEpisode, out oldMap) && oldEpisode != episode)
                    _episodeVisited.Clear();
                if (!_episodeVisited.Contains(stats.Map)) _episodeVisited.Add(stats.Map);
                stats.Visited.AddRange(_episodeVisited);
            }
            return stats;
        }

        /// <summary>Move the player to a teleport target facing its angle; Doom's teleport sound plays and fog appears at both ends.</summary>
        private void TeleportTo(LineTrigger t)
        {
            if (_level == null || _geo == null || FistVR.GM.CurrentMovementManager == null) return;
            float mpu = _geo.MetersPerUnit;
            // Destination coordinates are Doom units, scaled by mpu into level-local metres. Doom
            // y maps to local z, and the player lands 0.05 m above the floor.
            Vector3 feet = _level.transform.TransformPoint(new Vector3(t.DestX * mpu, t.DestFloor * mpu + 0.05f, t.DestY * mpu));
            // The facing is (cos, 0, sin) of the angle; 0° faces local +x and 90° faces local +z,
            // which is Doom's +y.
            float radians = t.DestAngle * Mathf.Deg2Rad;
            // Smoke where you left and where you arrive; only at the destination do you hear the sound.
            Vector3 from = FistVR.GM.CurrentPlayerBody != null
                ? FistVR.GM.CurrentPlayerBody.Head.position - Vector3.up * 1.6f : feet;
            FistVR.GM.CurrentMovementManager.TeleportToPoint(feet, true,
                new Vector3(Mathf.Cos(radians), 0f, Mathf.Sin(radians)));
            // ResetPath must follow the teleport.
            _lines.ResetPath(); // walk-overs that already happened don't re-fire from the new place
            DoomSfx.Play("DSTELEPT", feet, 1f);
            TeleportFog.Spawn(from);
            // The arrival fog sits 0.6 m ahead in the facing direction, so it appears in front of
            // the player rather than on top of them.
            TeleportFog.Spawn(feet + new Vector3(Mathf.Cos(radians), 0f, Mathf.Sin(radians)) * 0.6f);
        }

        /// <summary>Puts the player back at the level's player start.</summary>
        private void TeleportToStart()
        {
            if (_level == null || _geo == null || FistVR.GM.CurrentMovementManager == null) return;
            // PlayerStart is already in level-local metres, so only the 0.05 m lift is added
            // before converting to world space.
            DoomLoader.Doom.V3 p = _geo.PlayerStart;
            Vector3 world = _level.transform.TransformPoint(new Vector3(p.X, p.Y + 0.05f, p.Z));
            float radians = _geo.PlayerStartAngleDeg * Mathf.Deg2Rad;
            Vector3 forward = new Vector3(Mathf.Cos(radians), 0f, Mathf.Sin(radians));
            FistVR.GM.CurrentMovementManager.TeleportToPoint(world, true, forward);
            if (_lines != null) _lines.ResetPath();
        }

        /// <summary>
        /// One playable selection from ScanWads: the IWAD path, the PWAD path (empty for an IWAD
        /// alone), the menu label and the map names in order. Maps[0] becomes the starting map when
        /// the choice is selected.
        /// </summary>
        private sealed class WadChoice
        {
            public string Iwad;
            public string Pwad;
            public string Label;
            public List<string> Maps;
        }
    }
}
