/*
 * Checks the Rune Focus item itself: its recipe and the standing-stone piece, its capacity per
 * quality and on upgrade, what happens when it is held empty or while swimming, and the cost rows
 * on the build HUD. Each test starts from an empty inventory. Tests that change the config or the
 * player's position restore them in finally.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;
using ValheimMod.Setup;
using Xunit;

namespace ValheimMod.Tests
{
    [Collection("Game")]
    public class RuneFocusTest
    {
        private readonly GameFixture game;

        public RuneFocusTest(GameFixture game)
        {
            this.game = game;
            Game.ClearInventory();
        }

        [Fact]
        public void TheFocusIsCraftedEmptyAtTheWorkbenchAndTheStandingStoneIsBuiltWithTheHammer()
        {
            // Copying the object database into itself twice must not duplicate the recipe or the
            // hammer piece, as the Single asserts require.
            for (int i = 0; i < 2; i++) ObjectDB.instance.CopyOtherDB(ObjectDB.instance);

            Recipe recipe = Assert.Single(ObjectDB.instance.m_recipes, r => r.name == "Recipe_RuneFocus");
            Assert.Equal("piece_workbench", recipe.m_craftingStation.name);
            Assert.Equal(1, recipe.GetRequiredStationLevel(1));
            // The resources are compared in order: Ruby first, then Stone.
            Assert.Equal(new[] { "Ruby:6", "Stone:1" }, recipe.m_resources.Select(r => r.m_resItem.name + ":" + r.m_amount));
            PieceTable hammer = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            Piece stone = Assert.Single(hammer.m_pieces, p => p.name == "runemagic_StandingStone").GetComponent<Piece>();
            Assert.Equal("piece_stonecutter", stone.m_craftingStation.name);
            Assert.Equal(new[] { "Stone:8" }, stone.m_resources.Select(r => r.m_resItem.name + ":" + r.m_amount));

            game.Player.GetInventory().AddItem("Ruby", 6, 1, 0, 0, "");
            game.Player.GetInventory().AddItem("Stone", 1, 1, 0, 0, "");
            // Crafting with exactly these resources for three seconds leaves only the new focus,
            // holding 0 energy.
            InventoryGui.instance.StartCrafting(recipe, null);
            Game.Seconds(3);
            ItemDrop.ItemData focus = Assert.Single(game.Player.GetInventory().GetAllItems());
            Assert.True(global::ValheimMod.ValheimMod.isRuneFocus(focus));
            Assert.Equal(0, focus.m_durability);
        }

        [Fact]
        public void TheFocusHoldsMoreEnergyPerQualityAndKeepsItsChargeWhenUpgraded()
        {
            ItemDrop.ItemData focus = Game.GiveFocus(70);
            // Capacity is 100 at quality 1 and 200 at quality 3, so each level adds 50 and quality
            // 2 holds 150.
            Assert.Equal(100, focus.GetMaxDurability());
            Assert.Equal(200, focus.GetMaxDurability(3));

            // Twice the recipe's resources are given for the upgrade; the upgraded focus keeps its
            // charge of 70.
            game.Player.GetInventory().AddItem("Ruby", 12, 1, 0, 0, "");
            game.Player.GetInventory().AddItem("Stone", 2, 1, 0, 0, "");
            InventoryGui.instance.StartCrafting(ObjectDB.instance.m_recipes.Find(r => r.name == "Recipe_RuneFocus"), focus);
            Game.Seconds(3);
            ItemDrop.ItemData upgraded = Assert.Single(game.Player.GetInventory().GetAllItems(), global::ValheimMod.ValheimMod.isRuneFocus);
            Assert.Equal(2, upgraded.m_quality);
            Assert.Equal(70, upgraded.m_durability);
            Assert.Equal(150, upgraded.GetMaxDurability());
        }

        [Fact]
        public void WearingTheFocusDrainsNothingAndAnEmptyOneIsPutAway()
        {
            ItemDrop.ItemData focus = Game.GiveFocus(30);
            game.Player.EquipItem(focus);
            // Two seconds in hand drain nothing, and the focus stays the right-hand item.
            Game.Seconds(2);
            Assert.Equal(30, focus.m_durability);
            Assert.Same(focus, PlayerPatch.getPlayerRightItem(game.Player));

            // At 0 energy the focus leaves the hand within one frame, with a top-left message.
            focus.m_durability = 0;
            Frame.Step();
            Assert.Null(PlayerPatch.getPlayerRightItem(game.Player));
            Assert.Equal("TopLeft: Your Rune Focus has run out of energy", MessageHud.instance.m_shown.Last());
        }

        [Fact]
        public void TheFocusStaysInHandWhileSwimmingOnlyWhenTheSettingAllowsIt()
        {
            // The point's height is set to 27 so the player is in water and swimming.
            Vector3 sea = Game.Ground(90, 0);
            sea.y = 27;
            game.Player.transform.position = sea;
            ItemDrop.ItemData focus = Game.GiveFocus(30);
            ItemDrop.ItemData hammer = game.Player.GetInventory().AddItem("Hammer", 1, 1, 0, 0, "");
            try
            {
                Frame.Step();
                Assert.True(game.Player.IsSwimming());
                Assert.True(game.Player.EquipItem(focus));
                Game.Seconds(1);
                Assert.Same(focus, PlayerPatch.getPlayerRightItem(game.Player));

                // Equipping the hammer while swimming fails and leaves the right hand empty.
                Assert.False(game.Player.EquipItem(hammer));
                Assert.Null(PlayerPatch.getPlayerRightItem(game.Player));

                // With this setting false, even the focus can't be equipped while swimming.
                System.IO.File.WriteAllText(ConfigLoader.ConfigPath + ConfigLoader.ServerConfigName, "RuneFocusEquippableInWater=false\n");
                ConfigLoader.cacheConfig();
                Assert.False(game.Player.EquipItem(focus));
            }
            finally
            {
                // Restores the config and moves the player back to land, then waits a second.
                Game.ResetConfig();
                game.Player.transform.position = Game.Ground(0, 0);
                Game.Seconds(1);
            }
        }

        [Fact]
        public void TheBuildHudShowsTheRunicEnergyARuneCosts()
        {
            Game.Run("discoverRune repair");
            Game.Run("discoverRune alertness");
            ItemDrop.ItemData focus = Game.GiveFocus(30);
            game.Player.EquipItem(focus);
            try
            {
                Game.Select("runemagic_RepairRune");
                // Holding 30 against a cost of 20 shows as 30/20.
                Assert.Equal(new[] { "Runic Energy: 30/20" }, Hud.instance.GetRequirementRows());

                focus.m_durability = 12;
                Frame.Step();
                var amount = Hud.instance.m_requirementItems[0].transform.Find("res_amount").GetComponent<TMPro.TMP_Text>();
                // Below the cost, the amount text is red when the sine of ten times the time is
                // positive and white otherwise, both read in the same frame.
                Assert.Equal(Mathf.Sin(Time.time * 10f) > 0 ? Color.red : Color.white, amount.color);

                Game.Select("runemagic_passive_Alertness");
                // A passive rune shows a rate per minute instead of a fixed cost.
                Assert.Equal(new[] { "Runic Energy: 6/min." }, Hud.instance.GetRequirementRows());
            }
            finally
            {
                Game.ClearInventory();
                Game.Run("forgetRune repair");
                Game.Run("forgetRune alertness");
            }
        }
    }
}
