/*
 * Exercises the attribute-fusion plugin end to end against a simulated game world driven by World.
 * Each test calls World.Fresh first to get a clean local player and bag, and then drives frames,
 * button clicks and fusions through World. The tests check the toggled window and its input
 * capture, the refusal messages, and the merged record that fusion writes under the "lumo.funde"
 * custom-data key. They also check how a worn or wielded record changes hits, blocks, resistances,
 * status effects, tooltips and upgrades, and that the Enabled setting turns all of this off.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using FundeAtributo;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class JobTests
    {
        /// <summary>
        /// Builds a hit that carries only fire and frost damage, so any change in those two fields
        /// can be traced to the plugin.
        /// </summary>
        private static HitData Hit(float fire, float frost)
        {
            HitData hit = new HitData();
            hit.m_damage.m_fire = fire;
            hit.m_damage.m_frost = frost;
            return hit;
        }

        [Fact]
        public void LoadBindsTheSettingsAppliesEveryPatchAndLogsTheVersion()
        {
            Assert.Contains("[Info   :Attribute Inheritance] Attribute Inheritance 1.0.5", World.LoadLog);
            // The bound Width reads 1600, the same width the window panel reports later, while the
            // file text is checked on its own for its own entries.
            Assert.Equal(1600, World.Setting("Width", 0).Value);
            string cfg = File.ReadAllText(World.ConfigFile);
            Assert.Contains("Width = 2000", cfg);
            Assert.Contains("Height = 700", cfg);
            Assert.Contains("Key = F7", cfg);
            int classes = 0;
            // Walks every non-public nested class of Plugin that has a HarmonyPatch attribute,
            // resolves the patched method from the attribute's type, name and argument types, and
            // requires the plugin's Harmony id among its owners.
            foreach (Type patch in typeof(Plugin).GetNestedTypes(BindingFlags.NonPublic))
            {
                HarmonyPatch alvo = patch.GetCustomAttribute<HarmonyPatch>();
                if (alvo == null) continue;
                classes++;
                MethodBase metodo = AccessTools.Method(alvo.info.declaringType, alvo.info.methodName, alvo.info.argumentTypes);
                Assert.Contains("lumo.AttributeInheritance", Harmony.GetPatchInfo(metodo).Owners);
            }
            // Counting the patch classes keeps a new or dropped patch from passing unnoticed.
            Assert.Equal(21, classes);
        }

        [Fact]
        public void KeyTogglesTheWindowAndEscapeClosesItWithoutPausing()
        {
            World.Fresh();
            // After the key is rebound to F8, F7 must do nothing and F8 must both open and close.
            World.Setting("Key", "F7").Value = "F8";
            World.Frame("F7");
            Assert.False(Plugin.Aberto);
            World.Frame("F8");
            Assert.True(Plugin.Aberto);
            World.Frame("F8");
            Assert.False(Plugin.Aberto);
            // The lowercase name still binds F7, so the key name is matched regardless of case.
            World.Setting("Key", "F7").Value = "f7";
            // Escape must close the window and leave the menu hidden, whether or not the menu
            // handles the key first.
            foreach (bool menuFirst in new[] { true, false })
            {
                World.Frame("F7");
                Assert.True(Plugin.Aberto);
                World.Frame("Escape", menuFirst);
                Assert.False(Plugin.Aberto);
                Assert.False(Menu.IsVisible());
            }

            World.Frame("F7");
            // Turning Enabled off closes an open window on the next frame and keeps the key from
            // reopening it.
            World.Setting("Enabled", true).Value = false;
            World.Frame("");
            Assert.False(Plugin.Aberto);
            World.Frame("F7");
            Assert.False(Plugin.Aberto);
            World.Setting("Enabled", true).Value = true;
            World.Frame("F7");
            // Losing the local player also closes the window on the next frame.
            Player.m_localPlayer = null;
            World.Frame("");
            Assert.False(Plugin.Aberto);
        }

        [Fact]
        public void OpenWindowTakesNoGameInputAndFreesTheCursor()
        {
            Player jogador = World.Fresh();
            PlayerController controle = new GameObject("Controller").AddComponent<PlayerController>();
            Input.mouseDelta = new Vector2(3f, 4f);
            Input.ButtonsHeld.Add(0);
            Input.ButtonsReleased.Add(0);
            try
            {
                // Runs open first, then closed: the F7 frame toggles and the empty frame lets the
                // new state take hold before the checks.
                foreach (bool aberto in new[] { true, false })
                {
                    World.Frame("F7");
                    World.Frame("");
                    Assert.Equal(aberto, Plugin.Aberto);
                    Assert.Equal(!aberto, jogador.TakeInput());
                    Assert.Equal(!aberto, controle.TakeInput());
                    // While the window is open, mouse movement and buttons read as zero or not
                    // pressed, and the cursor is unlocked and shown. Closing restores the raw
                    // input and the locked, hidden cursor.
                    Assert.Equal(aberto ? 0f : 3f, ZInput.GetMouseDelta().x);
                    Assert.Equal(!aberto, ZInput.GetMouseButton(0));
                    Assert.Equal(!aberto, ZInput.GetMouseButtonUp(0));
                    Assert.Equal(aberto ? CursorLockMode.None : CursorLockMode.Locked, ZCursor.LockState);
                    Assert.Equal(aberto, ZCursor.Visible);
                }
            }
            finally
            {
                Input.mouseDelta = Vector2.zero;
                Input.ButtonsHeld.Clear();
                Input.ButtonsReleased.Clear();
            }
        }

        [Fact]
        public void WindowListsFusablePiecesMarksPicksAndSummarises()
        {
            World.Fresh();
            List<string> tela = World.Frame("F7");
            Assert.Equal("panel 20,20 1600x700", tela[0]);
            Assert.Equal("label: Attribute Inheritance", tela[1]);
            // Only pieces that can be fused are listed, each with its quality, followed by the
            // three action buttons.
            Assert.Equal(new[] { "Fire sword  q1", "Iron sword  q1", "Tower shield  q1", "Wood shield  q1", "Hush tunic  q1", "Bronze helmet  q1", "Fuse", "Clear", "Close" },
                tela.Where(s => s.StartsWith("button: ")).Select(s => s.Substring(8)));
            Assert.Contains("label: Nothing is giving.", tela);

            // Clicking the giver again keeps it marked as giver. Each later pick sets the
            // receiver, and the last one wins, so Iron sword ends up unmarked and Tower shield
            // gets.
            World.Frame("Fire sword  q1");
            tela = World.Frame("Fire sword  q1");
            Assert.Contains("button: Fire sword  q1  [gives]", tela);
            Assert.Contains("label: Gives: Fire sword  q1. Pick who receives.", tela);
            World.Frame("Iron sword  q1");
            World.Frame("Tower shield  q1");
            tela = World.Frame("");
            Assert.Contains("button: Fire sword  q1  [gives]", tela);
            Assert.Contains("button: Iron sword  q1", tela);
            Assert.Contains("button: Tower shield  q1  [gets]", tela);
            // The summary lists what would pass. The fire sword's recorded fire 12.5 is shown as
            // 12.
            Assert.Contains("label: Gives: Fire sword  q1  ->  Receives: Tower shield  q1\nPasses: fire 12, attack effect", tela);

            World.Frame("Clear");
            tela = World.Frame("");
            Assert.Contains("label: Nothing is giving.", tela);
            Assert.DoesNotContain(tela, s => s.EndsWith("]"));
            World.Frame("Close");
            Assert.False(Plugin.Aberto);
            // A closed window draws nothing at all.
            Assert.Empty(World.Frame(""));
        }

        [Fact]
        public void FuseRefusesWithItsMessageAndChangesNothing()
        {
            Player jogador = World.Fresh();
            World.Frame("F7");
            // Checks run in this order: fewer than two picks, then mismatched categories, then a
            // giver with nothing to pass, then a piece gone from the bag.
            Assert.Contains("[Center] Pick two different pieces.", World.Hud("Fuse"));
            World.Frame("Fire sword  q1");
            Assert.Contains("[Center] Pick two different pieces.", World.Hud("Fuse"));
            World.Frame("Tower shield  q1");
            Assert.Contains("[Center] Only a weapon with a weapon, armor with armor, and a shield with a shield.", World.Hud("Fuse"));
            World.Frame("Clear");
            World.Frame("Iron sword  q1");
            World.Frame("Fire sword  q1");
            Assert.Contains("[Center] That piece has no attribute to pass.", World.Hud("Fuse"));
            World.Frame("Clear");
            World.Frame("Fire sword  q1");
            World.Frame("Iron sword  q1");
            ItemDrop.ItemData ferro = World.Item("Iron sword");
            jogador.GetInventory().RemoveItem(ferro);
            Assert.Contains("[Center] That piece is no longer in the bag.", World.Hud("Fuse"));

            Assert.NotNull(World.Item("Fire sword"));
            // No refusal may write a record, not even on the piece that was taken out of the bag.
            Assert.All(jogador.GetInventory().GetAllItems().Append(ferro), i => Assert.Empty(i.m_customData));
        }

        [Fact]
        public void FuseUsesUpTheGiverAndWritesTheMergedRecordOnTheReceiver()
        {
            Player jogador = World.Fresh();
            ItemDrop.ItemData madeira = World.Item("Wood shield");
            jogador.EquipItem(madeira);
            // The giver is unequipped before it is consumed, and the message names what a shield
            // passes.
            Assert.Contains("[Center] The shield that stayed keeps the parry, the parry adrenaline and the higher defense.", World.Fuse("Wood shield", "Tower shield"));
            Assert.False(madeira.m_equipped);
            Assert.Null(World.Item("Wood shield"));
            // Record fields in order: fire, frost, lightning, poison, spirit, resistances, equip
            // effects, attack effect, block, deflection, parry bonus, parry effect, adrenaline.
            // Here the receiver gets Fire=Resistant, block 40, deflection 30, parry bonus 2, the
            // Riposte parry effect and adrenaline 5.
            Assert.Equal("0|0|0|0|0|Fire=Resistant|||40|30|2|$se_riposte,Riposte|5", World.Item("Tower shield").m_customData["lumo.funde"]);

            Assert.Contains("[Center] Attribute passed to Iron sword  q1.", World.Fuse("Fire sword", "Iron sword"));
            Assert.Null(World.Item("Fire sword"));
            // A weapon passes its fire 12.5 and its attack effect, and its shield fields stay
            // zero.
            Assert.Equal("12.5|0|0|0|0|||$se_burning,Burning|0|0|0||0", World.Item("Iron sword").m_customData["lumo.funde"]);
        }

        [Fact]
        public void RecordsMergeKeepingTheLargerValuesAndTheStrongerResistances()
        {
            World.Fresh();
            ItemDrop.ItemData elmo = World.Item("Bronze helmet");
            // Seeds the receiver with an existing record, so the fusion has to merge into it
            // rather than overwrite it.
            elmo.m_customData["lumo.funde"] = "20|0|0|0|0|Frost=SlightlyResistant,Fire=VeryResistant|Other||0|0|0||0";
            List<HitData.DamageModPair> tunica = World.Item("Hush tunic").m_shared.m_damageModifiers;
            tunica.Add(new HitData.DamageModPair { m_type = HitData.DamageType.Fire, m_modifier = HitData.DamageModifier.SlightlyResistant });
            tunica.Add(new HitData.DamageModPair { m_type = HitData.DamageType.Poison, m_modifier = HitData.DamageModifier.Weak });
            World.Fuse("Hush tunic", "Bronze helmet");
            // Fire 20 is kept as the larger value. The tunic's Frost=Resistant beats
            // SlightlyResistant, and the existing Fire=VeryResistant beats the tunic's
            // SlightlyResistant. Poison Weak is not a resistance and is dropped. The tunic's equip
            // effect is appended after Other.
            Assert.Equal("20|0|0|0|0|Frost=Resistant,Fire=VeryResistant|Other,$se_hush,Hush||0|0|0||0", elmo.m_customData["lumo.funde"]);
        }

        [Fact]
        public void RecordsOfEightTwelveAndThirteenFieldsAreRead()
        {
            ItemDrop.ItemData item = new ItemDrop.ItemData();
            // Eight fields: the first five numbers fill fogo, gelo, raio, veneno and espirito,
            // then come the three strings. The missing shield fields read as zero or null.
            item.m_customData["lumo.funde"] = "1|2|3|4|5.5|Fire=Resistant|a|b";
            Plugin.Bonus b = Plugin.LerGravado(item);
            Assert.Equal(new[] { 1f, 2f, 3f, 4f, 5.5f }, new[] { b.fogo, b.gelo, b.raio, b.veneno, b.espirito });
            Assert.Equal(new[] { "Fire=Resistant", "a", "b", null }, new[] { b.resistencias, b.equipar, b.ataque, b.parada });
            Assert.Equal(0f, b.bloqueio);
            // Twelve fields add bloqueio, defesa, aparar and parada, and adrenalina still defaults
            // to zero. A thirteenth field fills adrenalina.
            item.m_customData["lumo.funde"] += "|7|8|1.5|c";
            b = Plugin.LerGravado(item);
            Assert.Equal(new[] { 7f, 8f, 1.5f, 0f }, new[] { b.bloqueio, b.defesa, b.aparar, b.adrenalina });
            Assert.Equal("c", b.parada);
            item.m_customData["lumo.funde"] += "|9";
            Assert.Equal(9f, Plugin.LerGravado(item).adrenalina);
            // Empty string fields still parse. Seven fields make the record unreadable, so Tem
            // reports nothing even though fogo would be 1.
            item.m_customData["lumo.funde"] = "1|2|3|4|5|||";
            Assert.Equal(1f, Plugin.LerGravado(item).fogo);
            item.m_customData["lumo.funde"] = "1|2|3|4|5||";
            Assert.False(Plugin.LerGravado(item).Tem());
        }

        [Fact]
        public void FusedWeaponHitsWithAtLeastTheRecordedElementalDamage()
        {
            Player jogador = World.Fresh();
            World.Fuse("Fire sword", "Iron sword");
            ItemDrop.ItemData ferro = World.Item("Iron sword");
            ferro.m_shared.m_damages.m_fire = 8f;
            ferro.m_shared.m_damages.m_frost = 3f;
            jogador.EquipItem(ferro);
            Character alvo = new GameObject("Target").AddComponent<Character>();
            new Attack { m_character = jogador }.DoMeleeAttack(alvo);
            // Fire uses the larger of the recorded 12.5 and the weapon's 8, and frost keeps the
            // weapon's 3 because the record's 0 is lower, so the target drops from 100 to 84.5.
            Assert.Equal(100f - 12.5f - 3f, alvo.m_health);
        }

        [Fact]
        public void FusedPieceBlocksAndDeflectsAtLeastTheRecordedValues()
        {
            World.Fresh();
            World.Fuse("Tower shield", "Wood shield");
            ItemDrop.ItemData madeira = World.Item("Wood shield");
            // The record's block 40 and deflection 30 replace the shield's own values. A higher
            // base value (50) wins, so the record only sets a floor.
            Assert.Equal(40f, madeira.GetBaseBlockPower());
            Assert.Equal(30f, madeira.GetDeflectionForce());
            madeira.m_shared.m_blockPower = 50f;
            Assert.Equal(50f, madeira.GetBaseBlockPower());
        }

        [Fact]
        public void BlockingWithAFusedShieldParriesWithTheRecordAndRestoresTheShield()
        {
            Player jogador = World.Fresh();
            World.Fuse("Tower shield", "Wood shield");
            ItemDrop.ItemData madeira = World.Item("Wood shield");
            jogador.EquipItem(madeira);
            jogador.m_blockTimer = 0.1f;
            HitData golpe = Hit(200f, 0f);
            Assert.True(jogador.BlockAttack(golpe, null));
            // Fire=Resistant halves 200 to 100, then block 40 times the parry bonus 2 is taken off.
            Assert.Equal(20f, golpe.m_damage.m_fire);
            // Adrenaline comes from the record's last field.
            Assert.Equal(5f, jogador.m_adrenaline);
            Assert.True(jogador.GetSEMan().HaveStatusEffect(Plugin.AcharEfeito("Riposte")));
            // After the block, the shield's shared parry bonus, adrenaline, parry effect and
            // damage modifiers are back to their own empty values, so the record is applied only
            // while the block resolves.
            Assert.Equal(1f, madeira.m_shared.m_timedBlockBonus);
            Assert.Equal(0f, madeira.m_shared.m_perfectBlockAdrenaline);
            Assert.Null(madeira.m_shared.m_perfectBlockStatusEffect);
            Assert.Empty(madeira.m_shared.m_damageModifiers);
        }

        [Fact]
        public void WornFusedArmorRaisesThePlayersResistancesButAFusedShieldDoesNot()
        {
            Player jogador = World.Fresh();
            World.Fuse("Hush tunic", "Bronze helmet");
            World.Fuse("Tower shield", "Wood shield");
            jogador.EquipItem(World.Item("Bronze helmet"));
            jogador.EquipItem(World.Item("Wood shield"));
            jogador.Damage(Hit(10f, 10f));
            // Fire 10 lands in full because a fused shield lends no resistance, while the helmet's
            // recorded Frost=Resistant halves frost 10 to 5: 100 − 15 = 85.
            Assert.Equal(100f - 10f - 5f, jogador.m_health);
            jogador.m_damageModifiers.m_frost = HitData.DamageModifier.Immune;
            jogador.Damage(Hit(10f, 10f));
            // The player's own Immune frost is stronger than the record and is not lowered by it,
            // so only the fire 10 lands.
            Assert.Equal(85f - 10f, jogador.m_health);
        }

        [Fact]
        public void WornFusedPiecesRunTheirRecordedEquipEffects()
        {
            Player jogador = World.Fresh();
            World.Fuse("Hush tunic", "Bronze helmet");
            StatusEffect silencio = Plugin.AcharEfeito("Hush");
            ItemDrop.ItemData elmo = World.Item("Bronze helmet");
            jogador.EquipItem(elmo);
            Assert.True(jogador.GetSEMan().HaveStatusEffect(silencio));
            // A removed equip effect comes back on the next frame while the fused piece stays
            // worn. Unequipping removes it.
            jogador.GetSEMan().RemoveStatusEffect(silencio, true);
            World.Frame("");
            Assert.True(jogador.GetSEMan().HaveStatusEffect(silencio));
            jogador.UnequipItem(elmo, false);
            Assert.False(jogador.GetSEMan().HaveStatusEffect(silencio));

            // With a plain tunic that grants Hush also worn, unequipping the fused helmet must
            // leave Hush in place.
            ItemDrop.ItemData tunica = jogador.GetInventory().AddItem("TunicHush", 1, 1, 0, 0L, "", false, false);
            jogador.EquipItem(elmo);
            jogador.EquipItem(tunica);
            jogador.UnequipItem(elmo, false);
            World.Frame("");
            Assert.True(jogador.GetSEMan().HaveStatusEffect(silencio));
        }

        [Fact]
        public void FusedWeaponLendsTheRecordedAttackEffectForOneAttack()
        {
            Player jogador = World.Fresh();
            World.Fuse("Fire sword", "Iron sword");
            ItemDrop.ItemData ferro = World.Item("Iron sword");
            jogador.EquipItem(ferro);
            Attack ataque = new Attack { m_character = jogador };
            Character perto = new GameObject("Near").AddComponent<Character>();
            Character longe = new GameObject("Far").AddComponent<Character>();
            ataque.DoMeleeAttack(perto);
            // Both a melee hit and a projectile carry the recorded Burning. The weapon's shared
            // attack effect is still null afterwards, so the effect is only lent for that attack.
            ataque.FireProjectileBurst(longe);
            Assert.True(perto.GetSEMan().HaveStatusEffect(Plugin.AcharEfeito("Burning")));
            Assert.True(longe.GetSEMan().HaveStatusEffect(Plugin.AcharEfeito("Burning")));
            Assert.Null(ferro.m_shared.m_attackStatusEffect);
        }

        [Fact]
        public void TooltipsEndWithTheFusedAttributeAndShowTheRecordedParry()
        {
            World.Fresh();
            World.Fuse("Tower shield", "Wood shield");
            World.Fuse("Hush tunic", "Bronze helmet");
            World.Fuse("Fire sword", "Iron sword");
            ItemDrop.ItemData madeira = World.Item("Wood shield");
            string dica = madeira.GetTooltip(-1);
            // The fused summary is appended at the end of the tooltip. The parry lines show the
            // recorded 2x and 5, while the shield's shared values stay at 1 and 0.
            Assert.EndsWith("\nFused attribute: block 40, parry, parry adrenaline 5, resistance to fire", dica);
            Assert.Contains("\nParry bonus: 2x\nParry adrenaline: 5\n", dica);
            Assert.Equal(1f, madeira.m_shared.m_timedBlockBonus);
            Assert.Equal(0f, madeira.m_shared.m_perfectBlockAdrenaline);
            Assert.EndsWith("\nFused attribute: resistance to frost, stealth", World.Item("Bronze helmet").GetTooltip(-1));
            Assert.EndsWith("\nFused attribute: fire 12, attack effect", World.Item("Iron sword").GetTooltip(-1));
            // An item without a record keeps its tooltip unchanged.
            Assert.Equal("Wood", World.Item("Wood").GetTooltip(-1));
        }

        [Fact]
        public void UpgradingAFusedPieceCarriesItsRecord()
        {
            Player jogador = World.Fresh();
            World.Fuse("Fire sword", "Iron sword");
            ItemDrop.ItemData ferro = World.Item("Iron sword");
            InventoryGui bancada = new GameObject("InventoryGui").AddComponent<InventoryGui>();
            bancada.Upgrade(jogador, ferro);
            ItemDrop.ItemData novo = World.Item("Iron sword");
            // Upgrading swaps in a new quality 2 item that copies the record, and the old item
            // leaves the bag.
            Assert.False(jogador.GetInventory().ContainsItem(ferro));
            Assert.Equal(2, novo.m_quality);
            Assert.Equal(ferro.m_customData["lumo.funde"], novo.m_customData["lumo.funde"]);

            // Upgrading an unfused piece gives it no custom data.
            bancada.Upgrade(jogador, jogador.GetInventory().AddItem("SwordIron", 1, 1, 0, 0L, "", false, false));
            Assert.Equal(2, World.Item("Iron sword").m_quality);
            Assert.Empty(World.Item("Iron sword").m_customData);
        }

        [Fact]
        public void DisabledTheWindowStaysShutAndRecordsChangeNothing()
        {
            Player jogador = World.Fresh();
            World.Fuse("Tower shield", "Wood shield");
            World.Fuse("Hush tunic", "Bronze helmet");
            World.Fuse("Fire sword", "Iron sword");
            ItemDrop.ItemData madeira = World.Item("Wood shield");
            jogador.EquipItem(madeira);
            jogador.EquipItem(World.Item("Iron sword"));
            jogador.EquipItem(World.Item("Bronze helmet"));
            // Disabling must switch off every effect of an existing record. The finally block
            // turns it back on so later tests start enabled.
            World.Setting("Enabled", true).Value = false;
            try
            {
                World.Frame("F7");
                Assert.False(Plugin.Aberto);
                Character alvo = new GameObject("Target").AddComponent<Character>();
                new Attack { m_character = jogador }.DoMeleeAttack(alvo);
                // Neither the recorded fire nor Burning applies, so the target keeps all 100
                // health.
                Assert.Equal(100f, alvo.m_health);
                Assert.False(alvo.GetSEMan().HaveStatusEffect(Plugin.AcharEfeito("Burning")));
                // Block power and deflection fall back to the shield's own 10.
                Assert.Equal(10f, madeira.GetBaseBlockPower());
                Assert.Equal(10f, madeira.GetDeflectionForce());
                jogador.m_blockTimer = 0.1f;
                HitData golpe = Hit(100f, 0f);
                jogador.BlockAttack(golpe, null);
                // Without the record there is no fire halving and the parry bonus is 1, so the
                // block takes off only 10: 100 − 10 = 90.
                Assert.Equal(90f, golpe.m_damage.m_fire);
                Assert.Equal(0f, jogador.m_adrenaline);
                Assert.Equal(HitData.DamageModifier.Normal, jogador.GetDamageModifiers().m_frost);
                Assert.DoesNotContain("Fused attribute", madeira.GetTooltip(-1));
                Assert.Contains("\nParry bonus: 1x", madeira.GetTooltip(-1));
            }
            finally
            {
                World.Setting("Enabled", true).Value = true;
            }
        }
    }
}
