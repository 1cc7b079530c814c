/*
 * Stand-in for a small part of the host game's content, as a plain data table: the guns the
 * plug-in's config names with their magazines and rounds, a revolver with its speedloader, a rifle
 * with its stripper clip, an underbarrel grenade launcher, a melee weapon, picatinny attachments
 * with the features powerups look for, and Sosig templates for the enemy IDs the monster table
 * lists. Fill puts them into IM (OD, odicTagCategory, CompatMags, odicSosigObjsByID) and AM.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Cat = FistVR.FVRObject.ObjectCategory;

namespace FistVR
{
    internal static class Content
    {
        internal static void Fill()
        {
            FVRObject r9 = Round("Cartridge9mm", FireArmRoundType.a9_19_Parabellum);
            FVRObject r12 = Round("Cartridge12gBuckshot", FireArmRoundType.a12g_Shotgun);
            FVRObject r762 = Round("Cartridge762x39", FireArmRoundType.a762_39_Soviet);
            FVRObject rocket = Round("RPG7Rocket", FireArmRoundType.aRPG7Rocket);
            FVRObject slug = Round("RailgunSlug", FireArmRoundType.aRailgunSlug);
            Round("Cartridge357Magnum", FireArmRoundType.a357_Magnum);
            Round("Grenade40mmHE", FireArmRoundType.a40_46_Grenade);

            FVRObject m9 = Mag("MagazineM9A1", FireArmMagazineType.m9_19_M9, FireArmRoundType.a9_19_Parabellum, 15);
            FVRObject m9a3 = Mag("MagazineM9A3", FireArmMagazineType.m9_19_M9, FireArmRoundType.a9_19_Parabellum, 17);
            FVRObject spectreMag = Mag("MagazineSpectre50", FireArmMagazineType.mSpectreM4, FireArmRoundType.a9_19_Parabellum, 50);
            FVRObject akMag = Mag("MagazineAKM30", FireArmMagazineType.mAKM, FireArmRoundType.a762_39_Soviet, 30);
            FVRObject railMag = Mag("MagazineRailgun", FireArmMagazineType.mRailgun, FireArmRoundType.aRailgunSlug, 5);

            FVRObject.OTagFirearmAction auto = FVRObject.OTagFirearmAction.Automatic;
            FVRObject.OTagFirearmSize pistol = FVRObject.OTagFirearmSize.Pistol;
            Gun("M9A1", "M9A1", pistol, auto, FVRObject.OTagFirearmRoundPower.Pistol, FireArmRoundType.a9_19_Parabellum, m9, m9a3);
            Gun("M9A3", "M9A3", pistol, auto, FVRObject.OTagFirearmRoundPower.Pistol, FireArmRoundType.a9_19_Parabellum, m9a3, m9);
            Gun("Beretta92FS", "Beretta 92FS", pistol, auto, FVRObject.OTagFirearmRoundPower.Pistol, FireArmRoundType.a9_19_Parabellum, m9, m9a3);
            Gun("I37Shorty", "Ithaca 37 Shorty", FVRObject.OTagFirearmSize.Compact, FVRObject.OTagFirearmAction.PumpAction,
                FVRObject.OTagFirearmRoundPower.Shotgun, FireArmRoundType.a12g_Shotgun);
            Gun("BreakActionShorty", "Break Action Shorty", FVRObject.OTagFirearmSize.Compact, FVRObject.OTagFirearmAction.BreakAction,
                FVRObject.OTagFirearmRoundPower.Shotgun, FireArmRoundType.a12g_Shotgun);
            Gun("SpectreM4", "Spectre M4", FVRObject.OTagFirearmSize.Compact, auto, FVRObject.OTagFirearmRoundPower.Pistol,
                FireArmRoundType.a9_19_Parabellum, spectreMag).TagFirearmFiringModes.Add(FVRObject.OTagFirearmFiringMode.FullAuto);
            Gun("RPG7", "RPG-7", FVRObject.OTagFirearmSize.Bulky, FVRObject.OTagFirearmAction.BreakAction,
                FVRObject.OTagFirearmRoundPower.Ordnance, FireArmRoundType.aRPG7Rocket);
            Gun("AKM", "AKM", FVRObject.OTagFirearmSize.FullSize, auto, FVRObject.OTagFirearmRoundPower.Intermediate,
                FireArmRoundType.a762_39_Soviet, akMag).TagFirearmFiringModes.Add(FVRObject.OTagFirearmFiringMode.FullAuto);
            Gun("HiroEnkiYTRailgun", "Railgun", FVRObject.OTagFirearmSize.Oversize, auto, FVRObject.OTagFirearmRoundPower.AntiMaterial,
                FireArmRoundType.aRailgunSlug, railMag);
            Gun("SW686", "S&W 686", pistol, FVRObject.OTagFirearmAction.Revolver, FVRObject.OTagFirearmRoundPower.Pistol,
                FireArmRoundType.a357_Magnum).CompatibleSpeedLoaders.Add(Add(new FVRObject { ItemID = "Speedloader686", DisplayName = "Speedloader686",
                Category = Cat.SpeedLoader, RoundType = FireArmRoundType.a357_Magnum, MagazineCapacity = 6, Kind = typeof(Speedloader) }));
            FVRObject sks = Gun("SKS", "SKS", FVRObject.OTagFirearmSize.FullSize, auto, FVRObject.OTagFirearmRoundPower.Intermediate, FireArmRoundType.a762_39_Soviet);
            sks.ClipType = FireArmClipType.SKS;
            sks.CompatibleClips.Add(Add(new FVRObject { ItemID = "StripperClipSKS", DisplayName = "StripperClipSKS", Category = Cat.Clip,
                RoundType = FireArmRoundType.a762_39_Soviet, ClipType = FireArmClipType.SKS, MagazineCapacity = 10, Kind = typeof(FVRFireArmClip) }));
            Add(new FVRObject { ItemID = "M203", DisplayName = "M203", Category = Cat.Attachment, TagSet = FVRObject.OTagSet.Real,
                TagAttachmentFeature = FVRObject.OTagAttachmentFeature.ProjectileWeapon, RoundType = FireArmRoundType.a40_46_Grenade, Kind = typeof(AttachableFirearmInterface) });
            FVRObject saw = Add(new FVRObject { ItemID = "Chainsaw", DisplayName = "Chainsaw", Category = Cat.MeleeWeapon, Kind = typeof(FVRMeleeWeapon) });

            Attachment("MicroDot", "Micro Dot Reflex Sight", FVRObject.OTagAttachmentFeature.Reflex);
            Attachment("FlipUpIrons", "Flip-up Iron Sights", FVRObject.OTagAttachmentFeature.IronSight);
            Attachment("RailBayonet", "Rail Bayonet", FVRObject.OTagAttachmentFeature.Bayonet);
            Attachment("RailLaser", "Rail Laser", FVRObject.OTagAttachmentFeature.Laser);
            Attachment("Scope4x", "4x Scope", FVRObject.OTagAttachmentFeature.Magnification);
            Attachment("TacLight", "Tactical Light", FVRObject.OTagAttachmentFeature.Illumination);

            FVRObject body = Add(new FVRObject { ItemID = "SosigBody_Default", DisplayName = "Sosig", Kind = typeof(Sosig) });
            Template(SosigEnemyID.M_Swat_Scout, body, "M9A1");
            Template(SosigEnemyID.W_Grey_Guard, body, "Beretta92FS");
            Template(SosigEnemyID.M_Swat_Guard, body, "I37Shorty");
            Template(SosigEnemyID.W_Brown_Guard, body, "BreakActionShorty");
            Template(SosigEnemyID.M_Swat_Heavy, body, "AKM");
            Template(SosigEnemyID.W_Green_Guard, body, "SpectreM4");
            Template(SosigEnemyID.D_Gambler, body, "M9A3", "SpectreM4");
            Template(SosigEnemyID.D_Melee, body, "Chainsaw");
            Template(SosigEnemyID.M_Popsicles_Melee, body);
        }

        private static FVRObject Add(FVRObject o)
        {
            IM.OD[o.ItemID] = o;
            if (!IM.Instance.odicTagCategory.TryGetValue(o.Category, out List<FVRObject> list))
                IM.Instance.odicTagCategory[o.Category] = list = new List<FVRObject>();
            list.Add(o);
            return o;
        }

        private static FVRObject Round(string id, FireArmRoundType type)
        {
            FVRObject o = Add(new FVRObject { ItemID = id, DisplayName = id, Category = Cat.Cartridge, RoundType = type, Kind = typeof(FVRFireArmRound) });
            AM.Rounds[type] = o;
            return o;
        }

        private static FVRObject Mag(string id, FireArmMagazineType type, FireArmRoundType round, int capacity)
        {
            FVRObject o = Add(new FVRObject { ItemID = id, DisplayName = id, Category = Cat.Magazine, MagazineType = type, RoundType = round,
                MagazineCapacity = capacity, Kind = typeof(FVRFireArmMagazine) });
            if (!IM.CompatMags.TryGetValue(type, out List<FVRObject> list)) IM.CompatMags[type] = list = new List<FVRObject>();
            list.Add(o);
            return o;
        }

        private static FVRObject Gun(string id, string name, FVRObject.OTagFirearmSize size, FVRObject.OTagFirearmAction action,
            FVRObject.OTagFirearmRoundPower power, FireArmRoundType round, params FVRObject[] mags)
        {
            FVRObject o = Add(new FVRObject { ItemID = id, DisplayName = name, Category = Cat.Firearm, TagSet = FVRObject.OTagSet.Real,
                TagFirearmSize = size, TagFirearmAction = action, TagFirearmRoundPower = power, RoundType = round,
                MagazineType = mags.Length > 0 ? mags[0].MagazineType : FireArmMagazineType.mNone, Kind = typeof(FVRFireArm) });
            o.TagFirearmFiringModes.Add(FVRObject.OTagFirearmFiringMode.SemiAuto);
            o.CompatibleMagazines.AddRange(mags);
            return o;
        }

        private static void Attachment(string id, string name, FVRObject.OTagAttachmentFeature feature)
        {
            Add(new FVRObject { ItemID = id, DisplayName = name, Category = Cat.Attachment, TagSet = FVRObject.OTagSet.Real,
                TagAttachmentMount = FVRObject.OTagFirearmMount.Picatinny, TagAttachmentFeature = feature, Kind = typeof(FVRFireArmAttachment) });
        }

        private static void Template(SosigEnemyID id, FVRObject body, params string[] weapons)
        {
            var t = new SosigEnemyTemplate { SosigEnemyID = id, DisplayName = id.ToString() };
            t.SosigPrefabs.Add(body);
            foreach (string w in weapons) t.WeaponOptions.Add(IM.OD[w]);
            IM.Instance.odicSosigObjsByID[id] = t;
        }
    }
}
