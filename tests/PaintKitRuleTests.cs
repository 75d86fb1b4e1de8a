/*
 * Checks the builder's rules for a CUP FORD kit: which decal and pinstripe sets each mode and
 * store purchase open, which pinstripe layers take an end colour, how saved definitions that don't
 * fit fall back, and when a cache file is rejected. Tests that change ownership, PlayerPrefs or
 * files undo it in a finally block, so later tests start from the same state.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Xunit;
using DORNEMEX.CarManager;
using DORNEMEX.GameState;
using DORNEMEX.Types;
using DORNEMEX.Types.Serializables;
using DORNEMEX.UI.Screens.Common_PaintKit;
using PlatformStore;
using static DORNEMEX.UI.PaintKitTextureBuilder.PaintKitCarTextureBuilder;

namespace PaintKitTests
{
    // The rules that the jobs rest on.
    public class PaintKitRuleTests : PaintKitTest
    {
        /// <summary>
        /// Lists the enabled decal sets in the order NextDecalSet steps through them from the
        /// current one, taking one entry per counted set.
        /// </summary>
        List<int> enabled_decal_sets(PaintkitMode mode)
        {
            run(m_builder.EnablePaintKit(LeagueType.CUP, new[] { CarModel.FORD }, mode));
            var sets = new List<int>();
            for (int i = 0; i < m_builder.GetTotalDecalSets(); ++i)
            {
                sets.Add(m_builder.GetCurrentDecalSet());
                m_builder.NextDecalSet();
            }
            return sets;
        }

        /// <summary>
        /// Lists the set index of each enabled pinstripe layer, so a set with two layers appears
        /// twice.
        /// </summary>
        List<int> enabled_pinstripe_sets(PaintkitMode mode)
        {
            run(m_builder.EnablePaintKit(LeagueType.CUP, new[] { CarModel.FORD }, mode));
            var sets = new List<int>();
            for (int i = 0; i < m_builder.GetTotalPinstripes(); ++i)
            {
                sets.Add(m_builder.GetPinstripeSpriteFinder(i).set);
            }
            return sets;
        }

        [Fact]
        public void PinstripeSetsOpenThroughTheirDlcOrMultiplayerAndSponsorPaintNever()
        {
            // Two set 0 layers of the requested make: its sponsor paint and wrap layers and the
            // other makes' layers are left out.
            Assert.Equal(new[] { 0, 0 }, enabled_pinstripe_sets(PaintkitMode.Singleplayer));
            // Multiplayer opens set 1 without any purchase.
            Assert.Equal(new[] { 0, 0, 1 }, enabled_pinstripe_sets(PaintkitMode.Multiplayer));
            // Owning the set 1 product opens that set in singleplayer too; ownership is shared
            // state.
            StoreOwnership.SetOwnedForTest("PaintKitPinstripeSets.1", true);
            try
            {
                Assert.Equal(new[] { 0, 0, 1 }, enabled_pinstripe_sets(PaintkitMode.Singleplayer));
            }
            finally
            {
                StoreOwnership.SetOwnedForTest("PaintKitPinstripeSets.1", false);
            }
        }

        /// <summary>
        /// Singleplayer opens only set 1 and the outfit builder adds set 3, while decals-only and
        /// multiplayer open all four sets.
        /// </summary>
        [Theory]
        [InlineData(PaintkitMode.DecalsOnly, new[] { 0, 1, 2, 3 })]
        [InlineData(PaintkitMode.Singleplayer, new[] { 1 })]
        [InlineData(PaintkitMode.OutfitBuilder, new[] { 1, 3 })]
        [InlineData(PaintkitMode.Multiplayer, new[] { 0, 1, 2, 3 })]
        public void DecalSetsFollowTheMode(PaintkitMode mode, int[] expected)
        {
            Assert.Equal(expected, enabled_decal_sets(mode));
        }

        [Fact]
        public void DecalSetOpensThroughItsDlc()
        {
            // Owning the set 2 product adds that set to singleplayer's default set 1.
            StoreOwnership.SetOwnedForTest("PaintKitDecalSets.2", true);
            try
            {
                Assert.Equal(new[] { 1, 2 }, enabled_decal_sets(PaintkitMode.Singleplayer));
            }
            finally
            {
                StoreOwnership.SetOwnedForTest("PaintKitDecalSets.2", false);
            }
        }

        [Fact]
        public void OnlyATwoColourPinstripeLayerTakesItsEndColour()
        {
            // Distinct end colours on both layers show which one reaches the shader; an ignored
            // end colour reads as black.
            run(m_builder.EnablePaintKit(LeagueType.CUP, new[] { CarModel.FORD }, PaintkitMode.Singleplayer));
            PaintKitDefinition pkd = PaintKitDefinition.MakeDefault(LeagueType.CUP);
            pkd.pinstripe1_end = new DORNEMEXColorPickerColor(5, 7, PaletteType.Car, false);
            pkd.pinstripe2_end = new DORNEMEXColorPickerColor(6, 7, PaletteType.Car, false);
            var mesh = field<MeshRenderer>("m_square_pinstriping_mesh");

            // "paint121": only the second layer has two colours.
            m_builder.BuildCarTexture(pkd);
            Assert.Equal(Color.black, color(mesh, "_PaintColor1_GradientEnd"));
            Assert.Equal(pkd.pinstripe2_end.GetColorBase(), color(mesh, "_PaintColor2_GradientEnd"));

            // After a different pinstripe is chosen, the second layer's end goes back to black
            // although pkd still holds one, so nothing carries over from the last build.
            pkd.pinstripe = new SpriteFinderData(pkd.pinstripe.asset_bundle_idx, 0, 2);
            m_builder.BuildCarTexture(pkd);
            Assert.Equal(Color.black, color(mesh, "_PaintColor2_GradientEnd"));
        }

        [Fact]
        public void InvalidSavedDefinitionsGiveTheDefault()
        {
            // A definition saved for another league loads with the requested league rather than
            // its own.
            PaintKitDefinition other_league = PaintKitDefinition.MakeDefault(LeagueType.TRUCK);
            Assert.Equal(LeagueType.CUP, PaintKitDefinition.DeserializeFromJSON(other_league.SerializeToJSON(), LeagueType.CUP).league);

            PaintKitDefinition pkd = PaintKitDefinition.MakeDefault(LeagueType.CUP);
            // A CHEVY definition with this wrap colour loads with the default FORD model.
            pkd.model = CarModel.CHEVY;
            pkd.wrap_color = new DORNEMEXColorPickerColor(35, 7, PaletteType.Car, false);
            Assert.Equal(CarModel.FORD, PaintKitDefinition.DeserializeFromJSON(pkd.SerializeToJSON(), LeagueType.CUP).model);

            pkd = PaintKitDefinition.MakeDefault(LeagueType.CUP);
            pkd.model = CarModel.CHEVY;
            // Setting wrap_or_decal to 0 also resets CHEVY to FORD.
            pkd.wrap_or_decal = 0;
            Assert.Equal(CarModel.FORD, PaintKitDefinition.DeserializeFromJSON(pkd.SerializeToJSON(), LeagueType.CUP).model);

            // At 1 the CHEVY model is kept but car number 77 is replaced by the default, so one
            // field falls back without resetting the rest.
            pkd.wrap_or_decal = 1;
            pkd.car_number = new CareerCarNumberId(77);
            PaintKitDefinition loaded = PaintKitDefinition.DeserializeFromJSON(pkd.SerializeToJSON(), LeagueType.CUP);
            Assert.Equal(CarModel.CHEVY, loaded.model);
            Assert.Equal(PaintKitDefinition.MakeDefault(LeagueType.CUP).car_number, loaded.car_number);

            // Unparseable JSON under the CUP key makes the player state return the default FORD
            // definition.
            PlayerPrefs.SetString(PlayerState.PAINT_KIT_KEY_PREFIX + LeagueType.CUP, "{ broken");
            try
            {
                Assert.Equal(CarModel.FORD, GSProxy.playerState.GetPaintKitDefinition(LeagueType.CUP).model);
            }
            finally
            {
                PlayerPrefs.DeleteKey(PlayerState.PAINT_KIT_KEY_PREFIX + LeagueType.CUP);
            }
        }

        [Fact]
        public void CacheFileOfTheWrongSizeIsAMiss()
        {
            // The same 128-byte file misses for 1024 by 1024 but loads for 16 by 16, so the check
            // depends on the requested dimensions, not just on the file existing.
            string file = Path.GetTempFileName();
            try
            {
                File.WriteAllBytes(file, new byte[128]);
                Assert.Null(m_builder.load_file_from_cache(file, new Vector2Int(1024, 1024), LeagueType.CUP, PaintkitMode.Multiplayer, false));
                Assert.NotNull(m_builder.load_file_from_cache(file, new Vector2Int(16, 16), LeagueType.CUP, PaintkitMode.Multiplayer, false));
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
