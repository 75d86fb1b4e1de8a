using System.IO;
using Newtonsoft.Json;
using UnityEngine;
using Xunit;
using DORNEMEX.CarManager;
using DORNEMEX.GameManager;
using DORNEMEX.GameState;
using DORNEMEX.Types;
using DORNEMEX.Types.Serializables;
using DORNEMEX.UI.PaintKitTextureBuilder;
using DORNEMEX.UI.Screens.Common_PaintKit;
using DORNEMEX.Utility;
using DORNEMEX.Utility.Coroutines;
using static DORNEMEX.UI.PaintKitTextureBuilder.PaintKitCarTextureBuilder;

namespace PaintKitTests
{
    // One test for each job.
    public class PaintKitJobTests : PaintKitTest
    {
        /// <summary>
        /// Outfit colours use palette indices 3 to 5 and hat colours 6 to 8, all distinct, so a
        /// mix-up between slots fails the identity checks; of the five decal slots the third is
        /// left null.
        /// </summary>
        static CharacterManager.CharacterState career_character()
        {
            return new CharacterManager.CharacterState
            {
                OutfitColor1 = new DORNEMEXColorPickerColor(3, 0, PaletteType.Outfit, true),
                OutfitColor2 = new DORNEMEXColorPickerColor(4, 0, PaletteType.Outfit, true),
                OutfitColor3 = new DORNEMEXColorPickerColor(5, 0, PaletteType.Outfit, true),
                HatColor1 = new DORNEMEXColorPickerColor(6, 0, PaletteType.Outfit, true),
                HatColor2 = new DORNEMEXColorPickerColor(7, 0, PaletteType.Outfit, true),
                HatColor3 = new DORNEMEXColorPickerColor(8, 0, PaletteType.Outfit, true),
                OutfitMatIdx = 2,
                HatMatIdx = 1,
                decals = new[] { new SpriteFinderData(1, 1, 0), new SpriteFinderData(1, 1, 1), null, new SpriteFinderData(1, 3, 4), new SpriteFinderData(1, 3, 5) }
            };
        }

        [Fact]
        public void CarPaintDesignSurvivesJsonAndCopies()
        {
            // Model, car number, base colour and decal slot 1 are moved off the XFINITY default so
            // that the JSON differs from a fresh default, showing those fields reach the text.
            PaintKitDefinition pkd = PaintKitDefinition.MakeDefault(LeagueType.XFINITY);
            pkd.model = CarModel.TOYOTA;
            pkd.car_number = BaseSingleton<GameDataManager>.Instance.careerCarNumberList[0].id;
            pkd.base_color = new DORNEMEXColorPickerColor(30, 2, PaletteType.Car, true);
            pkd.decals[1] = new SpriteFinderData(1, 2, 1);
            string json = pkd.SerializeToJSON();
            Assert.NotEqual(PaintKitDefinition.MakeDefault(LeagueType.XFINITY).SerializeToJSON(), json);

            Assert.Equal(json, PaintKitDefinition.DeserializeFromJSON(json, LeagueType.XFINITY).SerializeToJSON());

            // The copy starts from a CUP default, so matching JSON means every serialized field is
            // overwritten from the source rather than kept from its own default.
            PaintKitDefinition copy = PaintKitDefinition.MakeDefault(LeagueType.CUP);
            copy.CopyPaintKitDefinition(pkd);
            Assert.Equal(json, copy.SerializeToJSON());
            // NotSame requires a deep copy: the colour and decal objects are new, so editing the
            // copy cannot change pkd.
            Assert.NotSame(pkd.base_color, copy.base_color);
            Assert.NotSame(pkd.decals[1], copy.decals[1]);
        }

        [Fact]
        public void OutfitDesignSurvivesJsonCopiesAndComesFromTheCareerCharacter()
        {
            var od = new OutfitDefinition();
            od.outfit_pinstripe_idx = 2;
            od.pinstripe2_start = new DORNEMEXColorPickerColor(9, 0, PaletteType.Outfit, true);
            od.hat_pinstripe3_start = new DORNEMEXColorPickerColor(11, 0, PaletteType.Outfit, true);
            od.decals[0] = new SpriteFinderData(1, 1, 7);
            string json = od.SerializeToJSON();
            Assert.NotEqual(OutfitDefinition.MakeDefault().SerializeToJSON(), json);

            Assert.Equal(json, OutfitDefinition.DeserializeFromJSON(json).SerializeToJSON());

            var copy = new OutfitDefinition();
            copy.CopyPaintKitDefinition(od);
            Assert.Equal(json, copy.SerializeToJSON());
            Assert.NotSame(od.decals[0], copy.decals[0]);

            // Built from a character, the definition takes the character's objects by reference,
            // unlike the deep copy above: OutfitColor2 becomes pinstripe2_start, HatColor3 becomes
            // hat_pinstripe3_start, OutfitMatIdx 2 and HatMatIdx 1 become the outfit and hat style
            // indices, and decal slot 4 is the same object.
            CharacterManager.CharacterState cs = career_character();
            var from_character = new OutfitDefinition(cs);
            Assert.Same(cs.OutfitColor2, from_character.pinstripe2_start);
            Assert.Same(cs.HatColor3, from_character.hat_pinstripe3_start);
            Assert.Equal(2, from_character.outfit_pinstripe_idx);
            Assert.Equal(1, from_character.outfit_hat_pinstripe_idx);
            Assert.Same(cs.decals[4], from_character.decals[4]);
        }

        [Fact]
        public void EnableFillsTheTablesAndDisableEmptiesThem()
        {
            run(m_builder.EnablePaintKit(LeagueType.CUP, new[] { CarModel.FORD, CarModel.CHEVY }, PaintkitMode.Singleplayer));

            // Two car models in singleplayer give four pinstripes, two per model, as the FORD-only
            // test below finds two.
            Assert.Equal(4, m_builder.GetTotalPinstripes());
            Assert.Equal(1, m_builder.GetTotalDecalSets());
            Assert.Equal((int)PaintKitDecalSet.Set.dirt, m_builder.GetCurrentDecalSet());
            Assert.Equal(10, m_builder.GetTotalDecalsInSet());
            PaintKitDefinition pkd = PaintKitDefinition.MakeDefault(LeagueType.CUP);
            pkd.model = CarModel.CHEVY;
            // Only the enabled models' sprites are loaded: CHEVY's base is found under
            // "0_cup_chevy_base_a", while TOYOTA, not passed to EnablePaintKit, gives null.
            Assert.Equal("0_cup_chevy_base_a", m_builder.GetPrimarySprite(pkd).name);
            pkd.model = CarModel.TOYOTA;
            Assert.Null(m_builder.GetPrimarySprite(pkd));
            Assert.Equal(4096, m_builder.GetLiveCarTexture().width);
            Assert.Equal(128, m_builder.GetLiveCarNumberTexture().height);

            run(m_builder.DisablePaintKit());

            // DisablePaintKit must undo all of EnablePaintKit: counts drop to zero, the icon list
            // empties and both live textures become null.
            Assert.Equal(0, m_builder.GetTotalPinstripes());
            Assert.Equal(0, m_builder.GetTotalDecalSets());
            Assert.Empty(m_builder.GetDecalIconList());
            Assert.Null(m_builder.GetLiveCarTexture());
            Assert.Null(m_builder.GetLiveCarNumberTexture());
        }

        [Fact]
        public void DecalSetsAndDecalsCanBeBrowsed()
        {
            // DecalsOnly with all models loads four decal sets, the first of them holding three
            // decals.
            run(m_builder.EnablePaintKit(LeagueType.CUP, m_builder.AllCarModels(), PaintkitMode.DecalsOnly));

            Assert.Equal("Set 1 of 4", m_builder.GetDecalSetString());
            Assert.Equal(3, m_builder.GetTotalDecalsInSet());
            // Browsing wraps at both ends: PrevDecalSet from set 1 goes to set 4, the sponsor set
            // with five decals, and NextDecalSet from set 4 returns to set 1.
            m_builder.PrevDecalSet();
            Assert.Equal("Set 4 of 4", m_builder.GetDecalSetString());
            Assert.Equal((int)PaintKitDecalSet.Set.sponsor, m_builder.GetCurrentDecalSet());
            Assert.Equal(5, m_builder.GetTotalDecalsInSet());
            m_builder.NextDecalSet();
            Assert.Equal("Set 1 of 4", m_builder.GetDecalSetString());

            m_builder.SetCurrentDecalSet((int)PaintKitDecalSet.Set.dirt);
            // Decal sprites are named after their finder's last two numbers, so finder (1, 1, 7)
            // gives "1_dec_7" and (1, 3, 5) gives "3_dec_5"; index 10 is expected past the end of
            // the dirt set and gives null.
            PaintKitSpriteChooserData decal = m_builder.GetDecalFromCurrentSet(7);
            Assert.True(decal.sfd.IsEqual(new SpriteFinderData(1, 1, 7)));
            Assert.Equal("1_dec_7", decal.sprite.name);
            Assert.Null(m_builder.GetDecalFromCurrentSet(10));
            Assert.Equal("3_dec_5", m_builder.GetDecalIconFromLoadedList(new SpriteFinderData(1, 3, 5)).name);
            Assert.Null(m_builder.GetDecalIconFromLoadedList(new SpriteFinderData()));
        }

        [Fact]
        public void PinstripesAgreeWithTheBundleNames()
        {
            run(m_builder.EnablePaintKit(LeagueType.CUP, new[] { CarModel.FORD }, PaintkitMode.Singleplayer));
            PaintKitDefinition pkd = PaintKitDefinition.MakeDefault(LeagueType.CUP);

            Assert.Equal(2, m_builder.GetTotalPinstripes());
            // "0_cup_ford_paint121_a_1": set 0, index 1, one, two and one colours.
            var finder = new SpriteFinderData((int)AssetBundleOffsets.ORIGINAL_SERIES + (int)LeagueType.CUP, 0, 1);
            int idx = m_builder.FindPinstripeSpriteIdx(pkd, finder);
            Assert.True(m_builder.GetPinstripeSpriteFinder(idx).IsEqual(finder));
            Assert.Equal(1, m_builder.GetColorLayersOfPinstripe(idx, 0));
            Assert.Equal(2, m_builder.GetColorLayersOfPinstripe(idx, 1));
            Assert.Equal(1, m_builder.GetColorLayersOfPinstripe(idx, 2));
            Assert.Equal(0, m_builder.GetColorLayersOfPinstripe(idx, 3));
            // With two pinstripes loaded the indices are 0 and 1, so the other pinstripe, index 2
            // in set 0, sits at 1 - idx whatever the loading order: idx 0 gives 1, idx 1 gives 0.
            Assert.Equal(1 - idx, m_builder.FindPinstripeSpriteIdx(pkd, new SpriteFinderData(finder.asset_bundle_idx, 0, 2)));
            pkd.model = CarModel.CHEVY;
            Assert.Equal(-1, m_builder.FindPinstripeSpriteIdx(pkd, finder));
        }

        [Fact]
        public void BuildCarTexturePutsTheLayersAndColoursInPlace()
        {
            run(m_builder.EnablePaintKit(LeagueType.CUP, new[] { CarModel.FORD }, PaintkitMode.Multiplayer));
            PaintKitDefinition pkd = PaintKitDefinition.MakeDefault(LeagueType.CUP);

            m_builder.BuildCarTexture(pkd);
            m_builder.UpdateAllDecals(pkd);

            // The default CUP design picks the FORD base and the paint121 pinstripe at index 1,
            // and its car number resolves to entry 3 of careerCarNumberList, whose texture the
            // number material shows.
            Assert.Equal("0_cup_ford_base_a", texture_name("m_logos_and_detail_lines_mat"));
            Assert.Equal("0_cup_ford_paint121_a_1", texture_name("m_pinstriping"));
            Assert.Same(BaseSingleton<GameDataManager>.Instance.careerCarNumberList[3].numTexture.texture, field<Material>("m_number_pinstriping").mainTexture);
            // Decal sets of other models stay inactive, so only FORD's decals show on the built
            // car.
            PaintKitDecalSet set = decal_set(CarModel.FORD, LeagueType.CUP);
            Assert.True(set.gameObject.activeSelf);
            Assert.False(decal_set(CarModel.CHEVY, LeagueType.CUP).gameObject.activeSelf);
            Assert.Equal("1_dec_9", set.GetMaterial(DecalCarGraphicGroups.HOOD).mainTexture.name);
            Assert.Equal("1_dec_2", set.GetMaterial(DecalCarGraphicGroups.DECKLID).mainTexture.name);
            // Each design colour lands as its palette entry's base colour (GetColorBase) in one
            // shader property of one renderer; number renderer 2 carries the fill colour.
            Assert.Equal(pkd.base_color.GetColorBase(), color(field<MeshRenderer>("m_car_base_color"), "_Color"));
            Assert.Equal(pkd.pinstripe2_start.GetColorBase(), color(field<MeshRenderer>("m_square_pinstriping_mesh"), "_PaintColor2_GradientStart"));
            Assert.Equal(pkd.car_number_fill_color.GetColorBase(), color(set.m_number_mesh_renderers[2], "_PaintColor1_GradientStart"));
            Assert.False(set.m_tens_number_mesh_renderers[0].gameObject.activeSelf);

            // Setting one decal slot leaves the others alone: REAR_WHEEL takes "1_dec_0", a null
            // finder clears DECKLID to the "invisible" texture, and HOOD keeps "1_dec_9".
            m_builder.SetOneCarDecal(DecalCarGraphicGroups.REAR_WHEEL, new SpriteFinderData(1, 1, 0));
            m_builder.SetOneCarDecal(DecalCarGraphicGroups.DECKLID, null);

            Assert.Equal("1_dec_0", set.GetMaterial(DecalCarGraphicGroups.REAR_WHEEL).mainTexture.name);
            Assert.Equal("invisible", set.GetMaterial(DecalCarGraphicGroups.DECKLID).mainTexture.name);
            Assert.Equal("1_dec_9", set.GetMaterial(DecalCarGraphicGroups.HOOD).mainTexture.name);
            Assert.Same(field<Camera>("m_car_cam").targetTexture, m_builder.GetLiveCarTexture());
        }

        [Fact]
        public void BuildOutfitTexturePutsTheStylesDecalsAndColoursInPlace()
        {
            // OutfitBuilder needs no car models; enabling it alone makes the builder ready, with
            // three outfit and two hat styles.
            run(m_builder.EnablePaintKit(LeagueType.CUP, new CarModel[0], PaintkitMode.OutfitBuilder));
            Assert.True(m_builder.ReadyToBuildOutfit());
            Assert.Equal(3, m_builder.GetOutfitStyleCount());
            Assert.Equal(2, m_builder.GetHatStyleCount());
            var od = new OutfitDefinition();
            od.outfit_pinstripe_idx = 2;
            od.outfit_hat_pinstripe_idx = 1;
            od.pinstripe2_start = new DORNEMEXColorPickerColor(7, 0, PaletteType.Outfit, true);
            od.hat_pinstripe2_start = new DORNEMEXColorPickerColor(10, 0, PaletteType.Outfit, true);

            m_builder.BuildOutfitTexture(od);
            m_builder.SetOneOutfitDecal(DecalOutfitGraphicGroups.BACK, new SpriteFinderData(1, 1, 3));

            // Style names follow the indices set in od: outfit index 2 gives "outfit_style_2" and
            // hat index 1 gives "hat_style_1".
            Assert.Equal("outfit_style_2", texture_name("m_pinstriping"));
            Assert.Equal("outfit_overlay", texture_name("m_logos_and_detail_lines_mat"));
            Assert.Equal("hat_style_1", texture_name("m_hat_pinstriping"));
            Assert.Equal("hat_overlay", texture_name("m_hat_overlay"));
            OutfitDecalSet set = field<OutfitDecalSet[]>("m_outfit_sets")[0];
            // Chest and hat keep "3_dec_1" and "3_dec_5" from od's untouched decals, while
            // SetOneOutfitDecal replaced the back with finder (1, 1, 3), named "1_dec_3".
            Assert.Equal("3_dec_1", set.chest.mainTexture.name);
            Assert.Equal("3_dec_5", set.hat.mainTexture.name);
            Assert.Equal("1_dec_3", set.back.mainTexture.name);
            Assert.Equal(od.pinstripe2_start.GetColorBase(), color(field<MeshRenderer>("m_outfit_pinstriping_mesh"), "_PaintColor2_GradientStart"));
            Assert.Equal(od.hat_pinstripe2_start.GetColorBase(), color(field<MeshRenderer>("m_hat_pinstriping_mesh"), "_PaintColor2_GradientStart"));
            // No hat_pinstripe2_end was set in od, and the gradient end comes out black.
            Assert.Equal(Color.black, color(field<MeshRenderer>("m_hat_pinstriping_mesh"), "_PaintColor2_GradientEnd"));

            run(m_builder.DisablePaintKit());
            Assert.False(m_builder.ReadyToBuildOutfit());
        }

        [Fact]
        public void MultiplayerTexturesHaveTheTargetSizes()
        {
            run(m_builder.EnablePaintKit(LeagueType.TRUCK, m_builder.AllCarModels(), PaintkitMode.Multiplayer));
            PaintKitDefinition pkd = PaintKitDefinition.MakeDefault(LeagueType.TRUCK);
            pkd.model = CarModel.CHEVY;

            var car = new ProductiveCoroutine<Texture2D>(m_builder.CreateMultiplayerPaintKitCar(pkd));
            m_builder.StartCoroutine(car);
            var number = new ProductiveCoroutine<Texture2D>(m_builder.CreateMultiplayerCarNumberTexture(pkd));
            m_builder.StartCoroutine(number);

            // The multiplayer car is 1024 by 1024 in RGB24, without alpha, while the number
            // texture keeps alpha in RGBA32 at 256 by 128.
            Assert.Equal(new[] { 1024, 1024 }, new[] { car.Value().width, car.Value().height });
            Assert.Equal(TextureFormat.RGB24, car.Value().format);
            Assert.Equal(new[] { 256, 128 }, new[] { number.Value().width, number.Value().height });
            Assert.Equal(TextureFormat.RGBA32, number.Value().format);
        }

        [Fact]
        public void GenerateRandomPaintjobsWritesTheFourPngFiles()
        {
            // A fresh random folder keeps the final file count exact and is removed in finally
            // even when an assertion fails.
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            try
            {
                run(m_builder.GenerateRandomPaintjobs(folder, LeagueType.XFINITY, 1));

                // One job writes files suffixed 0: paint job, outfit and hat at 4096 wide, and the
                // car number at 256 by 128.
                foreach (var (file, width, height) in new[] { ("paintjob0.png", 4096, 4096), ("carnumber0.png", 256, 128), ("outfit0.png", 4096, 2048), ("hat0.png", 4096, 2048) })
                {
                    // A 0 by 0 texture is enough, since LoadImage replaces its size and format
                    // with those of the PNG.
                    var png = new Texture2D(0, 0, TextureFormat.RGBA32, false);
                    Assert.True(png.LoadImage(File.ReadAllBytes(Path.Combine(folder, file))));
                    Assert.Equal(new[] { width, height }, new[] { png.width, png.height });
                }
                Assert.Equal(4, Directory.GetFiles(folder).Length);
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void SavedCarPaintKitIsRenderedCachedAndLoadedBack()
        {
            // The cache is emptied first so that the first cache lookup must miss.
            clear_cache();
            run(m_builder.EnablePaintKit(LeagueType.CUP, m_builder.AllCarModels(), PaintkitMode.Multiplayer));
            PaintKitDefinition pkd = PaintKitDefinition.MakeDefault(LeagueType.CUP);
            pkd.model = CarModel.TOYOTA;
            // The saved design is stored under the league's key; PlayerPrefs is static and shared
            // across tests, so the key is deleted in finally.
            string key = PlayerState.PAINT_KIT_KEY_PREFIX + LeagueType.CUP;
            PlayerPrefs.SetString(key, pkd.SerializeToJSON());
            try
            {
                Assert.False(m_builder.LoadCachedPaintKitTexture(LeagueType.CUP, PaintkitMode.Multiplayer));

                run(m_builder.LoadSavedPaintKits(LeagueType.CUP, PaintkitMode.Multiplayer));

                Texture2D rendered = m_builder.GetRenderedCarTexture(LeagueType.CUP);
                Assert.Equal(1024, rendered.width);
                Assert.Equal(TextureFormat.DXT1, rendered.format);
                byte[] rendered_data = rendered.GetRawTextureData();
                Assert.Equal(TextureFormat.DXT5, m_builder.GetRenderedCarNumberSprite(LeagueType.CUP).texture.format);
                // One file each under paintjobs and carnumber shows the render was written to the
                // cache.
                Assert.Equal(1, cached_files("paintjobs"));
                Assert.Equal(1, cached_files("carnumber"));

                // A cache hit builds a new texture, not the same object, with byte-for-byte the
                // same compressed data.
                Assert.True(m_builder.LoadCachedPaintKitTexture(LeagueType.CUP, PaintkitMode.Multiplayer));
                Assert.NotSame(rendered, m_builder.GetRenderedCarTexture(LeagueType.CUP));
                Assert.Equal(rendered_data, m_builder.GetRenderedCarTexture(LeagueType.CUP).GetRawTextureData());
                Assert.Equal(256, m_builder.GetRenderedCarNumberTexture(LeagueType.CUP).width);

                // The cache is tied to the mode and to the saved design: Singleplayer misses, and
                // so does the same league once the saved model changes from TOYOTA to FORD.
                Assert.False(m_builder.LoadCachedPaintKitTexture(LeagueType.CUP, PaintkitMode.Singleplayer));
                pkd.model = CarModel.FORD;
                PlayerPrefs.SetString(key, pkd.SerializeToJSON());
                Assert.False(m_builder.LoadCachedPaintKitTexture(LeagueType.CUP, PaintkitMode.Multiplayer));
            }
            finally
            {
                PlayerPrefs.DeleteKey(key);
            }
        }

        [Fact]
        public void SavedOutfitIsRenderedCachedAndLoadedBack()
        {
            clear_cache();
            run(m_builder.EnablePaintKit(LeagueType.CUP, new CarModel[0], PaintkitMode.OutfitBuilder));
            CharacterManager.CharacterState cs = career_character();
            PlayerPrefs.SetString(CareerCharacterState.CHARACTER_KEY, JsonConvert.SerializeObject(cs));
            try
            {
                run(m_builder.LoadSavedOutfit(PaintkitMode.OutfitBuilder));

                // Outfit and hat are rendered at 4096 by 2048 and compressed to DXT1, two files in
                // the outfits cache, and the outfit uses style 2 from OutfitMatIdx 2.
                Assert.Equal(new[] { 4096, 2048 }, new[] { m_builder.GetRenderedOutfitTexture().width, m_builder.GetRenderedOutfitTexture().height });
                Assert.Equal(TextureFormat.DXT1, m_builder.GetRenderedHatTexture().format);
                Assert.Equal(2, cached_files("outfits"));
                Assert.Equal("outfit_style_2", texture_name("m_pinstriping"));

                Texture2D rendered_outfit = m_builder.GetRenderedOutfitTexture();
                Texture2D rendered_hat = m_builder.GetRenderedHatTexture();
                Assert.True(m_builder.LoadCachedOutfitTexture(new OutfitDefinition(cs), PaintkitMode.OutfitBuilder));
                Assert.Throws<System.NullReferenceException>(() => rendered_outfit.GetRawTextureData());
                Assert.Throws<System.NullReferenceException>(() => rendered_hat.GetRawTextureData());
                // A default outfit definition does not match the cached render, so the lookup
                // misses.
                Assert.False(m_builder.LoadCachedOutfitTexture(new OutfitDefinition(), PaintkitMode.OutfitBuilder));
            }
            finally
            {
                PlayerPrefs.DeleteKey(CareerCharacterState.CHARACTER_KEY);
            }
        }
    }
}
