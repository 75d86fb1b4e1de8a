using System.Collections;
using System.Collections.Generic;
using System.IO;
using System;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;
using DORNEMEX.CarManager;
using DORNEMEX.Utility;
using DORNEMEX.Utility.Coroutines;
using DORNEMEX.UI.Screens.Common_PaintKit;
using DORNEMEX.Utility.AssetBundles;
using DORNEMEX.Types;
using DORNEMEX.Types.Serializables;
using DORNEMEX.GameManager;
using DORNEMEX.GameState;
using NewsfeedCacheData;
using UnityEngine.SceneManagement;


namespace DORNEMEX.UI.PaintKitTextureBuilder
{



    /// <summary>
    /// Singleton scene component whose serialized fields wire up the meshes, materials, cameras and
    /// decal sets it drives. Every texture table, render target and rendered result lives in
    /// instance fields of this one object, so all callers share and overwrite the same state.
    /// </summary>
    public class PaintKitCarTextureBuilder : MonoSingleton<PaintKitCarTextureBuilder>
    {
        /// <summary>
        /// Unlock keys passed to DLCUnlockManager.IsUnlocked together with the set number as a
        /// string; outside Multiplayer mode they decide which decal and pinstripe sets get into the
        /// tables.
        /// </summary>
        const string UNLOCK_DECAL_SETS = "PaintKitDecalSets";
        const string UNLOCK_PINSTRIPE_SETS = "PaintKitPinstripeSets";

        /// <summary>
        /// get_cache_filename puts this suffix into every cache filename, so changing it makes all
        /// previously written cache files unreachable by name and forces a fresh render.
        /// </summary>
        const string PAINT_KIT_PALETTE_VERSION_SUFFIX = "_V6_"; // Incremented whenever the color palettes change

        /// <summary>
        /// The mode picks the render target sizes, which bundles are opened, which unlock rules
        /// apply and which objects are built, and its name string ends every cache filename, so the
        /// same definition cached in two modes gives two separate files.
        /// </summary>
        public enum PaintkitMode
        {
            Multiplayer,
            Singleplayer,
            CareerSinglePlayer,
            DecalsOnly,
            OutfitBuilder
        };

        /// <summary>
        /// Sizes PaintKitDefinition.decals and equals DecalCarGraphicGroups.MAX (five groups, 0 to
        /// 4), so each group indexes exactly one decal slot.
        /// </summary>
        const int CAR_DECAL_SPOTS = 5;
        /// <summary>
        /// Equals DecalOutfitGraphicGroups.MAX; the OutfitDefinition constructors fill indices 0
        /// through 4 directly and need at least this many slots.
        /// </summary>
        public const int OUTFIT_DECAL_SPOTS = 5;
        /// <summary>
        /// A position in careerCarNumberList, not a car number id; the list must hold at least four
        /// entries for the default lookups in the constructor, IsValid and set_numbers to succeed.
        /// </summary>
        const int DEFAULT_CAR_NUMBER = 3;

        /// <summary>
        /// set_decals and SetOneCarDecal use these values as indices into PaintKitDefinition.decals
        /// and as keys for PaintKitDecalSet.GetMaterial; MAX is a count sentinel that both skip.
        /// </summary>
        public enum DecalCarGraphicGroups
        {
            HOOD = 0,
            DECKLID,
            REAR_TV,
            FRONT_WHEEL,
            REAR_WHEEL,
            MAX
        }

        /// <summary>
        /// The order matters: set_pinstriping(OutfitDefinition) reads decals[CHEST] through
        /// decals[HAT] by these values, and the CharacterState constructor copies slots 0 to 4 in
        /// the same positions.
        /// </summary>
        public enum DecalOutfitGraphicGroups
        {
            CHEST = 0,
            R_SHOULDER,
            L_SHOULDER,
            BACK,
            HAT,
            MAX
        }

        /// <summary>
        /// Newtonsoft serializes the public fields, and MD5HashCalculator.CalcHash hashes the
        /// object to name its cache files, so any field change yields a different cache entry.
        /// </summary>
        [System.Serializable]
        public class PaintKitDefinition
        {
            public CarModel model;
            public LeagueType league;
            public CareerCarNumberId car_number;

            /// <summary>
            /// IsValid rejects any value other than 1, and every constructor and generator here
            /// sets 1.
            /// </summary>
            public int wrap_or_decal;   // 0 = wrap, 1 = decal
            public int wrap_id;
            public int rim_style;

            public DORNEMEXColorPickerColor base_color;
            public DORNEMEXColorPickerColor wrap_color;
            public DORNEMEXColorPickerColor pinstripe1_start;
            public DORNEMEXColorPickerColor pinstripe1_end;
            public DORNEMEXColorPickerColor pinstripe2_start;
            public DORNEMEXColorPickerColor pinstripe2_end;
            public DORNEMEXColorPickerColor pinstripe3_start;
            public DORNEMEXColorPickerColor pinstripe3_end;
            public DORNEMEXColorPickerColor car_number_fill_color;
            public DORNEMEXColorPickerColor car_number_outline_color;
            public DORNEMEXColorPickerColor car_number_accent_color;
            /// <summary>
            /// The pinstripe key is looked up in m_pinstripes together with the definition's model
            /// and league, so a key copied from a different league or model finds no sprite.
            /// </summary>
            public SpriteFinderData wrap_style;
            public SpriteFinderData pinstripe;
            public SpriteFinderData[] decals = new SpriteFinderData[CAR_DECAL_SPOTS];

            /// <summary>
            /// Reads the career number list at construction time, so GameDataManager must already
            /// be loaded; the list needs at least DEFAULT_CAR_NUMBER + 1 entries.
            /// </summary>
            public PaintKitDefinition(CarModel car_model, LeagueType league_type)
            {
                model = car_model;
                league = league_type;
                car_number = BaseSingleton<GameDataManager>.Instance.careerCarNumberList[DEFAULT_CAR_NUMBER].id;
                wrap_or_decal = 1;
                wrap_id = 0;
                rim_style = 1;

                // With these values the fields get first arguments of 12 (base), 15 (wrap), 15 + 7
                // = 22 (all pinstripe 1 and 3 ends), 12 + 3 = 15 (pinstripe 2), 15 + 9 = 24
                // (number fill), 12 - 1 = 11 (outline) and 12 - 2 = 10 (accent), all with shade 7.
                PaletteType default_palette = PaletteType.Car;
                int default_bank_id = 12;
                int default_color_id = 15;
                int default_shade_id = 7;

                base_color = new DORNEMEXColorPickerColor(default_bank_id, default_shade_id, default_palette, false);
                wrap_color = new DORNEMEXColorPickerColor(default_color_id, default_shade_id, default_palette, false);
                pinstripe1_start = new DORNEMEXColorPickerColor(default_color_id + 7, default_shade_id, default_palette, false);
                pinstripe1_end = new DORNEMEXColorPickerColor(default_color_id + 7, default_shade_id, default_palette, false);
                pinstripe2_start = new DORNEMEXColorPickerColor(default_bank_id + 3, default_shade_id, default_palette, false);
                pinstripe2_end = new DORNEMEXColorPickerColor(default_bank_id + 3, default_shade_id, default_palette, false);
                pinstripe3_start = new DORNEMEXColorPickerColor(default_color_id + 7, default_shade_id, default_palette, false);
                pinstripe3_end = new DORNEMEXColorPickerColor(default_color_id + 7, default_shade_id, default_palette, false);
                car_number_fill_color = new DORNEMEXColorPickerColor(default_color_id + 9, default_shade_id, default_palette, false);
                car_number_outline_color = new DORNEMEXColorPickerColor(default_bank_id - 1, default_shade_id, default_palette, false);
                car_number_accent_color = new DORNEMEXColorPickerColor(default_bank_id - 2, default_shade_id, default_palette, false);

                // One index per decal spot; the bounds check in the loop fills 0 for any spot
                // beyond this table if CAR_DECAL_SPOTS grows.
                int[] default_decal_set = new int[CAR_DECAL_SPOTS] {9, 2, 4, 2, 9};
                // Fill in the default decals
                for (int i = 0; i < decals.Length; i++)
                {
                    // Every default decal points into the dirt set of bundle DECAL_DIRT (index 1),
                    // e.g. spot 0 gets idx_in_set 9 and spot 1 gets 2.
                    decals[i] = new SpriteFinderData((int)AssetBundleOffsets.DECAL_DIRT, (int)PaintKitDecalSet.Set.dirt, i < default_decal_set.Length ? default_decal_set[i] : 0);
                }
                wrap_style = new SpriteFinderData((int)AssetBundleOffsets.DECAL_BASE, 0, 0);
                // The pinstripe bundle is ORIGINAL_SERIES plus the league's enum value, the same
                // index open_needed_assetbundles opens for that league; for a league whose value
                // is 1 this is bundle 3, set 0, idx 1.
                pinstripe = new SpriteFinderData((int)AssetBundleOffsets.ORIGINAL_SERIES + (int)league, 0, 1);
            }

            /// <summary>
            /// Null-preserving copy, so a definition with unset colors copies without throwing.
            /// </summary>
            private DORNEMEXColorPickerColor copy_colorpicker(DORNEMEXColorPickerColor color_picker)
            {
                if (color_picker == null)
                {
                    return null;
                }
                return new DORNEMEXColorPickerColor(color_picker);
            }

            private SpriteFinderData copy_spritefinderdata(SpriteFinderData sfd)
            {
                if (sfd == null)
                {
                    return null;
                }
                return new SpriteFinderData(sfd);
            }

            /// <summary>
            /// Deep copy: colors and sprite keys are new objects, so editing this definition
            /// afterwards never alters input_pkd. Both decal arrays must hold at least
            /// CAR_DECAL_SPOTS entries, and a null input throws.
            /// </summary>
            public void CopyPaintKitDefinition(PaintKitDefinition input_pkd)
            {
                model = input_pkd.model;
                league = input_pkd.league;
                car_number = input_pkd.car_number;
                wrap_or_decal = input_pkd.wrap_or_decal;
                wrap_id = input_pkd.wrap_id;
                rim_style = input_pkd.rim_style;
                base_color = copy_colorpicker(input_pkd.base_color);
                wrap_color = copy_colorpicker(input_pkd.wrap_color);
                pinstripe1_start = copy_colorpicker(input_pkd.pinstripe1_start);
                pinstripe1_end = copy_colorpicker(input_pkd.pinstripe1_end);
                pinstripe2_start = copy_colorpicker(input_pkd.pinstripe2_start);
                pinstripe2_end = copy_colorpicker(input_pkd.pinstripe2_end);
                pinstripe3_start = copy_colorpicker(input_pkd.pinstripe3_start);
                pinstripe3_end = copy_colorpicker(input_pkd.pinstripe3_end);
                car_number_fill_color = copy_colorpicker(input_pkd.car_number_fill_color);
                car_number_outline_color = copy_colorpicker(input_pkd.car_number_outline_color);
                car_number_accent_color = copy_colorpicker(input_pkd.car_number_accent_color);
                for (int i = 0; i < CAR_DECAL_SPOTS; ++i)
                {
                    decals[i] = copy_spritefinderdata(input_pkd.decals[i]);
                }
                wrap_style = copy_spritefinderdata(input_pkd.wrap_style);
                pinstripe = copy_spritefinderdata(input_pkd.pinstripe);
            }

            /// <summary>
            /// DeserializeFromJSON falls back to this, so a rejected or wrong-league save always
            /// becomes a default car of the requested league.
            /// </summary>
            public static PaintKitDefinition MakeDefault(LeagueType league)
            {
                return new PaintKitDefinition(CarModel.FORD, league);
            }

            /// <summary>
            /// Checks run in order and the first failure returns false. The car number check
            /// repairs instead of failing, so calling IsValid can change car_number.
            /// </summary>
            public bool IsValid()
            {
                if (!CarManager.CarManager.IsValidRacingCarModel(model))
                {
                    return false;
                }

                if (!LeagueManager.IsValidLeague(league))
                {
                    return false;
                }

                // An unknown car number is replaced by the entry at DEFAULT_CAR_NUMBER rather than
                // rejecting the whole definition.
                if (!BaseSingleton<GameDataManager>.Instance.careerCarNumberList.ContainsId(car_number))
                {
                    car_number = BaseSingleton<GameDataManager>.Instance.careerCarNumberList[DEFAULT_CAR_NUMBER].id;
                }
                // After the repair above this fails only when the fallback id itself is not found
                // in the list.
                if (!BaseSingleton<GameDataManager>.Instance.careerCarNumberList.ContainsId(car_number))
                {
                    return false;
                }

                // Only decal mode (1) passes; any other stored value rejects the definition.
                if (wrap_or_decal != 1)
                {
                    return false;
                }

                // rim_style is cast to the rim enum, so an integer outside the values TireLoader
                // accepts fails here.
                if (!TireLoader.IsValidRimMat((TireLoader.RIM_MAT_NAMES)rim_style))
                {
                    return false;
                }
                if (!base_color.IsValid())
                {
                    return false;
                }
                if (!wrap_color.IsValid())
                {
                    return false;
                }

                //Validating pinstripe colors
                if (!pinstripe1_start.IsValid())
                {
                    return false;
                }
                if (!pinstripe1_end.IsValid())
                {
                    return false;
                }

                if (!pinstripe2_start.IsValid())
                {
                    return false;
                }
                if (!pinstripe2_end.IsValid())
                {
                    return false;
                }

                if (!pinstripe3_start.IsValid())
                {
                    return false;
                }
                if (!pinstripe3_end.IsValid())
                {
                    return false;
                }

                //Car number colors
                if (!car_number_fill_color.IsValid())
                {
                    return false;
                }
                if (!car_number_outline_color.IsValid())
                {
                    return false;
                }
                if (!car_number_accent_color.IsValid())
                {
                    return false;
                }

                // The sprite keys for pinstripe and wrap style must be present, while individual
                // decal slots may be null.
                if (pinstripe == null || wrap_style == null)
                {
                    return false;
                }
                return true;
            }

            /// <summary>
            /// Default Newtonsoft settings write all public fields, nested colors and sprite keys
            /// included.
            /// </summary>
            public string SerializeToJSON()
            {
                return JsonConvert.SerializeObject(this);
            }

            /// <summary>
            /// Null results, failed validation and a league other than expected_league all yield
            /// MakeDefault(expected_league), so callers always get a usable definition; malformed
            /// JSON text is not caught here and JsonConvert throws.
            /// </summary>
            public static PaintKitDefinition DeserializeFromJSON(string json, LeagueType expected_league)
            {
                var result = JsonConvert.DeserializeObject<PaintKitDefinition>(json);
                if (result == null || !result.IsValid() || (result.league != expected_league))
                {
                    return MakeDefault(expected_league);
                }

                return result;
            }

            /// <summary>
            /// Upper bounds of Random.Next are exclusive: the model is one of enum values 0 to 2,
            /// rim_style is 0 to 11, and the league comes from LeagueManager's valid list.
            /// </summary>
            public void Randomize(System.Random r, LeagueType t)
            {
                model = (CarModel)r.Next(0, 3);

                LeagueType[] valid = LeagueManager.GetValidLeagues();
                league = valid[r.Next(0, valid.Length)];

                CareerCarNumberList car_numbers = BaseSingleton<GameDataManager>.Instance.careerCarNumberList;
                car_number = car_numbers[r.Next(0, car_numbers.Count)].id;
                wrap_or_decal = 1;
                wrap_id = 0;
                rim_style = r.Next(0, 12);

                PaletteType palette = PaletteType.Car;
                base_color = new DORNEMEXColorPickerColor(0, 0, palette, true);
                // Each color starts from (0, 0) on the car palette and
                // DORNEMEXColorPickerColor.Randomize then picks its values.
                base_color.Randomize(r, true);

                wrap_color = new DORNEMEXColorPickerColor(0, 0, palette, true);
                wrap_color.Randomize(r, true);

                pinstripe1_start = new DORNEMEXColorPickerColor(0, 0, palette, true);
                pinstripe1_start.Randomize(r, true);

                pinstripe1_end = new DORNEMEXColorPickerColor(0, 0, palette, true);
                pinstripe1_end.Randomize(r, true);

                pinstripe2_start = new DORNEMEXColorPickerColor(0, 0, palette, true);
                pinstripe2_start.Randomize(r, true);

                pinstripe2_end = new DORNEMEXColorPickerColor(0, 0, palette, true);
                pinstripe2_end.Randomize(r, true);

                pinstripe3_start = new DORNEMEXColorPickerColor(0, 0, palette, true);
                pinstripe3_start.Randomize(r, true);

                pinstripe3_end = new DORNEMEXColorPickerColor(0, 0, palette, true);
                pinstripe3_end.Randomize(r, true);

                car_number_fill_color = new DORNEMEXColorPickerColor(0, 0, palette, true);
                car_number_fill_color.Randomize(r, true);

                car_number_outline_color = new DORNEMEXColorPickerColor(0, 0, palette, true);
                car_number_outline_color.Randomize(r, true);

                car_number_accent_color = new DORNEMEXColorPickerColor(0, 0, palette, true);
                car_number_accent_color.Randomize(r, true);

                decals = new SpriteFinderData[CAR_DECAL_SPOTS];
                for (int i = 0; i < decals.Length; ++i)
                {
                    // Next(0, 10) == 0 hits one value out of ten, so each decal slot, the wrap
                    // style and the pinstripe are nulled with a one-in-ten chance.
                    if (r.Next(0, 10) == 0)
                    {
                        // blank the decal occasionally
                        decals[i] = null;
                    }
                    else
                    {
                        decals[i] = new SpriteFinderData();
                        decals[i].Randomize(r);
                    }
                }

                if (r.Next(0, 10) == 0)
                {
                    wrap_style = null;
                }
                else
                {
                    wrap_style = new SpriteFinderData();
                    wrap_style.Randomize(r);
                }

                if (r.Next(0, 10) == 0)
                {
                    pinstripe = null;
                }
                else
                {
                    pinstripe = new SpriteFinderData();
                    pinstripe.Randomize(r);
                }
            }

        }

        /// <summary>
        /// Body and hat colors are kept separately; the two index fields pick sprites from the
        /// outfit scene's pinstripe arrays, so they must stay within those arrays' lengths.
        /// </summary>
        [System.Serializable]
        public class OutfitDefinition
        {
            public DORNEMEXColorPickerColor pinstripe1_start;
            public DORNEMEXColorPickerColor pinstripe2_start;
            public DORNEMEXColorPickerColor pinstripe3_start;
            public int outfit_pinstripe_idx;
            public int outfit_hat_pinstripe_idx;
            public DORNEMEXColorPickerColor hat_pinstripe1_start;
            public DORNEMEXColorPickerColor hat_pinstripe2_start;
            public DORNEMEXColorPickerColor hat_pinstripe3_start;
            public SpriteFinderData[] decals = new SpriteFinderData[OUTFIT_DECAL_SPOTS];

            /// <summary>
            /// Colors start at (0, 0) on the outfit palette, and the five decals are sponsor-set
            /// indices 1 to 5 from bundle DECAL_DIRT.
            /// </summary>
            public OutfitDefinition()
            {
                PaletteType default_palette = PaletteType.Outfit;

                pinstripe1_start = new DORNEMEXColorPickerColor(0, 0, default_palette, true);
                pinstripe2_start = new DORNEMEXColorPickerColor(0, 0, default_palette, true);
                pinstripe3_start = new DORNEMEXColorPickerColor(0, 0, default_palette, true);

                // Fill in the default decals
                decals[0] = new SpriteFinderData((int)PaintKitCarTextureBuilder.AssetBundleOffsets.DECAL_DIRT, (int)PaintKitDecalSet.Set.sponsor, 1);
                decals[1] = new SpriteFinderData((int)PaintKitCarTextureBuilder.AssetBundleOffsets.DECAL_DIRT, (int)PaintKitDecalSet.Set.sponsor, 2);
                decals[2] = new SpriteFinderData((int)PaintKitCarTextureBuilder.AssetBundleOffsets.DECAL_DIRT, (int)PaintKitDecalSet.Set.sponsor, 3);
                decals[3] = new SpriteFinderData((int)PaintKitCarTextureBuilder.AssetBundleOffsets.DECAL_DIRT, (int)PaintKitDecalSet.Set.sponsor, 4);
                decals[4] = new SpriteFinderData((int)PaintKitCarTextureBuilder.AssetBundleOffsets.DECAL_DIRT, (int)PaintKitDecalSet.Set.sponsor, 5);
                outfit_pinstripe_idx = 0;
                outfit_hat_pinstripe_idx = 0;
                hat_pinstripe1_start = new DORNEMEXColorPickerColor(0, 0, default_palette, true);
                hat_pinstripe2_start = new DORNEMEXColorPickerColor(0, 0, default_palette, true);
                hat_pinstripe3_start = new DORNEMEXColorPickerColor(0, 0, default_palette, true);
            }

            /// <summary>
            /// Fields are assigned by reference, not copied, so this definition shares its color
            /// and decal objects with the CharacterState; cs.decals must hold at least five
            /// entries.
            /// </summary>
            public OutfitDefinition(CharacterManager.CharacterState cs)
            {
                pinstripe1_start = cs.OutfitColor1;
                pinstripe2_start = cs.OutfitColor2;
                pinstripe3_start = cs.OutfitColor3;
                decals[0] = cs.decals[0];
                decals[1] = cs.decals[1];
                decals[2] = cs.decals[2];
                decals[3] = cs.decals[3];
                decals[4] = cs.decals[4];
                outfit_pinstripe_idx = cs.OutfitMatIdx;
                outfit_hat_pinstripe_idx = cs.HatMatIdx;
                hat_pinstripe1_start = cs.HatColor1;
                hat_pinstripe2_start = cs.HatColor2;
                hat_pinstripe3_start = cs.HatColor3;
            }

            private DORNEMEXColorPickerColor copy_colorpicker(DORNEMEXColorPickerColor color_picker)
            {
                if (color_picker == null)
                {
                    return null;
                }
                return new DORNEMEXColorPickerColor(color_picker);
            }

            /// <summary>
            /// Deep copy in the same way as the car version; null decal slots stay null.
            /// </summary>
            public void CopyPaintKitDefinition(OutfitDefinition input_pkd)
            {
                pinstripe1_start = copy_colorpicker(input_pkd.pinstripe1_start);
                pinstripe2_start = copy_colorpicker(input_pkd.pinstripe2_start);
                pinstripe3_start = copy_colorpicker(input_pkd.pinstripe3_start);
                outfit_pinstripe_idx = input_pkd.outfit_pinstripe_idx;
                outfit_hat_pinstripe_idx = input_pkd.outfit_hat_pinstripe_idx;
                hat_pinstripe1_start = copy_colorpicker(input_pkd.hat_pinstripe1_start);
                hat_pinstripe2_start = copy_colorpicker(input_pkd.hat_pinstripe2_start);
                hat_pinstripe3_start = copy_colorpicker(input_pkd.hat_pinstripe3_start);
                for (int i = 0; i < OUTFIT_DECAL_SPOTS; ++i)
                {
                    decals[i] = input_pkd.decals[i] == null ? null : new SpriteFinderData(input_pkd.decals[i]);
                }
            }

            public static OutfitDefinition MakeDefault()
            {
                return new OutfitDefinition();
            }

            /// <summary>
            /// Only the three body pinstripe colors are checked; hat colors, style indices and
            /// decals pass unchecked.
            /// </summary>
            public bool IsValid()
            {
                if (!pinstripe1_start.IsValid() || !pinstripe2_start.IsValid() || !pinstripe3_start.IsValid())
                {
                    return false;
                }

                return true;
            }

            public string SerializeToJSON()
            {
                return JsonConvert.SerializeObject(this);
            }

            /// <summary>
            /// Same fallback pattern as the car version but with no league to match; malformed JSON
            /// still throws from JsonConvert.
            /// </summary>
            public static OutfitDefinition DeserializeFromJSON(string json)
            {
                var result = JsonConvert.DeserializeObject<OutfitDefinition>(json);
                if (result == null || !result.IsValid())
                {
                    return MakeDefault();
                }

                return result;
            }

            /// <summary>
            /// Only the three body pinstripe colors are randomized; hat colors, style indices and
            /// decals keep their values.
            /// </summary>
            public void Randomize(System.Random r, LeagueType t)
            {
                PaletteType palette = PaletteType.Outfit;

                pinstripe1_start = new DORNEMEXColorPickerColor(0, 0, palette, true);
                pinstripe1_start.Randomize(r, true);

                pinstripe2_start = new DORNEMEXColorPickerColor(0, 0, palette, true);
                pinstripe2_start.Randomize(r, true);

                pinstripe3_start = new DORNEMEXColorPickerColor(0, 0, palette, true);
                pinstripe3_start.Randomize(r, true);
            }
        }

        /// <summary>
        /// Positions in m_bundle_names. Per-league bundles add the league's enum value to a base
        /// offset, e.g. BASE_LAYERS 6 + league 0 = 6 selects "paintkit_S1_baselayer.rab" and
        /// ORIGINAL_SERIES 2 + 0 = 2 selects "paintkit_S1.rab".
        /// </summary>
        public enum AssetBundleOffsets
        {
            DECAL_BASE = 0,
            DECAL_DIRT = 1,
            ORIGINAL_SERIES = 2,
            BASE_LAYERS = 6,
            CAREER_SERIES = 10,
            DECAL_DIRT_CAREER = 14
        }

        /// <summary>
        /// The triple (bundle, set, index in set) identifies one sprite; -1 in all fields means "no
        /// sprite", and the lookup methods return null or the invisible texture for it.
        /// </summary>
        [System.Serializable]
        public class SpriteFinderData
        {
            public int asset_bundle_idx;
            public int set;
            public int idx_in_set;

            /// <summary>
            /// A fresh instance starts cleared (-1, -1, -1), so it matches no loaded sprite until
            /// Set or Randomize fills it.
            /// </summary>
            public SpriteFinderData()
            {
                ClearData();
            }

            /// <summary>
            /// Newtonsoft uses this constructor when deserializing.
            /// </summary>
            [JsonConstructor]
            public SpriteFinderData(int asset_bundle, int start_set, int start_idx_in_set)
            {
                asset_bundle_idx = asset_bundle;
                set = start_set;
                idx_in_set = start_idx_in_set;
            }

            /// <summary>
            /// Copies the key values; a null argument throws, so callers check for null first.
            /// </summary>
            public SpriteFinderData(SpriteFinderData sfd_to_copy)
            {
                asset_bundle_idx = sfd_to_copy.asset_bundle_idx;
                set = sfd_to_copy.set;
                idx_in_set = sfd_to_copy.idx_in_set;
            }

            /// <summary>
            /// Ranges are idx_in_set 0 to 99, set 0 to 4 and bundle 0 to 4, so the result may name
            /// a sprite that is not loaded.
            /// </summary>
            public void Randomize(System.Random r)
            {
                idx_in_set = r.Next(0, 100);
                set = r.Next(0, 5);
                asset_bundle_idx = r.Next(0, 5);
            }

            public void ClearData()
            {
                asset_bundle_idx = -1;
                set = -1;
                idx_in_set = -1;
            }

            /// <summary>
            /// Takes only the lookup key from a parsed layer; model and league are not part of a
            /// SpriteFinderData.
            /// </summary>
            public void Set(CAR_LAYER_DETAILS detail)
            {
                asset_bundle_idx = detail.asset_bundle_idx;
                set = detail.set;
                idx_in_set = detail.idx_in_set;
            }

            /// <summary>
            /// All three fields must match; a null argument throws.
            /// </summary>
            public bool IsEqual(SpriteFinderData sfd)
            {
                return (asset_bundle_idx == sfd.asset_bundle_idx && set == sfd.set && idx_in_set == sfd.idx_in_set);
            }
        }

        /// <summary>
        /// One sprite parsed from a bundle asset name. The colors_in_layer fields hold the digits
        /// from a paint layer's name and stay COLORS_IN_LAYER_NONE for other layer kinds.
        /// </summary>
        public class CAR_LAYER_DETAILS
        {
            public LeagueType league;
            public CarModel car_model;
            public int asset_bundle_idx;
            public int set;
            public Sprite graphic;
            public int colors_in_layer1;
            public int colors_in_layer2;
            public int colors_in_layer3;
            public int idx_in_set;
        }

        /// <summary>
        /// Parent of all rendered geometry; EnablePaintKit activates it for every mode except
        /// DecalsOnly, and its transform is flipped vertically on some graphics APIs.
        /// </summary>
        [SerializeField]
        GameObject m_root_node;

        /// <summary>
        /// Cached by EnablePaintKit; set_upside_down_rendertexture_correction_enabled uses it, so
        /// that method only works after EnablePaintKit has run.
        /// </summary>
        Transform m_root_node_xform;

        [SerializeField]
        Material m_logos_and_detail_lines_mat;

        [SerializeField]
        Material m_career_sponsor_mat;
        [SerializeField]
        GameObject m_career_sponsor_game_object;

        [SerializeField]
        Material m_pinstriping;
        [SerializeField]
        Material m_number_pinstriping;
        [SerializeField]
        MeshRenderer m_square_pinstriping_mesh;

        [SerializeField]
        MeshRenderer m_square_logo_and_detail_mesh;


        [SerializeField]
        MeshRenderer m_car_base_color;
        /// <summary>
        /// Created only by EnablePaintKit outside DecalsOnly mode. The pinstriping block is shared
        /// between the car, outfit and hat meshes, and each mesh gets the values the block holds
        /// when SetPropertyBlock is called.
        /// </summary>
        MaterialPropertyBlock m_car_base_color_block;
        MaterialPropertyBlock m_car_number_color_block;
        MaterialPropertyBlock m_pinstriping_color_block;


        [SerializeField]
        Material m_hat_pinstriping;
        [SerializeField]
        Material m_hat_overlay;


        /// <summary>
        /// Present-year decal sets; get_decal_sets picks between this array and the future one by
        /// the current game year.
        /// </summary>
        [SerializeField]
        PaintKitDecalSet[] m_decal_sets;

        [SerializeField]
        PaintKitDecalSet[] m_decal_sets_future;


        /// <summary>
        /// Only element 0 is used, by BuildOutfitTexture.
        /// </summary>
        [SerializeField]
        OutfitDecalSet[] m_outfit_sets;


        [SerializeField]
        MeshRenderer m_outfit_pinstriping_mesh;

        [SerializeField]
        MeshRenderer m_outfit_logo_and_detail_mesh;

        [SerializeField]
        MeshRenderer m_hat_pinstriping_mesh;

        [SerializeField]
        MeshRenderer m_hat_logo_and_detail_mesh;


        // CAMERAS TO INSPECT THE SCENE
        [SerializeField]
        private Camera m_car_cam;
        /// <summary>
        /// Each camera renders into its own render target created by get_camera_ready; only the
        /// pair for the current mode gets a target.
        /// </summary>
        [SerializeField]
        private Camera m_car_number_cam;
        [SerializeField]
        private Camera m_outfit_cam;
        [SerializeField]
        private Camera m_hat_cam;


        /// <summary>
        /// The scene is loaded additively, and the first root object of that scene must carry
        /// PaintKitOutfitTextures.
        /// </summary>
        private const string OUTFIT_SCREEN_NAME = "PaintKitOutfitTextures"; // Must match the scene name
        PaintKitOutfitTextures m_outfit_textures_script;


        /// <summary>
        /// Shown on decal and pinstripe materials whenever the requested sprite is missing, so an
        /// old image never stays visible.
        /// </summary>
        [SerializeField]
        Sprite m_invisible_texture;

        /// <summary>
        /// Set by EnablePaintKit and read later by the save coroutines, so cache filenames carry
        /// the mode of the last EnablePaintKit call.
        /// </summary>
        PaintkitMode m_mode;

        /// <summary>
        /// Per-league slots indexed by (int)league, so every league used here must have an enum
        /// value below 4.
        /// </summary>
        private const int MAX_CAR_TEXTURES = 4;

        /// <summary>
        /// Set by get_camera_ready and cleared at the start of DisablePaintKit; ReadyToBuildOutfit
        /// reports it.
        /// </summary>
        bool m_camera_initialized = false;

        /// <summary>
        /// Indexed by AssetBundleOffsets values plus the league value; get_bundle_name does no
        /// bounds check, so every index must stay below the array's 15 entries.
        /// </summary>
        string[] m_bundle_names = { string.Empty, "paintkit_decal.rab", "paintkit_S1.rab", "paintkit_S2.rab", "paintkit_S3.rab", string.Empty,
                                      "paintkit_S1_baselayer.rab", "paintkit_S2_baselayer.rab", "paintkit_S3_baselayer.rab", string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty };

        /// <summary>
        /// One rendered result per league slot; the save and cache-load methods destroy the
        /// previous occupant before replacing it.
        /// </summary>
        Texture2D[] m_car_textures = new Texture2D[MAX_CAR_TEXTURES];
        Sprite[] m_carnumber_textures = new Sprite[MAX_CAR_TEXTURES];

        /// <summary>
        /// Filled by build_car_tables and build_decal_tables; clean_up_car_tables destroys the
        /// sprites they hold and empties every list.
        /// </summary>
        List<CAR_LAYER_DETAILS> m_base_layers = new List<CAR_LAYER_DETAILS>();
        List<CAR_LAYER_DETAILS> m_sponsor_dec_layers = new List<CAR_LAYER_DETAILS>();
        List<CAR_LAYER_DETAILS> m_pinstripes = new List<CAR_LAYER_DETAILS>();
        List<PaintKitSpriteChooserData> m_decal_icon_list = new List<PaintKitSpriteChooserData>();
        List<int> m_available_decal_sets = new List<int>();

        /// <summary>
        /// Filled by open_needed_assetbundles, walked by both table builders and unloaded by
        /// close_needed_assetbundles, so all three see the same list in the same order.
        /// </summary>
        List<int> m_opened_asset_idxs = new List<int>(); // for loading and unloading needed bundles

        /// <summary>
        /// Chosen by BuildCarTexture or BuildOutfitTexture and read by every decal setter, so a
        /// Build call must come before any decal update.
        /// </summary>
        PaintKitDecalSet m_desired_car_decal_set;
        OutfitDecalSet m_desired_outfit_decal_set;

        [SerializeField]
        TextureSwapper m_texture_swapper;

        Texture2D m_outfit_texture;
        Texture2D m_hat_texture;

        /// <summary>
        /// Outfit and hat render size; OUTFIT_DIM_X also serves as the side of the square car
        /// texture outside Multiplayer mode, 4096 by 4096.
        /// </summary>
        private const int OUTFIT_DIM_X = 4096;
        private const int OUTFIT_DIM_Y = 2048;


        /// <summary>
        /// Positions within an asset name split on '_'. Decal names have three parts (set, "dec",
        /// index), e.g. "3_dec_7" gives set 3 and index 7; car layer names run set, league, make,
        /// layer, sub-layer and an optional index, which is why MAKE_PARAM and
        /// DECAL_IDX_IN_SET_PARAM share 2.
        /// </summary>
        const int SET_PARAM = 0;
        const int LEAGUE_PARAM = 1;
        const int MAKE_PARAM = 2;
        const int DECAL_IDX_IN_SET_PARAM = 2;
        const int LAYER_PARAM = 3;
        const int SUB_LAYER_PARAM = 4;
        const int REGULAR_IDX_IN_SET_PARAM = 5;


        /// <summary>
        /// Five palettes of four car colors each, all shade 7. GenerateRandomPaintjobs picks a row
        /// and shuffles it in place, so the static row itself is reordered and may be shared by
        /// several paintjobs.
        /// </summary>
        private static DORNEMEXColorPickerColor[][] g_approved_color_palettes = new DORNEMEXColorPickerColor[][] {

                new [] {
                    new DORNEMEXColorPickerColor(6, 7, PaletteType.Car, false),
                    new DORNEMEXColorPickerColor(9, 7, PaletteType.Car, false),
                    new DORNEMEXColorPickerColor(22, 7, PaletteType.Car, false),
                    new DORNEMEXColorPickerColor(24, 7, PaletteType.Car, false),
                },

                new [] {
                    new DORNEMEXColorPickerColor(19, 7, PaletteType.Car, false),
                    new DORNEMEXColorPickerColor(21, 7, PaletteType.Car, false),
                    new DORNEMEXColorPickerColor(22, 7, PaletteType.Car, false),
                    new DORNEMEXColorPickerColor(23, 7, PaletteType.Car, false),
                },

                new [] {
                    new DORNEMEXColorPickerColor(0, 7, PaletteType.Car, false),
                    new DORNEMEXColorPickerColor(1, 7, PaletteType.Car, false),
                    new DORNEMEXColorPickerColor(9, 7, PaletteType.Car, false),
                    new DORNEMEXColorPickerColor(24, 7, PaletteType.Car, false),
                },

                new [] {
                    new DORNEMEXColorPickerColor(2, 7, PaletteType.Car, false),
                    new DORNEMEXColorPickerColor(22, 7, PaletteType.Car, false),
                    new DORNEMEXColorPickerColor(24, 7, PaletteType.Car, false),
                    new DORNEMEXColorPickerColor(34, 7, PaletteType.Car, true),
                },

                new [] {
                    new DORNEMEXColorPickerColor(10, 7, PaletteType.Car, false),
                    new DORNEMEXColorPickerColor(12, 7, PaletteType.Car, false),
                    new DORNEMEXColorPickerColor(14, 7, PaletteType.Car, false),
                    new DORNEMEXColorPickerColor(22, 7, PaletteType.Car, false),
                },

        };

        /// <summary>
        /// Each triple is used in order as number fill, outline and accent.
        /// </summary>
        private static DORNEMEXColorPickerColor[][] g_approved_car_number_colors = new DORNEMEXColorPickerColor[][] {
            new [] {
                new DORNEMEXColorPickerColor(24, 7, PaletteType.Car, false),
                new DORNEMEXColorPickerColor(11, 7, PaletteType.Car, false),
                new DORNEMEXColorPickerColor(10, 7, PaletteType.Car, false),
            },

            new [] {
                new DORNEMEXColorPickerColor(17, 7, PaletteType.Car, false),
                new DORNEMEXColorPickerColor(14, 7, PaletteType.Car, false),
                new DORNEMEXColorPickerColor(3, 7, PaletteType.Car, false),
            },

            new [] {
                new DORNEMEXColorPickerColor(3, 7, PaletteType.Car, false),
                new DORNEMEXColorPickerColor(22, 7, PaletteType.Car, false),
                new DORNEMEXColorPickerColor(10, 7, PaletteType.Car, false),
            },

            new [] {
                new DORNEMEXColorPickerColor(6, 7, PaletteType.Car, false),
                new DORNEMEXColorPickerColor(24, 7, PaletteType.Car, false),
                new DORNEMEXColorPickerColor(2, 7, PaletteType.Car, false),
            },

            new [] {
                new DORNEMEXColorPickerColor(20, 7, PaletteType.Car, false),
                new DORNEMEXColorPickerColor(21, 7, PaletteType.Car, false),
                new DORNEMEXColorPickerColor(24, 7, PaletteType.Car, false),
            },

            new [] {
                new DORNEMEXColorPickerColor(24, 7, PaletteType.Car, false),
                new DORNEMEXColorPickerColor(15, 7, PaletteType.Car, false),
                new DORNEMEXColorPickerColor(22, 7, PaletteType.Car, false),
            },
        };


        /// <summary>
        /// Deactivating every set lets the Build methods activate exactly one afterwards.
        /// </summary>
        private void disable_car_decal_sets(PaintKitDecalSet[] sets)
        {
            for (int i = 0; i < sets.Length; ++i)
            {
                sets[i].gameObject.SetActive(false);
            }
        }

        private void disable_outfit_decal_sets(OutfitDecalSet[] sets)
        {
            for (int i = 0; i < sets.Length; ++i)
            {
                sets[i].gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Covers both year variants and the outfit sets, since only one set may render at a time.
        /// </summary>
        private void disable_all_decal_sets()
        {
            disable_car_decal_sets(m_decal_sets);
            disable_car_decal_sets(m_decal_sets_future);
            disable_outfit_decal_sets(m_outfit_sets);
        }

        /// <summary>
        /// The camera is detached before the texture is released and destroyed, so it never holds a
        /// destroyed target; a camera without a target is skipped.
        /// </summary>
        private static void release_cam_rt(Camera cam)
        {
            var rt = cam.targetTexture;
            cam.targetTexture = null;
            if (rt != null)
            {
                rt.Release();
                Destroy(rt);
            }
        }

        /// <summary>
        /// Career mode invalidates the single career appearance id, otherwise the per-league custom
        /// id, so cached appearances rebuild from the new texture.
        /// </summary>
        private static void invalidate_car_appearance(LeagueType league, bool is_career)
        {
            var appearance_id = is_career
                ? CarAppearanceId.CAREER_ID
                : CarAppearanceId.GetLocalCustomAppearanceId(league);

            CarAppearanceManager.InvalidateCarAppearance(appearance_id);
        }

        /// <summary>
        /// PRESENT returns the present sets, FUTURE the future sets, and any other year falls back
        /// to the present sets.
        /// </summary>
        private PaintKitDecalSet[] get_decal_sets()
        {
            GameYearManager.GameYear year = LazySingleton<GameYearManager>.Instance.GetCurrentYear();
            switch (year)
            {
                case GameYearManager.GameYear.PRESENT: return m_decal_sets;
                case GameYearManager.GameYear.FUTURE: return m_decal_sets_future;
            }
            return m_decal_sets;
        }

        private string get_bundle_name(int bundle_idx)
        {
            return m_bundle_names[bundle_idx];
        }

        /// <summary>
        /// OutfitBuilder gets two 4096 by 2048 targets; every other mode gets a car target sized by
        /// mode (1024 square in Multiplayer, 4096 square otherwise) and a 256 by 128 number target.
        /// New targets are created on every call, and DisablePaintKit releases them.
        /// </summary>
        private void get_camera_ready(LeagueType league)
        {
            if (m_mode == PaintkitMode.OutfitBuilder)
            {
                Vector2Int resolution = new Vector2Int(OUTFIT_DIM_X, OUTFIT_DIM_Y);

                m_outfit_cam.targetTexture = create_paintkit_rt(resolution);
                m_hat_cam.targetTexture = create_paintkit_rt(resolution);
            }
            else
            {
                Vector2Int resolution = get_default_car_texture_resolution(league, m_mode);
                m_car_cam.targetTexture = create_paintkit_rt(resolution);

                resolution = get_car_number_res();
                m_car_number_cam.targetTexture = create_paintkit_rt(resolution);
            }

            m_camera_initialized = true;
        }

        // ------------
        // API functions exposed to the outside
        public IEnumerator EnablePaintKit(LeagueType league, CarModel[] car_model, PaintkitMode mode)
        {
            // Order matters: the root transform must be cached before the flip call, the outfit
            // scene must be loaded before BuildOutfitTexture can read its sprites, and cameras and
            // property blocks must exist before bundles are parsed and builds start.
            m_mode = mode;
            m_root_node_xform = m_root_node.transform;

            // if something in the pipeline chokes (crash or early termination), we do not want to stay in a state that
            // requires intervention to fix.
            set_upside_down_rendertexture_correction_enabled(true);

            // Waits for the additive load to finish, then takes the script from the scene's first
            // root object.
            if (m_mode == PaintkitMode.OutfitBuilder)
            {
                yield return SceneManager.LoadSceneAsync(OUTFIT_SCREEN_NAME, LoadSceneMode.Additive);
                Scene s = SceneManager.GetSceneByName(OUTFIT_SCREEN_NAME);
                m_outfit_textures_script = s.GetRootGameObjects()[0].GetComponent<PaintKitOutfitTextures>();
            }

            // DecalsOnly skips the root node, property blocks, cameras and car layer tables, and
            // only the decal icon table is built.
            if (m_mode == PaintkitMode.DecalsOnly)
            {
                yield return open_needed_assetbundles(league, car_model, mode);
                yield return clean_up_car_tables();
                yield return build_decal_tables(league, car_model, mode);
            }
            else
            {
                m_root_node.SetActive(true);
                m_car_base_color_block = new MaterialPropertyBlock();
                m_car_number_color_block = new MaterialPropertyBlock();
                m_pinstriping_color_block = new MaterialPropertyBlock();

                // Targets are allocated before the bundle loads so they exist once the tables are
                // ready for building.
                get_camera_ready(league);
                yield return open_needed_assetbundles(league, car_model, mode);
                yield return clean_up_car_tables();
                yield return build_car_tables(league, car_model, mode);
                yield return build_decal_tables(league, car_model, mode);
            }

            // The bundles are closed once both tables hold their sprites, and the decal cursor
            // restarts at the first available set.
            yield return close_needed_assetbundles();
            m_current_decal_set_idx = 0;
        }

        /// <summary>
        /// Returns a new three-element array on every call.
        /// </summary>
        public CarModel[] AllCarModels()
        {
            return new[] { CarModel.CHEVY, CarModel.FORD, CarModel.TOYOTA };
        }

        public void UpdateAllDecals(PaintKitDefinition pkd)
        {
            set_decals(pkd);
        }

        /// <summary>
        /// Shows the square car meshes and hides outfit, hat and career sponsor geometry, then
        /// activates the first decal set whose model and league match the definition. If none
        /// matches, m_desired_car_decal_set keeps its previous value, since the field is not reset.
        /// </summary>
        public void BuildCarTexture(PaintKitDefinition pkd)
        {
            disable_all_decal_sets();
            m_career_sponsor_game_object.SetActive(false);
            m_outfit_pinstriping_mesh.gameObject.SetActive(false);
            m_hat_pinstriping_mesh.gameObject.SetActive(false);
            m_outfit_logo_and_detail_mesh.gameObject.SetActive(false);
            m_hat_logo_and_detail_mesh.gameObject.SetActive(false);
            m_square_pinstriping_mesh.gameObject.SetActive(true);
            m_square_logo_and_detail_mesh.gameObject.SetActive(true);

            PaintKitDecalSet[] sets = get_decal_sets();
            foreach (PaintKitDecalSet desired_set in sets)
            {
                if (pkd.model == desired_set.m_car_model && pkd.league == desired_set.m_league)
                {
                    desired_set.gameObject.SetActive(true);
                    m_desired_car_decal_set = desired_set;
                    break;
                }
            }

            // The base layer sprite for the definition's league and model becomes the texture of
            // the logo and detail line material.
            m_texture_swapper.SetTexture(m_logos_and_detail_lines_mat.name, GetPrimarySprite(pkd).texture);

            // Property blocks tint the single renderer without creating material instances.
            m_car_base_color_block.SetColor("_Color", pkd.base_color.GetColorBase());
            m_car_base_color.SetPropertyBlock(m_car_base_color_block);

            set_pinstriping(pkd);

            // The number background takes the car base color, and every number gradient ends at
            // black whatever the layer's color count, unlike the car pinstripes.
            m_car_number_color_block.SetColor("_BackgroundColor", pkd.base_color.GetColorBase());
            m_car_number_color_block.SetColor("_PaintColor1_GradientStart", pkd.car_number_fill_color.GetColorBase());
            m_car_number_color_block.SetColor("_PaintColor1_GradientEnd", Color.black);
            m_car_number_color_block.SetColor("_PaintColor2_GradientStart", pkd.car_number_outline_color.GetColorBase());
            m_car_number_color_block.SetColor("_PaintColor2_GradientEnd", Color.black);
            m_car_number_color_block.SetColor("_PaintColor3_GradientStart", pkd.car_number_accent_color.GetColorBase());
            m_car_number_color_block.SetColor("_PaintColor3_GradientEnd", Color.black);
            set_numbers(pkd.car_number, m_car_number_color_block);
        }

        /// <summary>
        /// Shows the outfit and hat meshes and hides the square car meshes; set_pinstriping then
        /// needs the outfit scene script, so EnablePaintKit must have run in OutfitBuilder mode.
        /// </summary>
        public void BuildOutfitTexture(OutfitDefinition od)
        {
            disable_all_decal_sets();
            m_career_sponsor_game_object.SetActive(false);
            m_outfit_pinstriping_mesh.gameObject.SetActive(true);
            m_hat_pinstriping_mesh.gameObject.SetActive(true);
            m_square_pinstriping_mesh.gameObject.SetActive(false);
            m_outfit_logo_and_detail_mesh.gameObject.SetActive(true);
            m_hat_logo_and_detail_mesh.gameObject.SetActive(true);
            m_square_logo_and_detail_mesh.gameObject.SetActive(false);

            m_desired_outfit_decal_set = m_outfit_sets[0]; // there's just the one right now
            m_desired_outfit_decal_set.gameObject.SetActive(true);

            set_pinstriping(od);
        }

        /// <summary>
        /// Slots are indexed by (int)league and stay null until a save or a cache load fills them.
        /// </summary>
        public Texture2D GetRenderedCarTexture(LeagueType league)
        {
            int league_slot = (int)league;
            return m_car_textures[league_slot];
        }

        public Texture2D GetRenderedCarNumberTexture(LeagueType league)
        {
            int league_slot = (int)league;
            return m_carnumber_textures[league_slot].texture;
        }

        public Sprite GetRenderedCarNumberSprite(LeagueType league)
        {
            int league_slot = (int)league;
            return m_carnumber_textures[league_slot];
        }


        public Texture2D GetRenderedOutfitTexture()
        {
            return m_outfit_texture;
        }

        public Texture2D GetRenderedHatTexture()
        {
            return m_hat_texture;
        }

        /// <summary>
        /// Tables are destroyed first, then in OutfitBuilder mode the materials are cleared before
        /// the outfit scene unloads. m_camera_initialized drops before the targets are released one
        /// per frame, so ReadyToBuildOutfit is already false during teardown.
        /// </summary>
        public IEnumerator DisablePaintKit()
        {
            yield return clean_up_car_tables();

            if (m_mode == PaintkitMode.OutfitBuilder)
            {
                m_texture_swapper.SetTexture(m_pinstriping.name, null);
                m_texture_swapper.SetTexture(m_number_pinstriping.name, null);
                m_texture_swapper.SetTexture(m_logos_and_detail_lines_mat.name, null);

                m_texture_swapper.SetTexture(m_hat_pinstriping.name, null);
                m_texture_swapper.SetTexture(m_hat_overlay.name, null);
                m_outfit_textures_script = null;

                yield return SceneManager.UnloadSceneAsync(OUTFIT_SCREEN_NAME);
            }

            m_camera_initialized = false;
            yield return null;
            release_cam_rt(m_car_cam);
            yield return null;
            release_cam_rt(m_car_number_cam);
            yield return null;
            release_cam_rt(m_outfit_cam);
            yield return null;
            release_cam_rt(m_hat_cam);
            yield return null;
            m_root_node.SetActive(false);
        }

        /// <summary>
        /// Both parts are needed: the mode alone is set before the targets exist.
        /// </summary>
        public bool ReadyToBuildOutfit()
        {
            return (m_mode == PaintkitMode.OutfitBuilder) && m_camera_initialized;
        }

        // Decal set management
        int m_current_decal_set_idx = 0;
        /// <summary>
        /// The cursor m_current_decal_set_idx is a position in m_available_decal_sets, not a set
        /// number; this count is the number of distinct sets that passed the unlock rules.
        /// </summary>
        public int GetTotalDecalSets()
        {
            return m_available_decal_sets.Count;
        }

        /// <summary>
        /// Maps a set number to its position in the list; an unknown set number resets the cursor
        /// to the first set.
        /// </summary>
        public void SetCurrentDecalSet(int set)
        {
            for (int i = 0; i < m_available_decal_sets.Count; ++i)
            {
                if (m_available_decal_sets[i] == set)
                {
                    m_current_decal_set_idx = i;
                    return;
                }
            }
            m_current_decal_set_idx = 0;
        }

        /// <summary>
        /// The display is one-based, e.g. cursor 1 with three sets gives "Set 2 of 3".
        /// </summary>
        public string GetDecalSetString()
        {
            return "Set " + (m_current_decal_set_idx + 1) + " of " + GetTotalDecalSets();
        }

        /// <summary>
        /// Needs at least one available set; with an empty list the List indexer throws.
        /// </summary>
        public int GetCurrentDecalSet()
        {
            return m_available_decal_sets[m_current_decal_set_idx];
        }

        /// <summary>
        /// Wraps around, e.g. with three sets the cursor goes 0, 1, 2, 0.
        /// </summary>
        public void NextDecalSet()
        {
            ++m_current_decal_set_idx;
            if (m_current_decal_set_idx >= m_available_decal_sets.Count)
            {
                m_current_decal_set_idx = 0;
            }
        }

        /// <summary>
        /// Wraps backward from the first set to the last, e.g. 0 becomes Count - 1.
        /// </summary>
        public void PrevDecalSet()
        {
            --m_current_decal_set_idx;
            if (m_current_decal_set_idx < 0)
            {
                m_current_decal_set_idx = m_available_decal_sets.Count - 1;
            }
        }

        public void CreateLiveCarTexture()
        {
        }

        public void CreateLiveOutfitTexture()
        {
        }

        public void CleanupLiveCarTexture()
        {
        }

        public void CleanupLiveOutfitTexture()
        {
        }

        /// <summary>
        /// Returns the live render target itself, which is null after DisablePaintKit or in a mode
        /// that did not allocate it.
        /// </summary>
        public Texture GetLiveCarTexture()
        {
            return m_car_cam.targetTexture;
        }

        public Texture GetLiveCarNumberTexture()
        {
            return m_car_number_cam.targetTexture;
        }

        public Texture GetLiveOutfitTexture()
        {
            return m_outfit_cam.targetTexture;
        }

        public Texture GetLiveHatTexture()
        {
            return m_hat_cam.targetTexture;
        }

        /// <summary>
        /// Renders the camera pair of the current mode on demand, updating the live targets without
        /// a readback.
        /// </summary>
        public void CopyRenderTextureToLiveTexture()
        {
            if (m_mode == PaintkitMode.OutfitBuilder)
            {
                m_outfit_cam.Render();
                m_hat_cam.Render();
            }
            else
            {
                m_car_cam.Render();
                m_car_number_cam.Render();
            }
        }

        /// <summary>
        /// Both counts come from the outfit scene script and need OutfitBuilder mode;
        /// GenerateRandomPaintjobs uses them as exclusive upper bounds for random style indices.
        /// </summary>
        public int GetOutfitStyleCount()
        {
            return m_outfit_textures_script.outfit_pinstripe_sprite.Length;
        }

        public int GetHatStyleCount()
        {
            return m_outfit_textures_script.hat_pinstripe_sprite.Length;
        }

        // ------------
        // "Private" functions-- these give capability to the APIs up above

        private IEnumerator clean_up_car_tables()
        {
            // Material textures are cleared before the sprites are destroyed so no material keeps
            // a reference to a destroyed texture. DestroyImmediate with true may also destroy
            // asset objects, and the yields spread the work over several frames before the lists
            // are emptied.
            m_texture_swapper.SetTexture(m_pinstriping.name, null);
            m_texture_swapper.SetTexture(m_number_pinstriping.name, null);
            m_texture_swapper.SetTexture(m_logos_and_detail_lines_mat.name, null);
            m_texture_swapper.SetTexture(m_career_sponsor_mat.name, null);

            for (int i = 0; i < m_decal_icon_list.Count; ++i)
            {
                DestroyImmediate(m_decal_icon_list[i].sprite, true);
            }
            yield return null;

            for (int i = 0; i < m_base_layers.Count; ++i)
            {
                DestroyImmediate(m_base_layers[i].graphic, true);
            }
            yield return null;
            for (int i = 0; i < m_sponsor_dec_layers.Count; ++i)
            {
                DestroyImmediate(m_sponsor_dec_layers[i].graphic, true);
            }

            yield return null;
            for (int i = 0; i < m_pinstripes.Count; ++i)
            {
                DestroyImmediate(m_pinstripes[i].graphic, true);
            }
            yield return null;

            m_decal_icon_list.Clear();
            m_available_decal_sets.Clear();
            m_base_layers.Clear();
            m_sponsor_dec_layers.Clear();
            m_pinstripes.Clear();
        }

        /// <summary>
        /// DecalsOnly and OutfitBuilder open only the decal bundle; the car modes also open the
        /// league's base-layer and series bundles, e.g. a league with value 0 opens indices 1, 6
        /// and 2. Loads run one after another.
        /// </summary>
        private IEnumerator open_needed_assetbundles(LeagueType league, CarModel[] car_model, PaintkitMode mode)
        {
            m_opened_asset_idxs.Clear();
            if (mode == PaintkitMode.DecalsOnly)
            {
                m_opened_asset_idxs.Add((int)AssetBundleOffsets.DECAL_DIRT);
            }
            else if (mode == PaintkitMode.OutfitBuilder)
            {
                m_opened_asset_idxs.Add((int)AssetBundleOffsets.DECAL_DIRT);
            }
            else
            {
                m_opened_asset_idxs.Add((int)AssetBundleOffsets.DECAL_DIRT);
                m_opened_asset_idxs.Add((int)AssetBundleOffsets.BASE_LAYERS + (int)league);
                m_opened_asset_idxs.Add((int)AssetBundleOffsets.ORIGINAL_SERIES + (int)league);
            }

            for (int i = 0; i < m_opened_asset_idxs.Count; ++i)
            {
                int asset_bundle_idx = m_opened_asset_idxs[i];
                yield return AssetBundleManager.LoadBundleAsync(get_bundle_name(asset_bundle_idx));
            }

        }

        /// <summary>
        /// Each bundle is unloaded by name and unused assets are then freed, one bundle per step.
        /// </summary>
        private IEnumerator close_needed_assetbundles()
        {
            for (int i = 0; i < m_opened_asset_idxs.Count; ++i)
            {
                int asset_bundle_idx = m_opened_asset_idxs[i];
                AssetBundleManager.UnloadBundle(get_bundle_name(asset_bundle_idx));
                yield return Resources.UnloadUnusedAssets();
            }
        }

        /// <summary>
        /// Each asset name is parsed into a layer record and sorted into the base, sponsor decal or
        /// pinstripe list. Names of five or more parts count as car layers, and only those matching
        /// the requested league and one of the requested models are loaded.
        /// </summary>
        private IEnumerator build_car_tables(LeagueType league, CarModel[] car_model, PaintkitMode mode)
        {


            for (int ab_idx_in_list = 0; ab_idx_in_list < m_opened_asset_idxs.Count; ++ab_idx_in_list)
            {
                int asset_bundle_idx = m_opened_asset_idxs[ab_idx_in_list];
                string[] asset_bundle_assets = AssetBundleManager.GetAssetNamesFromBundle(get_bundle_name(asset_bundle_idx));
                for (int i = 0; i < asset_bundle_assets.Length; ++i)
                {
                    // The base name runs from after the last '/' (position 0 when there is none)
                    // up to the last '.', e.g. "a/b/1_x_y.png" yields "1_x_y", which splits into
                    // three parts.
                    int end_of_path = asset_bundle_assets[i].LastIndexOf('/') + 1;
                    int file_extension = asset_bundle_assets[i].LastIndexOf('.');
                    string[] sub_strings = asset_bundle_assets[i].Substring(end_of_path, file_extension - end_of_path).Split(new char[] { '_' });

                    bool car_layer = false;
                    bool decal_layer = false;
                    if (sub_strings.Length == 3 && sub_strings[1].ToLower() == "dec")
                    {
                        decal_layer = true;
                    }
                    else if (sub_strings.Length >= 5)
                    {
                        car_layer = true;
                    }

                    // Decal names also pass through get_make_from_string, which returns -1 for
                    // their index part, so they never match a requested model.
                    int make = get_make_from_string(sub_strings[MAKE_PARAM]);
                    if (car_layer && string_matches_league(sub_strings[LEAGUE_PARAM].ToLower(), league) && make_matches_make_list(make, car_model))
                    {
                        if (mode != PaintkitMode.DecalsOnly)
                        {
                            // Wrap layers are skipped before any sprite is loaded.
                            if (!should_ignore_this_layer(sub_strings))
                            {
                                CAR_LAYER_DETAILS layer_details = new CAR_LAYER_DETAILS();

                                layer_details.car_model = (CarModel)make;
                                layer_details.league = get_league_from_string(sub_strings[LEAGUE_PARAM]);
                                AssetBundleRequest req = AssetBundleManager.GetAssetFromBundleAsync<Sprite>(get_bundle_name(asset_bundle_idx), asset_bundle_assets[i]);
                                yield return req;
                                layer_details.graphic = req.asset as Sprite;
                                // int.Parse throws on a non-numeric set or index part, so asset
                                // names must follow this pattern.
                                layer_details.set = int.Parse(sub_strings[SET_PARAM]);
                                layer_details.colors_in_layer1 = COLORS_IN_LAYER_NONE;
                                layer_details.colors_in_layer2 = COLORS_IN_LAYER_NONE;
                                layer_details.colors_in_layer3 = COLORS_IN_LAYER_NONE;
                                // Only names of six or more parts carry an index; shorter ones get
                                // 0.
                                if (sub_strings.Length > REGULAR_IDX_IN_SET_PARAM)
                                {
                                    layer_details.idx_in_set = int.Parse(sub_strings[REGULAR_IDX_IN_SET_PARAM]);
                                }
                                else
                                {
                                    layer_details.idx_in_set = 0; // base layers have no obligatory idx
                                }

                                layer_details.asset_bundle_idx = asset_bundle_idx;

                                // Layer part "base" goes to the base list, "sponsordec" to the
                                // sponsor list, names starting "paint" or "sponsorpaint" are paint
                                // layers, and any other kind is loaded but not kept in a list.
                                if (sub_strings[LAYER_PARAM].ToLower() == "base")
                                {
                                    m_base_layers.Add(layer_details);
                                }
                                else if (sub_strings[LAYER_PARAM].ToLower() == "sponsordec")
                                {
                                    m_sponsor_dec_layers.Add(layer_details);
                                }
                                else if (sub_strings[LAYER_PARAM].ToLower().StartsWith("paint") || sub_strings[LAYER_PARAM].ToLower().StartsWith("sponsorpaint"))
                                {
                                    int layer_set = int.Parse(sub_strings[SET_PARAM]);
                                    bool is_sponsor_paint = sub_strings[LAYER_PARAM].ToLower().StartsWith("sponsorpaint");
                                    // Paint sets are unlocked in Multiplayer mode, for the basic
                                    // set 0, or through the unlock key; sponsorpaint layers are
                                    // then always excluded.
                                    bool unlocked = (mode == PaintkitMode.Multiplayer)
                                        || layer_set == BASIC_PINSTRIPING_SET
                                        || (BaseSingleton<DLCUnlockManager>.Instance.IsUnlocked(UNLOCK_PINSTRIPE_SETS, layer_set.ToString()));
                                    if (is_sponsor_paint)
                                    {
                                        unlocked = false;
                                    }
                                    if (unlocked)
                                    {
                                        // The three color-count digits follow the prefix: offset 5
                                        // is the length of "paint" and 12 the length of
                                        // "sponsorpaint", so "paint212" yields counts 2, 1 and 2,
                                        // and subtracting '0' turns each digit character into its
                                        // value.
                                        int param_offs = is_sponsor_paint ? PARAM_OFFS_PAINT_SPONSOR : PARAM_OFFS_PAINT_NORMAL;
                                        layer_details.colors_in_layer1 = sub_strings[LAYER_PARAM][param_offs + 0] - '0';
                                        layer_details.colors_in_layer2 = sub_strings[LAYER_PARAM][param_offs + 1] - '0';
                                        layer_details.colors_in_layer3 = sub_strings[LAYER_PARAM][param_offs + 2] - '0';
                                        m_pinstripes.Add(layer_details);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Only three-part names with "dec" in the middle become decal icons; each accepted set
        /// number is recorded once, in the order the bundle lists its assets.
        /// </summary>
        private IEnumerator build_decal_tables(LeagueType league, CarModel[] car_model, PaintkitMode mode)
        {
            for (int ab_idx_in_list = 0; ab_idx_in_list < m_opened_asset_idxs.Count; ++ab_idx_in_list)
            {
                int asset_bundle_idx = m_opened_asset_idxs[ab_idx_in_list];
                string[] asset_bundle_assets = AssetBundleManager.GetAssetNamesFromBundle(get_bundle_name(asset_bundle_idx));
                for (int i = 0; i < asset_bundle_assets.Length; ++i)
                {
                    int end_of_path = asset_bundle_assets[i].LastIndexOf('/') + 1;
                    int file_extension = asset_bundle_assets[i].LastIndexOf('.');
                    string[] sub_strings = asset_bundle_assets[i].Substring(end_of_path, file_extension - end_of_path).Split(new char[] { '_' });

                    bool decal_layer = false;
                    if (sub_strings.Length == 3 && sub_strings[1].ToLower() == "dec")
                    {
                        decal_layer = true;
                    }

                    if (decal_layer)
                    {
                        int decal_set = int.Parse(sub_strings[SET_PARAM]);
                        // Outside DecalsOnly mode the dirt set is always allowed, the basic set is
                        // not, and the sponsor set only in OutfitBuilder mode.
                        bool allow_non_dirt_set = false;
                        bool allow_dirt_set = true;
                        bool valid_for_series =
                                (mode == PaintkitMode.DecalsOnly)
                                ||
                                (((decal_set == (int)PaintKitDecalSet.Set.dirt) && (allow_dirt_set))
                                    || ((decal_set == (int)PaintKitDecalSet.Set.basic) && (allow_non_dirt_set))
                                    || ((mode == PaintkitMode.OutfitBuilder) && (decal_set == (int)PaintKitDecalSet.Set.sponsor)));
                        // Multiplayer accepts every set; other modes need the series rule above or
                        // an unlock for the set number.
                        bool set_is_valid = ((mode == PaintkitMode.Multiplayer)
                            || valid_for_series
                            || (BaseSingleton<DLCUnlockManager>.Instance.IsUnlocked(UNLOCK_DECAL_SETS, decal_set.ToString())));
                        if (set_is_valid)
                        {
                            if (!m_available_decal_sets.Contains(decal_set))
                            {
                                m_available_decal_sets.Add(decal_set);
                            }

                            PaintKitSpriteChooserData icon_sprite_chooser = new PaintKitSpriteChooserData();
                            // The icon's key uses the bundle that was opened and the index from
                            // the third name part, which the lookups later match exactly.
                            icon_sprite_chooser.sfd = new SpriteFinderData(asset_bundle_idx, decal_set, int.Parse(sub_strings[DECAL_IDX_IN_SET_PARAM]));
                            AssetBundleRequest req = AssetBundleManager.GetAssetFromBundleAsync<Sprite>(get_bundle_name(asset_bundle_idx), asset_bundle_assets[i]);
                            yield return req;
                            icon_sprite_chooser.sprite = req.asset as Sprite;
                            m_decal_icon_list.Add(icon_sprite_chooser);
                        }
                    }
                }

            }
        }
        /// <summary>
        /// Counts icons of one set across all opened bundles; GenerateRandomPaintjobs uses the
        /// count as the range of random dirt decal indices.
        /// </summary>
        private int get_total_decals_in_set(int set_to_match)
        {
            int count = 0;
            for (int i = 0; i < m_decal_icon_list.Count; ++i)
            {
                if (m_decal_icon_list[i].sfd.set == set_to_match)
                {
                    ++count;
                }
            }
            return count;
        }
        public int GetTotalDecalsInSet()
        {
            // Uses the same cursor as GetCurrentDecalSet, so an empty set list throws here as
            // well.
            return get_total_decals_in_set(m_available_decal_sets[m_current_decal_set_idx]);
        }
        /// <summary>
        /// Matches set and index only, not the bundle, returning the first hit or null.
        /// </summary>
        public PaintKitSpriteChooserData GetDecalFromCurrentSet(int decal_idx)
        {
            int set = m_available_decal_sets[m_current_decal_set_idx];
            for (int i = 0; i < m_decal_icon_list.Count; ++i)
            {
                if (m_decal_icon_list[i].sfd.set == set && m_decal_icon_list[i].sfd.idx_in_set == decal_idx)
                {
                    return m_decal_icon_list[i];
                }
            }
            return null;
        }

        public int GetTotalPinstripes()
        {
            return m_pinstripes.Count;
        }

        /// <summary>
        /// Returns a new key built from the table entry; an index outside m_pinstripes throws.
        /// </summary>
        public SpriteFinderData GetPinstripeSpriteFinder(int index)
        {
            SpriteFinderData result = new SpriteFinderData();
            result.Set(m_pinstripes[index]);
            return result;
        }

        /// <summary>
        /// Returns the live list, which clean_up_car_tables empties and whose sprites it destroys,
        /// so callers must not keep it across a disable.
        /// </summary>
        public List<PaintKitSpriteChooserData> GetDecalIconList()
        {
            return m_decal_icon_list;
        }

        /// <summary>
        /// Requires an exact match on bundle, set and index; null or cleared keys return null
        /// without searching.
        /// </summary>
        public Sprite GetDecalIconFromLoadedList(SpriteFinderData data_we_want)
        {
            if (data_we_want == null || data_we_want.asset_bundle_idx == -1)
            {
                return null;
            }
            for (int i = 0; i < m_decal_icon_list.Count; ++i)
            {
                if ((m_decal_icon_list[i].sfd.asset_bundle_idx == data_we_want.asset_bundle_idx)
                    && (m_decal_icon_list[i].sfd.set == data_we_want.set)
                    && (m_decal_icon_list[i].sfd.idx_in_set == data_we_want.idx_in_set))
                {
                    return m_decal_icon_list[i].sprite;
                }
            }
            return null;
        }

        /// <summary>
        /// The first layer matching the definition's model and league plus all three key fields
        /// wins; null keys and misses return -1.
        /// </summary>
        private int FindLayerIdx(PaintKitDefinition pkd, List<CAR_LAYER_DETAILS> list_to_search, SpriteFinderData data_we_want)
        {
            if (data_we_want == null)
            {
                return -1;
            }
            for (int i = 0; i < list_to_search.Count; ++i)
            {
                if (list_to_search[i].car_model == pkd.model
                    && list_to_search[i].league == pkd.league
                    && list_to_search[i].idx_in_set == data_we_want.idx_in_set
                    && list_to_search[i].set == data_we_want.set
                    && list_to_search[i].asset_bundle_idx == data_we_want.asset_bundle_idx)
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Null and cleared keys return -1 before any search.
        /// </summary>
        public int FindPinstripeSpriteIdx(PaintKitDefinition pkd, SpriteFinderData sprite_finder)
        {
            if (sprite_finder == null)
            {
                return -1;
            }
            if (sprite_finder.asset_bundle_idx == -1)
            {
                return -1;
            }

            return FindLayerIdx(pkd, m_pinstripes, sprite_finder);
        }


        /// <summary>
        /// Layers 0, 1 and 2 map to colors_in_layer1 to 3; an out-of-range pinstripe or layer
        /// reports 0, which set_pinstriping treats like a single-color layer.
        /// </summary>
        public int GetColorLayersOfPinstripe(int pinstripe_we_want, int layer)
        {
            if (pinstripe_we_want < 0 || pinstripe_we_want >= m_pinstripes.Count)
            {
                return 0;
            }
            if (layer == 0)
            {
                return m_pinstripes[pinstripe_we_want].colors_in_layer1;
            }
            else if (layer == 1)
            {
                return m_pinstripes[pinstripe_we_want].colors_in_layer2;
            }
            else if (layer == 2)
            {
                return m_pinstripes[pinstripe_we_want].colors_in_layer3;
            }

            return 0;
        }

        /// <summary>
        /// Returns null when the loaded asset is not of type T.
        /// </summary>
        private T get_abr_value<T>(AssetBundleRequest abr) where T : class
        {
            return abr.asset as T;
        }

        /// <summary>
        /// Returns the first base layer whose league and model match the definition, or null when
        /// the base-layer table has none.
        /// </summary>
        public Sprite GetPrimarySprite(PaintKitDefinition pkd)
        {
            for (int i = 0; i < m_base_layers.Count; ++i)
            {
                if (m_base_layers[i].league == pkd.league && m_base_layers[i].car_model == pkd.model)
                {
                    return m_base_layers[i].graphic;
                }
            }

            bool found_league = false;
            for (int i = 0; i < m_base_layers.Count; ++i)
            {
                if (m_base_layers[i].league == pkd.league)
                {
                    found_league = true;
                }
            }

            return null;
        }

        /// <summary>
        /// Builds and decals the car, allocates an RGB24 texture the size of the live target, and
        /// waits a frame plus the end of the next one so the scene changes are rendered before
        /// capture. The final yield hands the texture to the caller, which owns and must destroy
        /// it.
        /// </summary>
        public IEnumerator CreateMultiplayerPaintKitCar(PaintKitDefinition paint_kit_def)
        {
            BuildCarTexture(paint_kit_def);
            UpdateAllDecals(paint_kit_def);

            int car_w = m_car_cam.targetTexture.width;
            int car_h = m_car_cam.targetTexture.height;
            Texture2D car_tex = new Texture2D(car_w, car_h, TextureFormat.RGB24, true);
            yield return null;

            yield return new WaitForEndOfFrame();

            capture_target_into_texture(m_car_cam, car_tex);
            yield return car_tex;
        }

        /// <summary>
        /// Same sequence for the number camera, but RGBA32 so the number keeps its transparency.
        /// </summary>
        public IEnumerator CreateMultiplayerCarNumberTexture(PaintKitDefinition paint_kit_def)
        {
            BuildCarTexture(paint_kit_def);
            UpdateAllDecals(paint_kit_def);

            int carnumber_w = m_car_number_cam.targetTexture.width;
            int carnumber_h = m_car_number_cam.targetTexture.height;
            Texture2D car_number_tex = new Texture2D(carnumber_w, carnumber_h, TextureFormat.RGBA32, true);
            yield return null;

            yield return new WaitForEndOfFrame();

            capture_target_into_texture(m_car_number_cam, car_number_tex);
            yield return car_number_tex;
        }

        /// <summary>
        /// Rebuilds the whole outfit before capturing only the body camera; the hat version repeats
        /// the build for its own camera.
        /// </summary>
        private IEnumerator create_outfit_texture(OutfitDefinition outfit_def)
        {
            BuildOutfitTexture(outfit_def);

            int outfit_w = m_outfit_cam.targetTexture.width;
            int outfit_h = m_outfit_cam.targetTexture.height;
            Texture2D outfit_texture = new Texture2D(outfit_w, outfit_h, TextureFormat.RGB24, true);
            yield return null;

            yield return new WaitForEndOfFrame();

            capture_target_into_texture(m_outfit_cam, outfit_texture);
            yield return outfit_texture;
        }
        private IEnumerator create_hat_texture(OutfitDefinition outfit_def)
        {
            BuildOutfitTexture(outfit_def);

            int hat_w = m_hat_cam.targetTexture.width;
            int hat_h = m_hat_cam.targetTexture.height;
            Texture2D hat_texture = new Texture2D(hat_w, hat_h, TextureFormat.RGB24, true);
            yield return null;

            yield return new WaitForEndOfFrame();

            capture_target_into_texture(m_hat_cam, hat_texture);
            yield return hat_texture;
        }

        /// <summary>
        /// Each position swaps with a random position strictly after it (Next(i + 1, Length)), so
        /// no element stays where it was; a two-element array is always swapped.
        /// </summary>
        private static void shuffle_array<T>(T[] array, System.Random rand)
        {
            if (array.Length <= 1)
            {
                return;
            }

            for (int i = 0; i < array.Length - 1; ++i)
            {
                int index = rand.Next(i + 1, array.Length);
                T tmp = array[i];
                array[i] = array[index];
                array[index] = tmp;
            }
        }

        /// <summary>
        /// Returns a shared element, not a copy; an empty array makes Next(0, 0) return 0 and the
        /// index throws.
        /// </summary>
        private static T random_from_array<T>(T[] arr, System.Random rand)
        {
            return arr[rand.Next(0, arr.Length)];
        }

        // This function should only be called via yield return. It invokes the paintkit streamer,
        // encodes the result as PNG, and writes the results to a file at the given path.
        private static IEnumerator generate_and_save_texture(IEnumerator generator, string file)
        {
            // The generator must end by handing over a texture that nothing else keeps, since it
            // is PNG-encoded, written to file and destroyed here; File.WriteAllBytes overwrites an
            // existing file.
            var productive_op = new ProductiveCoroutine<Texture2D>(generator);
            yield return productive_op;
            var texture = productive_op.Value();

            var bytes = texture.EncodeToPNG();
            File.WriteAllBytes(file, bytes);

            Destroy(texture);
        }

        /// <summary>
        /// Renders count car paintjobs and car numbers in Singleplayer mode, then reopens the kit
        /// in OutfitBuilder mode for the same count of outfits and hats. Paintjob i and outfit i
        /// share palette i and decal pool i, so matching files look alike; every PNG is named with
        /// its index, e.g. "paintjob0.png".
        /// </summary>
        public IEnumerator GenerateRandomPaintjobs(string path, LeagueType league, int count)
        {
            string paintjob_file_base = Path.Combine(path, "paintjob");
            string carnumber_file_base = Path.Combine(path, "carnumber");
            string outfit_file_base = Path.Combine(path, "outfit");
            string hat_file_base = Path.Combine(path, "hat");

            var model = CarModel.FORD;

            var rand = new System.Random();
            yield return EnablePaintKit(league, new[] { model }, PaintkitMode.Singleplayer);

            // Each paintjob gets its own shuffled car number.

            DORNEMEXColorPickerColor[][] palettes = new DORNEMEXColorPickerColor[count][];
            // Eight candidate dirt decals per paintjob, shared by the car and the outfit of the
            // same index.
            SpriteFinderData[][] common_decals = new SpriteFinderData[count][];

            var car_numbers = BaseSingleton<GameDataManager>.Instance.careerCarNumberList;
            // Indices are shuffled once and paintjob i takes position i % Count, so numbers repeat
            // only after every one has been used; with 40 numbers, paintjob 45 reuses the number
            // of paintjob 5.
            int[] car_number_indices = new int[car_numbers.Count];
            for (int i = 0; i < car_number_indices.Length; ++i)
            {
                car_number_indices[i] = i;
            }
            shuffle_array(car_number_indices, rand);

            // Decal indices are drawn from 0 to the count of loaded dirt decals minus one.
            int decal_set_size = get_total_decals_in_set((int)PaintKitDecalSet.Set.dirt);

            for (int i = 0; i < count; ++i)
            {
                palettes[i] = random_from_array(g_approved_color_palettes, rand);

                common_decals[i] = new SpriteFinderData[8];
                for (int d = 0; d < common_decals[i].Length; ++d)
                {
                    var decal_idx = rand.Next(0, decal_set_size);
                    common_decals[i][d] = new SpriteFinderData((int)AssetBundleOffsets.DECAL_DIRT, (int)PaintKitDecalSet.Set.dirt, decal_idx);
                }
            }

            for (int i = 0; i < count; ++i)
            {
                var pkdef = new PaintKitDefinition(model, league);

                int pinstripe_count = GetTotalPinstripes();
                int pinstripe_assetbundle = (int)AssetBundleOffsets.ORIGINAL_SERIES + (int)league;
                // Next(1, count + 1) gives idx_in_set from 1 to the pinstripe count, e.g. 1 to 4
                // with four pinstripes, always in set 0 of the league's series bundle.
                pkdef.pinstripe = new SpriteFinderData(pinstripe_assetbundle, 0, rand.Next(1, pinstripe_count + 1));

                pkdef.wrap_color = new DORNEMEXColorPickerColor(0, 0, PaletteType.Car, false);

                var car_number_colors = random_from_array(g_approved_car_number_colors, rand);
                pkdef.car_number_fill_color = car_number_colors[0];
                pkdef.car_number_outline_color = car_number_colors[1];
                pkdef.car_number_accent_color = car_number_colors[2];

                // For every paint kit definition, assign the 4 colors in the palette randomly to the base
                // and pinstripes.

                var palette = palettes[i];
                // Shuffling the shared palette row in place randomizes which of its four colors
                // becomes the base and which the three pinstripes; each gradient end equals its
                // start.
                shuffle_array(palette, rand);

                pkdef.base_color = palette[0];
                pkdef.pinstripe1_start = palette[1];
                pkdef.pinstripe2_start = palette[2];
                pkdef.pinstripe3_start = palette[3];
                pkdef.pinstripe1_end = pkdef.pinstripe1_start;
                pkdef.pinstripe2_end = pkdef.pinstripe2_start;
                pkdef.pinstripe3_end = pkdef.pinstripe3_start;

                pkdef.car_number = car_numbers[car_number_indices[i % car_numbers.Count]].id;
                for (int d = 0; d < pkdef.decals.Length; ++d)
                {
                    // Each of the five car spots draws from the eight candidates with replacement,
                    // so a decal can appear more than once.
                    pkdef.decals[d] = random_from_array(common_decals[i], rand);
                }

                string paintjob_file = $"{paintjob_file_base}{i}.png";
                yield return generate_and_save_texture(CreateMultiplayerPaintKitCar(pkdef), paintjob_file);

                string carnumber_file = $"{carnumber_file_base}{i}.png";
                yield return generate_and_save_texture(CreateMultiplayerCarNumberTexture(pkdef), carnumber_file);

            }

            // The car tables are not needed for outfits, so the kit is disabled and re-enabled
            // with an empty model list.
            yield return DisablePaintKit();
            yield return EnablePaintKit(league, new CarModel[0] /* carmodel not important for outfits */, PaintkitMode.OutfitBuilder);

            for (int i = 0; i < count; ++i)
            {
                var outfitdef = new OutfitDefinition();
                outfitdef.outfit_pinstripe_idx = rand.Next(0, GetOutfitStyleCount());
                outfitdef.outfit_hat_pinstripe_idx = rand.Next(0, GetHatStyleCount());

                for (int d = 0; d < outfitdef.decals.Length; ++d)
                {
                    outfitdef.decals[d] = random_from_array(common_decals[i], rand);
                }

                // Two more in-place shuffles pick the body and then the hat pinstripe colors from
                // positions 1 to 3 of the same palette; position 0 goes unused for outfits.
                var palette = palettes[i];
                shuffle_array(palette, rand);

                outfitdef.pinstripe1_start = palette[1];
                outfitdef.pinstripe2_start = palette[2];
                outfitdef.pinstripe3_start = palette[3];

                shuffle_array(palette, rand);
                outfitdef.hat_pinstripe1_start = palette[1];
                outfitdef.hat_pinstripe2_start = palette[2];
                outfitdef.hat_pinstripe3_start = palette[3];


                string outfit_file = $"{outfit_file_base}{i}.png";
                yield return generate_and_save_texture(create_outfit_texture(outfitdef), outfit_file);

                string hat_file = $"{hat_file_base}{i}.png";
                yield return generate_and_save_texture(create_hat_texture(outfitdef), hat_file);
            }

            yield return DisablePaintKit();
        }


        /// <summary>
        /// Only decides which appearance id the save and cache-load paths invalidate.
        /// </summary>
        bool m_career_mode_on;
        public void SwitchToCareerMode(bool career_mode_on)
        {
            m_career_mode_on = career_mode_on;
        }

        public bool IsInCareerMode()
        {
            return m_career_mode_on;
        }


        /// <summary>
        /// Rebuilds a texture from raw cache bytes, so res and format must match what was saved:
        /// DXT5 when transparency is kept, DXT1 otherwise. Missing or unreadable files and data the
        /// texture rejects all return null, and a partly built texture is destroyed first.
        /// </summary>
        public Texture2D load_file_from_cache(string filename, Vector2Int res, LeagueType league, PaintkitMode mode, bool uses_transparency)
        {
            if (filename == null || !does_file_exist_in_cache(filename))
            {
                return null;
            }

            byte[] raw_bytes = load_file_from_cache(filename);
            if (raw_bytes == null)
            {
                return null;
            }

            Texture2D result = null;
            TextureFormat texture_format = uses_transparency ? TextureFormat.DXT5 : TextureFormat.DXT1;

            try
            {
                result = new Texture2D(res.x, res.y, texture_format, true);
                result.LoadRawTextureData(raw_bytes);
                result.Apply();
            }
            catch (Exception)
            {
                // A failed load will return null which should cause a reload attempt.
                if (result != null)
                {
                    Destroy(result);
                    result = null;
                }
            }

            return result;
        }

        /// <summary>
        /// Both car and number files are named from the hash of the saved definition and the mode,
        /// and only when both load are the league's slots replaced, destroying their previous
        /// textures. On partial success the texture that did load is destroyed, so nothing
        /// half-updated is left.
        /// </summary>
        public bool LoadCachedPaintKitTexture(LeagueType league, PaintkitMode mode)
        {
            PaintKitDefinition saved_paint_kit_def = GSProxy.playerState.GetPaintKitDefinition(league);

            byte[] our_hash = MD5HashCalculator.CalcHash(saved_paint_kit_def);
            string paint_filename = get_paintjobs_cache_filename(our_hash, mode);
            string carnumber_filename = get_carnumber_cache_filename(our_hash, mode);

            Vector2Int car_res = get_default_car_texture_resolution(league, mode);
            Texture2D car_texture = load_file_from_cache(paint_filename, car_res, league, mode, false );

            Vector2Int num_res = get_car_number_res();
            Texture2D carnum_texture = load_file_from_cache(carnumber_filename, num_res, league, mode, true);

            bool loaded = car_texture != null && carnum_texture != null;
            if (loaded)
            {
                invalidate_car_appearance(league, m_career_mode_on);

                if (m_car_textures[(int)league] != null)
                {
                    Destroy(m_car_textures[(int)league]);
                }
                m_car_textures[(int)league] = car_texture;

                if (m_carnumber_textures[(int)league] != null)
                {
                    Destroy(m_carnumber_textures[(int)league].texture);
                    Destroy(m_carnumber_textures[(int)league]);
                }
                // The sprite covers the whole texture with a centred pivot, the same shape
                // SaveCarNumberTargetTexture creates.
                m_carnumber_textures[(int)league] = Sprite.Create(carnum_texture, new Rect(0, 0, carnum_texture.width, carnum_texture.height), new Vector2(0.5f, 0.5f));
            }
            else if (car_texture != null)
            {
                Destroy(car_texture);
            }
            else if (carnum_texture != null)
            {
                Destroy(carnum_texture);
            }

            return loaded;
        }

        /// <summary>
        /// The cache is tried first; on a miss the saved definition is rebuilt, rendered and
        /// written back to the cache through the two save coroutines.
        /// </summary>
        public IEnumerator LoadSavedPaintKits(LeagueType league, PaintkitMode mode)
        {
            if (!LoadCachedPaintKitTexture(league, mode))
            {
                PaintKitDefinition saved_paint_kit_def = GSProxy.playerState.GetPaintKitDefinition(league);
                BuildCarTexture(saved_paint_kit_def);

                // Decals are applied one frame after the base build, once the new decal set has
                // been activated.
                yield return null;

                UpdateAllDecals(saved_paint_kit_def);

                // The car number needs two frames to render properly.
                yield return null;
                yield return null;
                // Waiting for the end of the frame lets rendering finish before the save
                // coroutines read the targets.
                yield return new WaitForEndOfFrame();
                yield return SaveCarPaintKitCamTargetTexture(saved_paint_kit_def);
                yield return SaveCarNumberTargetTexture(saved_paint_kit_def);
            }
        }

        /// <summary>
        /// Both outfit and hat files must exist, and each is loaded as a 4096 by 2048 DXT1 texture
        /// that replaces and destroys the previous one. Any failure returns false straight away, so
        /// a failure on the hat leaves the newly loaded outfit texture in place.
        /// </summary>
        public bool LoadCachedOutfitTexture(OutfitDefinition outfit_def, PaintkitMode mode)
        {
            byte[] our_hash = MD5HashCalculator.CalcHash(outfit_def);

            string outfit_filename = get_outfit_cache_filename("outfit", our_hash, mode);
            string hat_filename = get_outfit_cache_filename("hat", our_hash, mode);

            if (outfit_filename == null || !does_file_exist_in_cache(outfit_filename))
            {
                return false;
            }
            if (hat_filename == null || !does_file_exist_in_cache(hat_filename))
            {
                return false;
            }

            byte[] outfit_raw_bytes = load_file_from_cache(outfit_filename);
            if (outfit_raw_bytes == null)
            {
                return false;
            }

            try
            {
                if (m_outfit_texture != null)
                {
                    Destroy(m_outfit_texture);
                }
                m_outfit_texture = new Texture2D(OUTFIT_DIM_X, OUTFIT_DIM_Y, TextureFormat.DXT1, true);
                m_outfit_texture.LoadRawTextureData(outfit_raw_bytes);
                m_outfit_texture.Apply();
            }
            catch (Exception)
            {
                return false;
            }

            byte[] hat_raw_bytes = load_file_from_cache(hat_filename);
            if (hat_raw_bytes == null)
            {
                return false;
            }

            try
            {
                if (m_hat_texture != null)
                {
                    Destroy(m_hat_texture);
                }
                m_hat_texture = new Texture2D(OUTFIT_DIM_X, OUTFIT_DIM_Y, TextureFormat.DXT1, true);
                m_hat_texture.LoadRawTextureData(hat_raw_bytes);
                m_hat_texture.Apply();
            }
            catch (Exception)
            {
                return false;
            }


            return true;
        }

        /// <summary>
        /// Uses the career character's outfit when a valid one exists, otherwise the default
        /// outfit, then renders and caches it only on a cache miss.
        /// </summary>
        public IEnumerator LoadSavedOutfit(PaintkitMode mode)
        {
            OutfitDefinition outfit_def;
            if (GameState.CareerCharacterState.IsValid())
            {
                CharacterManager.CharacterState saved_cs = GameState.CareerCharacterState.GetCharacterState();
                outfit_def = new OutfitDefinition(saved_cs);
            }
            else
            {
                outfit_def = new OutfitDefinition();
            }
            if (!LoadCachedOutfitTexture(outfit_def, mode))
            {
                BuildOutfitTexture(outfit_def);

                yield return null;
                yield return new WaitForEndOfFrame();
                yield return SaveOutfitCamTargetTexture(outfit_def);
            }
        }


        /// <summary>
        /// The flip applies only when enabled and SystemInfo.graphicsUVStartsAtTop is true;
        /// otherwise the scale resets to one.
        /// </summary>
        private void set_upside_down_rendertexture_correction_enabled(bool enable)
        {
            bool need_correction = enable && SystemInfo.graphicsUVStartsAtTop;
            m_root_node_xform.localScale = need_correction ? new Vector3(1.0f, -1.0f, 1.0f) : Vector3.one;
        }

        // Renders the camera and reads its render target back into a normal texture
        private void capture_target_into_texture(Camera cam, Texture2D tex)
        {
            // In headless runs the texture is left unfilled. The flip is switched off for this one
            // render so ReadPixels reads upright pixels, and afterwards it is switched back on and
            // the camera rendered again so the live target shows its usual flipped image.
            if (Policy.IsHeadless())
            {
                return;
            }

            set_upside_down_rendertexture_correction_enabled(false);
            cam.Render();

            RenderTexture prev_active = RenderTexture.active;
            RenderTexture.active = cam.targetTexture;
            // ReadPixels copies from RenderTexture.active, so the camera target is made active and
            // the previous one restored afterwards.
            tex.ReadPixels(new Rect(0, 0, tex.width, tex.height), 0, 0);
            tex.Apply();

            RenderTexture.active = prev_active;
            set_upside_down_rendertexture_correction_enabled(true);
            cam.Render();
        }

        // This function needs to
        // (1) Render out the car texture
        // (2) Convert the car texture into a Texture2D
        // (3) Store out the car texture and save it to the cache
        public IEnumerator SaveCarPaintKitCamTargetTexture(PaintKitDefinition pkd)
        {
            // Appearance caches are invalidated before the slot changes, and the league's previous
            // texture is destroyed before the new RGB24 texture replaces it.
            int league_slot = (int)pkd.league;
            // invalidate any cached results depending on the car texture
            invalidate_car_appearance(pkd.league, m_career_mode_on);


            if (m_car_textures[league_slot] != null)
            {
                Destroy(m_car_textures[league_slot]);
            }
            yield return null;

            int car_w = m_car_cam.targetTexture.width;
            int car_h = m_car_cam.targetTexture.height;
            m_car_textures[league_slot] = new Texture2D(car_w, car_h, TextureFormat.RGB24, true);

            capture_target_into_texture(m_car_cam, m_car_textures[league_slot]);
            yield return null;

            // The hash is taken from the definition passed in, which must equal what was rendered
            // for the cache name to match later loads.
            byte[] our_hash = MD5HashCalculator.CalcHash(pkd);
            string filename = get_paintjobs_cache_filename(our_hash, m_mode);

            // Compressing before GetRawTextureData means the cache holds compressed bytes; the
            // RGB24 texture compresses to DXT1, the format load_file_from_cache uses for
            // non-transparent files.
            m_car_textures[league_slot].Compress(true);
            yield return null;

            // A null filename means no temporary storage, and the texture is kept without caching.
            if (filename != null)
            {
                byte[] raw_bytes = m_car_textures[league_slot].GetRawTextureData();
                yield return null;

                save_to_cache(filename, raw_bytes);
                yield return null;
            }
        }

        // This function needs to:
        // (1) Render out the car number to a rendertexture
        // (2) Convert the render-texture to a Sprite
        // (3) Store out the Sprite for other objects to use
        public IEnumerator SaveCarNumberTargetTexture(PaintKitDefinition pkd)
        {
            // Same pipeline as the car save, but with an RGBA32 texture that compresses to DXT5 to
            // match the transparent load path; the sprite is created only at the end, so the slot
            // stays empty while saving runs.
            int league_slot = (int)pkd.league;
            // invalidate any cached state depending on the car texture
            invalidate_car_appearance(pkd.league, m_career_mode_on);


            if (m_carnumber_textures[league_slot] != null)
            {
                Destroy(m_carnumber_textures[league_slot].texture);
                Destroy(m_carnumber_textures[league_slot]);
            }
            yield return null;

            int carnumber_w = m_car_number_cam.targetTexture.width;
            int carnumber_h = m_car_number_cam.targetTexture.height;

            Texture2D carnumberTexture = new Texture2D(carnumber_w, carnumber_h, TextureFormat.RGBA32, true);

            capture_target_into_texture(m_car_number_cam, carnumberTexture);
            yield return null;

            byte[] our_hash = MD5HashCalculator.CalcHash(pkd);
            string filename = get_carnumber_cache_filename(our_hash, m_mode);

            carnumberTexture.Compress(true);
            yield return null;

            if (filename != null)
            {
                byte[] raw_bytes = carnumberTexture.GetRawTextureData();
                yield return null;

                save_to_cache(filename, raw_bytes);
                yield return null;
            }

            m_carnumber_textures[league_slot] = Sprite.Create(carnumberTexture, new Rect(0, 0, carnumberTexture.width, carnumberTexture.height), new Vector2(0.5f, 0.5f));
        }

        //                          !! OUTFIT BUILDER !!

        public IEnumerator SaveOutfitCamTargetTexture(OutfitDefinition okd)
        {
            // Runs without yielding: both targets are captured, compressed to DXT1 as the cache
            // loader expects, and written under the outfit hash. Previous outfit and hat textures
            // are destroyed first.
            if (m_outfit_texture != null)
            {
                Destroy(m_outfit_texture);
            }

            int outfit_w = m_outfit_cam.targetTexture.width;
            int outfit_h = m_outfit_cam.targetTexture.height;

            m_outfit_texture = new Texture2D(outfit_w, outfit_h, TextureFormat.RGB24, true);

            if (m_hat_texture != null)
            {
                Destroy(m_hat_texture);
            }

            int hat_w = m_hat_cam.targetTexture.width;
            int hat_h = m_hat_cam.targetTexture.height;

            m_hat_texture = new Texture2D(hat_w, hat_h, TextureFormat.RGB24, true);


            // capture the outfit and the hat
            capture_target_into_texture(m_outfit_cam, m_outfit_texture);
            capture_target_into_texture(m_hat_cam, m_hat_texture);

            byte[] our_hash = MD5HashCalculator.CalcHash(okd);

            string outfit_filename = get_outfit_cache_filename("outfit", our_hash, m_mode);
            string hat_filename = get_outfit_cache_filename("hat", our_hash, m_mode);

            m_outfit_texture.Compress(true);
            m_hat_texture.Compress(true);

            if (outfit_filename != null)
            {
                byte[] raw_bytes = m_outfit_texture.GetRawTextureData();
                save_to_cache(outfit_filename, raw_bytes);
            }

            if (hat_filename != null)
            {
                byte[] raw_bytes = m_hat_texture.GetRawTextureData();
                save_to_cache(hat_filename, raw_bytes);
            }
            yield break;
        }

        /// <summary>
        /// MAX is ignored; m_desired_car_decal_set must have been chosen by BuildCarTexture.
        /// </summary>
        public void SetOneCarDecal(DecalCarGraphicGroups group,
                                     SpriteFinderData decal_sfd)
        {
            if (group != DecalCarGraphicGroups.MAX)
            {
                set_sprites_in_decal(m_desired_car_decal_set.GetMaterial(group), decal_sfd);
            }
        }

        public void SetOneOutfitDecal(DecalOutfitGraphicGroups group,
                                        SpriteFinderData decal_sfd)
        {
            if (group != DecalOutfitGraphicGroups.MAX)
            {
                set_sprites_in_decal(m_desired_outfit_decal_set.GetMaterial(group), decal_sfd);
            }
        }

        /// <summary>
        /// Finds the decal's texture in the icon list by exact key. Null, cleared or missing decals
        /// put the invisible texture on the material instead, so a previous decal never stays
        /// visible.
        /// </summary>
        private void set_sprites_in_decal(Material decal_mat,
                                           SpriteFinderData decal)
        {
            Texture t = null;
            if (decal != null && decal.asset_bundle_idx >= 0)
            {
                for (int i = 0; i < m_decal_icon_list.Count; ++i)
                {
                    if (m_decal_icon_list[i].sfd.asset_bundle_idx == decal.asset_bundle_idx
                        && m_decal_icon_list[i].sfd.idx_in_set == decal.idx_in_set
                        && m_decal_icon_list[i].sfd.set == decal.set
                        )
                    {
                        t = m_decal_icon_list[i].sprite.texture;
                        break;
                    }
                }
            }

            if (t != null)
            {
                m_texture_swapper.SetTexture(decal_mat.name, t);
            }
            else
            {
                m_texture_swapper.SetTexture(decal_mat.name, m_invisible_texture.texture);
            }

        }



        /// <summary>
        /// Walks every enum value except MAX, so each car decal group gets the definition's decal
        /// at the same index, blank slots included.
        /// </summary>
        private void set_decals(PaintKitDefinition pkd)
        {
            var decals = pkd.decals;
            foreach (DecalCarGraphicGroups enum_as_idx in System.Enum.GetValues(typeof(DecalCarGraphicGroups)))
            {
                if (enum_as_idx != DecalCarGraphicGroups.MAX)
                {
                    set_sprites_in_decal(m_desired_car_decal_set.GetMaterial(enum_as_idx), decals[(int)enum_as_idx]);
                }
            }
        }


        // Only called after a validated definition
        private Sprite find_car_layer_detail_texture(PaintKitDefinition pkd, List<CAR_LAYER_DETAILS> car_layers,
                                                     SpriteFinderData finder_data)
        {
            // Returns null when no layer matches, and the caller then uses the invisible texture.
            int layer_idx = FindLayerIdx(pkd, car_layers, finder_data);
            if (layer_idx >= 0)
            {
                return car_layers[layer_idx].graphic;
            }

            return null;
        }

        /// <summary>
        /// The pinstripe texture comes from the layer table, or the invisible texture when missing.
        /// A gradient end color is used only for layers whose name carried the digit 2, e.g.
        /// colors_in_layer1 of 2 uses pinstripe1_end, any other value gives black, and an unknown
        /// pinstripe gives black on all three.
        /// </summary>
        private void set_pinstriping(PaintKitDefinition pkd)
        {
            SpriteFinderData sfd_for_pinstripe = pkd.pinstripe;

            Color pinstripe_start = pkd.pinstripe1_start.GetColorBase();
            Color pinstripe_end = pkd.pinstripe1_end.GetColorBase();
            Color pinstripe2_start = pkd.pinstripe2_start.GetColorBase();
            Color pinstripe2_end = pkd.pinstripe2_end.GetColorBase();
            Color pinstripe3_start = pkd.pinstripe3_start.GetColorBase();
            Color pinstripe3_end = pkd.pinstripe3_end.GetColorBase();

            Sprite sprite_for_car = find_car_layer_detail_texture(pkd, m_pinstripes, sfd_for_pinstripe);
            m_texture_swapper.SetTexture(m_pinstriping.name, sprite_for_car != null ? sprite_for_car.texture : m_invisible_texture.texture);

            bool has_pinstripe_end_2 = false;
            bool has_pinstripe2_end_2 = false;
            bool has_pinstripe3_end_2 = false;

            int pinstripe_idx = FindPinstripeSpriteIdx(pkd, sfd_for_pinstripe);
            if (pinstripe_idx >= 0)
            {
                has_pinstripe_end_2 = GetColorLayersOfPinstripe(pinstripe_idx, 0) == COLORS_IN_LAYER_2;
                has_pinstripe2_end_2 = GetColorLayersOfPinstripe(pinstripe_idx, 1) == COLORS_IN_LAYER_2;
                has_pinstripe3_end_2 = GetColorLayersOfPinstripe(pinstripe_idx, 2) == COLORS_IN_LAYER_2;
            }

            m_pinstriping_color_block.SetColor("_PaintColor1_GradientStart", pinstripe_start);
            m_pinstriping_color_block.SetColor("_PaintColor1_GradientEnd", has_pinstripe_end_2 ? pinstripe_end : Color.black);
            m_pinstriping_color_block.SetColor("_PaintColor2_GradientStart", pinstripe2_start);
            m_pinstriping_color_block.SetColor("_PaintColor2_GradientEnd", has_pinstripe2_end_2 ? pinstripe2_end : Color.black);
            m_pinstriping_color_block.SetColor("_PaintColor3_GradientStart", pinstripe3_start);
            m_pinstriping_color_block.SetColor("_PaintColor3_GradientEnd", has_pinstripe3_end_2 ? pinstripe3_end : Color.black);

            m_square_pinstriping_mesh.SetPropertyBlock(m_pinstriping_color_block);
        }

        private void set_pinstriping(OutfitDefinition pkd)
        {
            // The block exists only after EnablePaintKit outside DecalsOnly mode, so earlier calls
            // change nothing.
            if (m_pinstriping_color_block != null)
            {
                Color pinstripe_start = pkd.pinstripe1_start.GetColorBase();
                Color pinstripe2_start = pkd.pinstripe2_start.GetColorBase();
                Color pinstripe3_start = pkd.pinstripe3_start.GetColorBase();

                m_pinstriping_color_block.SetColor("_PaintColor1_GradientStart", pinstripe_start);
                m_pinstriping_color_block.SetColor("_PaintColor1_GradientEnd", Color.black);
                m_pinstriping_color_block.SetColor("_PaintColor2_GradientStart", pinstripe2_start);
                m_pinstriping_color_block.SetColor("_PaintColor2_GradientEnd", Color.black);
                m_pinstriping_color_block.SetColor("_PaintColor3_GradientStart", pinstripe3_start);
                m_pinstriping_color_block.SetColor("_PaintColor3_GradientEnd", Color.black);


                // The style indices pick sprites from the outfit scene arrays and must lie inside
                // them.
                m_texture_swapper.SetTexture(m_pinstriping.name, m_outfit_textures_script.outfit_pinstripe_sprite[pkd.outfit_pinstripe_idx].texture);
                m_texture_swapper.SetTexture(m_logos_and_detail_lines_mat.name, m_outfit_textures_script.outfit_overlay_sprite.texture);

                m_texture_swapper.SetTexture(m_hat_pinstriping.name, m_outfit_textures_script.hat_pinstripe_sprite[pkd.outfit_hat_pinstripe_idx].texture);
                m_texture_swapper.SetTexture(m_hat_overlay.name, m_outfit_textures_script.hat_overlay_sprite.texture);
                set_sprites_in_decal(m_desired_outfit_decal_set.chest, pkd.decals[(int)DecalOutfitGraphicGroups.CHEST]);
                set_sprites_in_decal(m_desired_outfit_decal_set.rshoulder, pkd.decals[(int)DecalOutfitGraphicGroups.R_SHOULDER]);
                set_sprites_in_decal(m_desired_outfit_decal_set.lshoulder, pkd.decals[(int)DecalOutfitGraphicGroups.L_SHOULDER]);
                set_sprites_in_decal(m_desired_outfit_decal_set.back, pkd.decals[(int)DecalOutfitGraphicGroups.BACK]);
                set_sprites_in_decal(m_desired_outfit_decal_set.hat, pkd.decals[(int)DecalOutfitGraphicGroups.HAT]);

                // The body mesh receives the block while it still holds the body colors.
                m_outfit_pinstriping_mesh.SetPropertyBlock(m_pinstriping_color_block);

                // Only the start colors are overwritten for the hat; the ends are still black from
                // above, then the hat mesh receives the block.
                pinstripe_start = pkd.hat_pinstripe1_start.GetColorBase();
                pinstripe2_start = pkd.hat_pinstripe2_start.GetColorBase();
                pinstripe3_start = pkd.hat_pinstripe3_start.GetColorBase();

                m_pinstriping_color_block.SetColor("_PaintColor1_GradientStart", pinstripe_start);
                m_pinstriping_color_block.SetColor("_PaintColor2_GradientStart", pinstripe2_start);
                m_pinstriping_color_block.SetColor("_PaintColor3_GradientStart", pinstripe3_start);

                m_hat_pinstriping_mesh.SetPropertyBlock(m_pinstriping_color_block);

            }
        }

        /// <summary>
        /// Unknown ids fall back to the entry at DEFAULT_CAR_NUMBER. A missing number texture
        /// returns early, leaving the previous number texture and renderer states as they were;
        /// otherwise the main number renderers are enabled and tinted, and the ones and tens
        /// renderers hidden.
        /// </summary>
        void set_numbers(CareerCarNumberId number, MaterialPropertyBlock car_number_color_block)
        {
            ICareerCarNumberInfo data = GSProxy.gameState.GetGameDataProvider().careerCarNumberList.GetById(number);
            if (data == null)
            {
                data = GSProxy.gameState.GetGameDataProvider().careerCarNumberList[DEFAULT_CAR_NUMBER];
            }
            if (data.numTexture == null)
            {
                return;
            }
            m_texture_swapper.SetTexture(m_number_pinstriping.name, data.numTexture.texture);
            for (int i = 0; i < m_desired_car_decal_set.m_number_mesh_renderers.Length; ++i)
            {
                m_desired_car_decal_set.m_number_mesh_renderers[i].gameObject.SetActive(true);
                m_desired_car_decal_set.m_number_mesh_renderers[i].SetPropertyBlock(car_number_color_block);
            }
            for (int i = 0; i < m_desired_car_decal_set.m_ones_number_mesh_renderers.Length; ++i)
            {
                m_desired_car_decal_set.m_ones_number_mesh_renderers[i].gameObject.SetActive(false);
            }
            for (int i = 0; i < m_desired_car_decal_set.m_tens_number_mesh_renderers.Length; ++i)
            {
                m_desired_car_decal_set.m_tens_number_mesh_renderers[i].gameObject.SetActive(false);
            }
        }




        /// <summary>
        /// Fixed size shared by the number camera target and the cache loader, so both agree on the
        /// raw data length.
        /// </summary>
        private static Vector2Int get_car_number_res()
        {
            return new Vector2Int(256, 128);
        }

        /// <summary>
        /// Multiplayer renders 1024 square, the other car modes 4096 square; OutfitBuilder and
        /// unknown modes give 0 by 0, as no car target is made for them.
        /// </summary>
        private static Vector2Int get_default_car_texture_resolution(LeagueType league, PaintkitMode mode)
        {
            switch (mode)
            {
                case PaintkitMode.Multiplayer:
                    return new Vector2Int(1024, 1024);
                case PaintkitMode.CareerSinglePlayer:
                    return new Vector2Int(OUTFIT_DIM_X, OUTFIT_DIM_X);
                case PaintkitMode.Singleplayer:
                    return new Vector2Int(OUTFIT_DIM_X, OUTFIT_DIM_X);
                case PaintkitMode.DecalsOnly:
                    return new Vector2Int(OUTFIT_DIM_X, OUTFIT_DIM_X);
                case PaintkitMode.OutfitBuilder:
                    return new Vector2Int(0, 0);
            }
            return new Vector2Int(0, 0);
        }

        /// <summary>
        /// A colour-only ARGB32 sRGB target with no depth buffer and no multisampling; mipmaps are
        /// generated automatically after each render, wrap mode is Repeat, and Create allocates it
        /// straight away.
        /// </summary>
        private static RenderTexture create_paintkit_rt(Vector2Int resolution)
        {
            var desc = new RenderTextureDescriptor();
            desc.dimension = UnityEngine.Rendering.TextureDimension.Tex2D;
            desc.width = resolution.x;
            desc.height = resolution.y;
            desc.depthBufferBits = 0; // no depth buffer allocated for 2D texture
            desc.volumeDepth = 1;
            desc.msaaSamples = 1;
            desc.colorFormat = RenderTextureFormat.ARGB32;
            desc.sRGB = true;
            desc.useMipMap = true;
            desc.autoGenerateMips = true;


            RenderTexture car_live_rt = new RenderTexture(desc);
            car_live_rt.wrapMode = TextureWrapMode.Repeat;
            car_live_rt.Create();
            return car_live_rt;
        }



        /// <summary>
        /// Character offsets of the color-count digits inside paint and sponsorpaint layer names,
        /// equal to the lengths of those prefixes.
        /// </summary>
        const int PARAM_OFFS_PAINT_NORMAL = 5;
        const int PARAM_OFFS_PAINT_SPONSOR = 12;
        /// <summary>
        /// Pinstripe set 0 is always unlocked, in every mode.
        /// </summary>
        const int BASIC_PINSTRIPING_SET = 0;

        /// <summary>
        /// A layer with this count blends from start to end color; with any other count
        /// set_pinstriping uses a black end.
        /// </summary>
        const int COLORS_IN_LAYER_2 = 2;
        const int COLORS_IN_LAYER_NONE = 0;

        /// <summary>
        /// Layers named "wrap" in any case are dropped.
        /// </summary>
        private static bool should_ignore_this_layer(string[] sub_strings)
        {
            if (sub_strings[LAYER_PARAM].ToLower() == "wrap") { return true; }

            return false;
        }

        /// <summary>
        /// Returns the position of a case-insensitive match in the three-name list, or -1;
        /// build_car_tables casts that position to CarModel, so the list order must match the enum
        /// values.
        /// </summary>
        private static int get_make_from_string(string car_make)
        {
            string[] all_makes = { "Ford", "Chevy", "Toyota" };
            for (int i = 0; i < all_makes.Length; ++i)
            {
                if (all_makes[i].ToLower() == car_make.ToLower())
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// An exact, case-sensitive match; anything else yields LeagueType.MAX.
        /// </summary>
        private static LeagueType get_league_from_string(string league)
        {
            switch (league)
            {
                case "cup": return LeagueType.CUP;
                case "xfin": return LeagueType.XFINITY;
                case "truck": return LeagueType.TRUCK;
                case "dirt": return LeagueType.DIRT;
            }
            return LeagueType.MAX;
        }

        /// <summary>
        /// Unknown league strings give LeagueType.MAX and so match no requested league.
        /// </summary>
        private static bool string_matches_league(string league_param, LeagueType league)
        {
            LeagueType result_league = get_league_from_string(league_param);
            return league == result_league;
        }

        /// <summary>
        /// An empty model list matches nothing, which is how outfit mode avoids car layers.
        /// </summary>
        private static bool make_matches_make_list(int make, CarModel[] car_model)
        {
            for (int i = 0; i < car_model.Length; ++i)
            {
                if (make == (int)car_model[i])
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns null when the platform has no temporary storage or the subdirectory can't be
        /// provided, and callers then skip caching. The name joins prefix, palette suffix, year
        /// string, hash and mode, e.g. hash bytes 0x0A and 0xFF add "0AFF" before the mode name and
        /// ".dat".
        /// </summary>
        private static string get_cache_filename(string subdir, string name, byte[] our_hash, PaintkitMode mode)
        {
            IPlatformTemporaryStorage store = PlatformProxy.platformFeatures.GetTemporaryStorage();
            if (store == null)
            {
                return null;
            }
            string paintjob_cache = store.GetSubdir(subdir);
            if (paintjob_cache == null)
            {
                return null;
            }

            // The version suffix forces a new file after the color list changes.
            string filename = Path.Combine(paintjob_cache, name + PAINT_KIT_PALETTE_VERSION_SUFFIX);
            GameYearManager.GameYear current_year = LazySingleton<GameYearManager>.Instance.GetCurrentYear();
            filename += GameYearManager.GetYearDisplayString(current_year);

            // Each byte becomes two uppercase hex digits, so the name changes whenever the hashed
            // definition does.
            for (int i = 0; i < our_hash.Length; ++i)
            {
                filename += $"{our_hash[i]:X2}";
            }

            filename += $"{mode}.dat";
            return filename;
        }

        private static string get_paintjobs_cache_filename(byte[] our_hash, PaintkitMode mode)
        {
            return get_cache_filename("paintjobs", "paint", our_hash, mode);
        }

        private static string get_carnumber_cache_filename(byte[] our_hash, PaintkitMode mode)
        {
            return get_cache_filename("carnumber", "carnumber", our_hash, mode);
        }

        private static string get_outfit_cache_filename(string type, byte[] our_hash, PaintkitMode mode)
        {
            return get_cache_filename("outfits", type, our_hash, mode);
        }

        /// <summary>
        /// Write failures are ignored, since a missing cache file only causes a fresh render later.
        /// </summary>
        private static void save_to_cache(string filename, byte[] data_to_save)
        {
            try
            {
                File.WriteAllBytes(filename, data_to_save);
            }
            catch (Exception)
            {
                return;
            }
        }

        private static bool does_file_exist_in_cache(string filename)
        {
            return File.Exists(filename);
        }

        /// <summary>
        /// Read failures return null, which the callers treat as a cache miss.
        /// </summary>
        private static byte[] load_file_from_cache(string filename)
        {
            try
            {
                return File.ReadAllBytes(filename);
            }
            catch (Exception)
            {
                return null;
            }
        }

    }
} // namespace DORNEMEX.UI.PaintKitTextureBuilder
