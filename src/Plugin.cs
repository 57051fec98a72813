/*
 * Lets the local player fuse two items of the same kind in an on-screen window. One item gives and
 * is removed; its elemental damage, strong resistances, status-effect names, block, deflection and
 * parry values are merged by maximum or union into a pipe-separated string stored in the receiving
 * item's custom data. Harmony patches read that string back whenever the game asks an item for
 * damage, block power, deflection or tooltip text, or asks the local player for damage modifiers,
 * and they keep the stored equip effects on the player. Around block and attack calls, other
 * patches write stored parry values, resistances or an attack effect into the item's shared data
 * and put the old values back when the call returns, using depth counters. While the window is
 * open, further patches suppress movement, looking, clicking and the pause menu, and during
 * crafting the stored string is copied from the upgraded item onto the item that is added.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace FundeAtributo
{
    [BepInPlugin("lumo.AttributeInheritance", "Attribute Inheritance", "1.0.5")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Holds one item's fused attributes. Float fields are merged by taking the larger value,
        /// and string fields are comma-separated lists of status-effect names or of
        /// DamageType=DamageModifier pairs.
        /// </summary>
        public class Bonus
        {
            /// <summary>
            /// The five elemental damage amounts. Juntar and AplicarDano only ever raise damage to
            /// these values, so a stored amount works as a floor and never lowers what an item
            /// already deals.
            /// </summary>
            public float fogo;
            public float gelo;
            public float raio;
            public float veneno;
            public float espirito;
            /// <summary>
            /// Comma-separated pairs such as "Fire=Resistant,Frost=Immune". Entries added through
            /// PorRes are always SlightlyResistant or stronger.
            /// </summary>
            public string resistencias;
            /// <summary>
            /// Status-effect names that ManterEfeitos keeps on the player while an item carrying
            /// them is worn, whether they came from the giver's equip effect or from its set
            /// effect.
            /// </summary>
            public string equipar;
            /// <summary>
            /// Attack status-effect names. TrocaEfeito puts only the first one on the weapon, and
            /// only for the duration of an attack.
            /// </summary>
            public string ataque;
            /// <summary>
            /// Block power and deflection force floors, enforced by the AoBloqueio and AoDefesa
            /// postfixes.
            /// </summary>
            public float bloqueio;
            public float defesa;
            /// <summary>
            /// Timed-block bonus and perfect-block adrenaline. These are written into the item's
            /// shared data only during BlockAttack and while the block tooltip is built, then
            /// restored.
            /// </summary>
            public float aparar;
            public float adrenalina;
            /// <summary>
            /// Perfect-block status-effect names. Only the first is used, and only when the item
            /// has no perfect-block effect of its own.
            /// </summary>
            public string parada;

            /// <summary>
            /// Reports whether anything is worth passing or showing; a fresh new Bonus() returns
            /// false. Floats must clear a small threshold (0.01 for aparar, 0.1 for the rest), so
            /// leftover near-zero values do not count, and strings count when they are non-empty.
            /// </summary>
            public bool Tem()
            {
                if (fogo > 0.1f || gelo > 0.1f || raio > 0.1f || veneno > 0.1f || espirito > 0.1f) return true;
                if (bloqueio > 0.1f || defesa > 0.1f || aparar > 0.01f || adrenalina > 0.1f) return true;
                if (resistencias != null && resistencias != "") return true;
                if (equipar != null && equipar != "") return true;
                if (ataque != null && ataque != "") return true;
                if (parada != null && parada != "") return true;
                return false;
            }

            /// <summary>
            /// Builds the readable list used in tooltips and in the window preview. It always uses
            /// the same order: spirit, fire, frost, lightning, poison, block, parry, adrenaline,
            /// resistances, equip effects, attack. Amounts are truncated to int, so a fogo value of
            /// 12.8 prints as "fire 12".
            /// </summary>
            public string Texto()
            {
                string a = "";
                if (espirito > 0.1f) a = Somar(a, "spirit " + ((int)espirito).ToString());
                if (fogo > 0.1f) a = Somar(a, "fire " + ((int)fogo).ToString());
                if (gelo > 0.1f) a = Somar(a, "frost " + ((int)gelo).ToString());
                if (raio > 0.1f) a = Somar(a, "lightning " + ((int)raio).ToString());
                if (veneno > 0.1f) a = Somar(a, "poison " + ((int)veneno).ToString());
                if (bloqueio > 0.1f) a = Somar(a, "block " + ((int)bloqueio).ToString());
                // Parry appears only as a word with no amount, and only when the value is above
                // 1.05.
                if (aparar > 1.05f) a = Somar(a, "parry");
                if (adrenalina > 0.1f) a = Somar(a, "parry adrenaline " + ((int)adrenalina).ToString());
                if (resistencias != null && resistencias != "")
                    a = Somar(a, Plugin.NomeRes(resistencias));
                if (equipar != null && equipar != "")
                    a = Somar(a, Plugin.DescreverEfeitos(equipar));
                // Attack effects are shown only as a generic phrase, not by name.
                if (ataque != null && ataque != "") a = Somar(a, "attack effect");
                return a;
            }

            /// <summary>
            /// Joins the parts with ", " and leaves out the separator for the first one. Somar("",
            /// "fire 5") gives "fire 5", and Somar("fire 5", "block 20") gives "fire 5, block 20".
            /// </summary>
            private static string Somar(string texto, string pedaco)
            {
                if (texto == "") return pedaco;
                return texto + ", " + pedaco;
            }
        }

        /// <summary>
        /// Key in m_customData under which Gravar writes and LerGravado reads the serialized Bonus.
        /// Values saved under another key are not read by any method here.
        /// </summary>
        private const string Chave = "lumo.funde";
        /// <summary>
        /// Set in Awake. The static nested patch classes reach Ligado through this reference and
        /// skip their work while it is null.
        /// </summary>
        public static Plugin Inst;
        /// <summary>
        /// Window-open flag read by OnGUI and by every input-blocking patch. Update forces it to
        /// false while the mod is disabled or there is no local player, and that also releases
        /// those patches.
        /// </summary>
        public static bool Aberto;
        /// <summary>
        /// Frame number in which Escape has already closed the window. SemPausa skips Menu.Update
        /// during that frame, so the same key press does not also open the pause menu.
        /// </summary>
        private static int quadroSemPausa;

        /// <summary>
        /// Config entries bound in Awake. The data patches check Ligado directly; the input patches
        /// rely on Aberto, which Update keeps false while Ligado is off.
        /// </summary>
        private ConfigEntry<bool> Ligado;
        private ConfigEntry<string> Tecla;
        /// <summary>
        /// The config enforces a range on width and height, and OnGUI clamps both to at least 360
        /// again before use.
        /// </summary>
        private ConfigEntry<int> Largura;
        private ConfigEntry<int> Altura;

        // o auto preenche isso com a peca que vai virar o item novo
        public static FieldInfo CampoMelhoria;
        /// <summary>
        /// Copy of the upgraded item's custom data, taken at most once per DoCrafting call because
        /// GuardarPeca returns early while it is set. ColarPeca pastes it onto a matching item that
        /// is added, and LimparPeca clears it.
        /// </summary>
        public static Dictionary<string, string> DadosMelhoria;
        /// <summary>
        /// Shared name and drop-prefab name of the captured item. ColarPeca pastes only onto an
        /// added item that matches one of them.
        /// </summary>
        public static string NomeMelhoria;
        public static string PrefabMelhoria;
        /// <summary>
        /// Nesting counter for DoCrafting. The RemoveItem and AddItem patches act only while it is
        /// above zero.
        /// </summary>
        public static int DentroMelhoria;

        // pecas escolhidas no quadro
        private ItemDrop.ItemData origem;
        /// <summary>
        /// destino is set only once origem exists. Fundir clears both after a successful fusion,
        /// and also when either item is no longer in the inventory.
        /// </summary>
        private ItemDrop.ItemData destino;
        /// <summary>
        /// Scroll position of the item list, kept across OnGUI calls because BeginScrollView
        /// returns the updated position each frame.
        /// </summary>
        private Vector2 rolagem;

        /// <summary>
        /// Created lazily by Fundo and GarantirEstilo on first use inside OnGUI, where GUI.skin is
        /// available.
        /// </summary>
        private static Texture2D fundo;
        private static GUIStyle titulo;
        private static GUIStyle texto;

        private void Awake()
        {
            // Must be set before any patch runs, since every patch that reads Ligado goes through
            // Inst.
            Inst = this;
            Ligado = Config.Bind("General", "Enabled", true, "Shield with shield: the one that stays keeps the parry, the parry adrenaline and the higher defense. Armor passes the effect. Only your own game needs this mod.");
            Tecla = Config.Bind("General", "Key", "F7", "Key that opens the window.");
            Largura = Config.Bind("General", "Width", 552, new ConfigDescription("Window width on the X axis.", new AcceptableValueRange<int>(360, 1600)));
            Altura = Config.Bind("General", "Height", 700, new ConfigDescription("Window height on the Y axis.", new AcceptableValueRange<int>(360, 1400)));

            // Looked up once by reflection. If the field does not exist, GetField returns null and
            // GuardaMelhoria skips the direct capture, leaving only the RemoveItem fallback.
            CampoMelhoria = typeof(InventoryGui).GetField("m_craftUpgradeItem", BindingFlags.Instance | BindingFlags.NonPublic);

            var harmony = new Harmony("lumo.AttributeInheritance");
            // pega as classes que ficam dentro deste Plugin tambem
            harmony.PatchAll(typeof(Plugin).Assembly);
            Logger.LogInfo("Attribute Inheritance 1.0.5");
        }

        /// <summary>
        /// Runs each frame. It toggles the window with the configured key, closes it on Escape, and
        /// calls ManterEfeitos so stored equip effects follow what is worn.
        /// </summary>
        private void Update()
        {
            if (!Ligado.Value || Player.m_localPlayer == null)
            {
                if (Aberto) Aberto = false;
                return;
            }

            // The key name is parsed again on every frame, so a changed config value takes effect
            // without a restart.
            if (Input.GetKeyDown(LerTecla()))
            {
                Aberto = !Aberto;
            }

            // The Escape check follows the toggle check on its own. Recording the frame here lets
            // SemPausa swallow the same Escape press if Menu.Update runs later in the frame.
            if (Aberto && Input.GetKeyDown(KeyCode.Escape))
            {
                Aberto = false;
                quadroSemPausa = Time.frameCount;
            }

            // Because this runs every frame, a stored equip effect that something else removes is
            // added back while its item is still worn.
            ManterEfeitos(Player.m_localPlayer);
        }

        /// <summary>
        /// Parses the config text as a KeyCode name. Enum.Parse is case-sensitive, so "f7" fails
        /// and falls back to F7; "Insert" parses to the Insert key.
        /// </summary>
        private KeyCode LerTecla()
        {
            try
            {
                return (KeyCode)Enum.Parse(typeof(KeyCode), Tecla.Value);
            }
            catch
            {
                return KeyCode.F7;
            }
        }

        /// <summary>
        /// A single dark, nearly opaque 1x1 texture, created once and stretched over the window
        /// rectangle by GUI.DrawTexture.
        /// </summary>
        private static Texture2D Fundo()
        {
            if (fundo != null) return fundo;
            fundo = new Texture2D(1, 1);
            fundo.SetPixel(0, 0, new Color(0.06f, 0.06f, 0.06f, 0.96f));
            fundo.Apply();
            return fundo;
        }

        /// <summary>
        /// Builds both styles once, with texto acting as the guard. titulo copies all of texto's
        /// settings and then only enlarges the font and changes the padding. Turning richText off
        /// stops item names that contain angle brackets from being read as markup.
        /// </summary>
        private static void GarantirEstilo()
        {
            if (texto != null) return;
            texto = new GUIStyle(GUI.skin.label);
            texto.fontSize = 16;
            texto.wordWrap = true;
            texto.richText = false;
            texto.normal.textColor = Color.white;
            texto.padding = new RectOffset(0, 0, 2, 8);

            titulo = new GUIStyle(texto);
            titulo.fontSize = 22;
            titulo.padding = new RectOffset(0, 0, 0, 10);
        }

        // frase sempre toda visivel, sem corte no fim
        private static void Linha(string frase, GUIStyle estilo, float largura)
        {
            // Measures the wrapped height at this width and uses at least fontSize + 8, which is
            // 24 pixels for the 16-point body style and 30 for the title. It then forces that
            // height so GUILayout cannot shrink the label.
            float alto = estilo.CalcHeight(new GUIContent(frase), largura);
            if (alto < estilo.fontSize + 8f) alto = estilo.fontSize + 8f;
            GUILayout.Label(frase, estilo, GUILayout.Width(largura), GUILayout.Height(alto));
        }

        /// <summary>
        /// Draws the window with immediate-mode GUILayout on every GUI event: fixed help lines, a
        /// scrollable list of fusable items, a summary, and the Fuse, Clear and Close buttons.
        /// </summary>
        private void OnGUI()
        {
            if (!Aberto || !Ligado.Value || Player.m_localPlayer == null) return;
            GarantirEstilo();

            float largura = Largura.Value;
            float altura = Altura.Value;
            if (largura < 360f) largura = 360f;
            if (altura < 360f) altura = 360f;

            // Subtracting 32 leaves a 16-pixel margin on each side, matching the 16-pixel x offset
            // of the area below.
            float larguraTexto = largura - 32f;
            // 380 reserva o texto fixo, a lista rola no que sobra
            float altoLista = altura - 380f;
            // With the default height of 700, the list gets 320 pixels. At the minimum height of
            // 360 the subtraction would be negative, so the list is raised to 70.
            if (altoLista < 70f) altoLista = 70f;

            // The window is anchored 20 pixels from the top-left corner of the screen.
            Rect corpo = new Rect(20f, 20f, largura, altura);
            GUI.DrawTexture(corpo, Fundo());
            // The area is 28 pixels shorter than the window, which leaves 14 pixels at the top and
            // 14 at the bottom.
            GUILayout.BeginArea(new Rect(corpo.x + 16f, corpo.y + 14f, larguraTexto, corpo.height - 28f));
            Linha("Attribute Inheritance", titulo, larguraTexto);
            Linha("Helmet, chest, legs, cape and gloves pass effects to each other.", texto, larguraTexto);
            Linha("Shield: first the one that is used up, then the one that stays. The one that stays keeps the parry, the parry adrenaline and the higher defense.", texto, larguraTexto);
            Linha("While this window is open the character does not walk, look or attack.", texto, larguraTexto);

            // The list is rebuilt on every GUI event, so items picked up or dropped appear at
            // once. Only items whose Familia is not 0 are listed.
            List<ItemDrop.ItemData> itens = Itens(Player.m_localPlayer);
            rolagem = GUILayout.BeginScrollView(rolagem, GUILayout.Height(altoLista));
            for (int i = 0; i < itens.Count; i++)
            {
                ItemDrop.ItemData item = itens[i];
                string marca = "";
                // Marks compare item references, so two entries with the same name and quality are
                // still told apart.
                if (item == origem) marca = "  [gives]";
                else if (item == destino) marca = "  [gets]";
                if (GUILayout.Button(Nome(item) + marca))
                {
                    // A click only records the choice; the items themselves change only when Fuse
                    // is pressed.
                    Escolher(item);
                }
            }
            GUILayout.EndScrollView();

            Linha(Resumo(), texto, larguraTexto);
            GUILayout.BeginHorizontal();
            // Fundir runs inside the GUI event of the click, so the whole fusion, including the
            // item removal and the effect sync, happens in that call.
            if (GUILayout.Button("Fuse", GUILayout.Height(34f))) Fundir(Player.m_localPlayer);
            if (GUILayout.Button("Clear", GUILayout.Height(34f)))
            {
                origem = null;
                destino = null;
            }
            if (GUILayout.Button("Close", GUILayout.Height(34f))) Aberto = false;
            GUILayout.EndHorizontal();
            GUILayout.EndArea();
        }

        /// <summary>
        /// The first click sets origem, and each later click on a different item sets or replaces
        /// destino. If origem is empty and the current destino is clicked, that item moves to
        /// origem and destino is cleared.
        /// </summary>
        private void Escolher(ItemDrop.ItemData item)
        {
            if (origem == null || origem == item)
            {
                origem = item;
                if (destino == item) destino = null;
                return;
            }
            destino = item;
        }

        /// <summary>
        /// Returns one of three texts: nothing picked, only a giver picked, or both picked. With
        /// both, it adds a second line from TextoPassa showing what the giver alone offers, not the
        /// merged result.
        /// </summary>
        private string Resumo()
        {
            if (origem == null) return "Nothing is giving.";
            if (destino == null) return "Gives: " + Nome(origem) + ". Pick who receives.";
            return "Gives: " + Nome(origem) + "  ->  Receives: " + Nome(destino) + "\n" + TextoPassa(origem);
        }

        /// <summary>
        /// Validates the pair, reads what the giver offers, merges it with what the receiver
        /// already holds, removes the giver and stores the merge on the receiver. The giver is
        /// removed before Gravar runs, so a failed removal leaves the receiver unchanged.
        /// </summary>
        private void Fundir(Player jogador)
        {
            if (origem == null || destino == null || origem == destino)
            {
                Avisar(jogador, "Pick two different pieces.");
                return;
            }
            // Picks are held as references, so an item that is no longer in the inventory is not
            // found, and both picks are reset.
            if (!jogador.GetInventory().ContainsItem(origem) || !jogador.GetInventory().ContainsItem(destino))
            {
                Avisar(jogador, "That piece is no longer in the bag.");
                origem = null;
                destino = null;
                return;
            }
            // The families are 1 for weapons, 2 for shields and 3 for armor. Family 0 is rejected
            // even when both items are 0.
            if (Familia(origem) == 0 || Familia(origem) != Familia(destino))
            {
                Avisar(jogador, "Only a weapon with a weapon, armor with armor, and a shield with a shield.");
                return;
            }

            // LerDoItem includes anything already fused into the giver, so fusions chain: fusing A
            // into B, then B into C, carries A's attributes on to C.
            Bonus bonus = LerDoItem(origem);
            // A giver whose values all fall below the Tem thresholds is refused, and nothing is
            // removed.
            if (!bonus.Tem())
            {
                Avisar(jogador, "That piece has no attribute to pass.");
                return;
            }

            // For weapons and armor, only the receiver's stored Bonus is merged. For shields, its
            // own block, deflection and parry values are folded in too, so the written result
            // holds the larger value from either shield.
            Bonus ja = LerGravado(destino);
            if (Familia(destino) == 2) ja = Juntar(ja, LerDoItem(destino));
            // Example: ja.fogo 10 and bonus.fogo 25 give 25. For resistances, "Fire=Resistant"
            // merged with "Fire=Immune" keeps Fire=Immune. Name lists become the union, with the
            // receiver's names first.
            Bonus resultado = Juntar(ja, bonus);

            // A worn giver is unequipped before it is removed from the inventory.
            if (origem.m_equipped) jogador.UnequipItem(origem, false);
            if (!jogador.GetInventory().RemoveOneItem(origem))
            {
                Avisar(jogador, "Could not remove the piece that gives.");
                return;
            }

            // Replaces the receiver's whole stored string with the merged result rather than
            // appending to it.
            Gravar(destino, resultado);

            if (Familia(destino) == 2)
                Avisar(jogador, "The shield that stayed keeps the parry, the parry adrenaline and the higher defense.");
            else
                Avisar(jogador, "Attribute passed to " + Nome(destino) + ".");

            // Clearing the picks and calling ManterEfeitos at once means a worn receiver gains its
            // new equip effects without waiting for the next Update.
            origem = null;
            destino = null;
            ManterEfeitos(jogador);
        }

        /// <summary>
        /// Shows the text in the centre of the screen through the player's message HUD.
        /// </summary>
        private static void Avisar(Player jogador, string texto)
        {
            jogador.Message(MessageHud.MessageType.Center, texto);
        }

        // So arma com arma, armadura com armadura, escudo com escudo
        // 0 nao serve
        private static int Familia(ItemDrop.ItemData item)
        {
            // A null item or null shared data gives 0, which both the window list and Fundir treat
            // as not fusable.
            if (item == null || item.m_shared == null) return 0;
            ItemDrop.ItemData.ItemType tipo = item.m_shared.m_itemType;
            // Torches and left-hand two-handed weapons count as weapons, so they can fuse with
            // swords and bows.
            if (tipo == ItemDrop.ItemData.ItemType.OneHandedWeapon
                || tipo == ItemDrop.ItemData.ItemType.TwoHandedWeapon
                || tipo == ItemDrop.ItemData.ItemType.Bow
                || tipo == ItemDrop.ItemData.ItemType.Torch
                || tipo == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft)
                return 1;
            if (tipo == ItemDrop.ItemData.ItemType.Shield) return 2;
            // Shoulder items count as armor, so a cape can give to or receive from a helmet,
            // chest, legs or gloves.
            if (tipo == ItemDrop.ItemData.ItemType.Helmet
                || tipo == ItemDrop.ItemData.ItemType.Chest
                || tipo == ItemDrop.ItemData.ItemType.Legs
                || tipo == ItemDrop.ItemData.ItemType.Shoulder
                || tipo == ItemDrop.ItemData.ItemType.Hands)
                return 3;
            return 0;
        }

        /// <summary>
        /// Keeps only inventory items of family 1 to 3, in the order GetAllItems returns them.
        /// </summary>
        private static List<ItemDrop.ItemData> Itens(Player jogador)
        {
            List<ItemDrop.ItemData> todos = jogador.GetInventory().GetAllItems();
            List<ItemDrop.ItemData> lista = new List<ItemDrop.ItemData>();
            for (int i = 0; i < todos.Count; i++)
            {
                if (Familia(todos[i]) != 0) lista.Add(todos[i]);
            }
            return lista;
        }

        /// <summary>
        /// Gives the localized name plus the quality. A quality-3 item reads as its name followed
        /// by "  q3", which helps tell otherwise identical entries apart.
        /// </summary>
        private static string Nome(ItemDrop.ItemData item)
        {
            string nome = item.m_shared.m_name;
            if (Localization.instance != null) nome = Localization.instance.Localize(nome);
            return nome + "  q" + item.m_quality;
        }

        /// <summary>
        /// Starts from the stored Bonus and raises each float with the item's own stat through
        /// Maior, so the result is never below either source. String fields gain the item's own
        /// strong resistances and effect names.
        /// </summary>
        private static Bonus LerDoItem(ItemDrop.ItemData item)
        {
            Bonus b = LerGravado(item);

            HitData.DamageTypes dano = item.GetDamage();
            b.fogo = Maior(b.fogo, dano.m_fire);
            b.gelo = Maior(b.gelo, dano.m_frost);
            b.raio = Maior(b.raio, dano.m_lightning);
            b.veneno = Maior(b.veneno, dano.m_poison);
            b.espirito = Maior(b.espirito, dano.m_spirit);

            if (item.m_shared.m_damageModifiers != null)
            {
                for (int i = 0; i < item.m_shared.m_damageModifiers.Count; i++)
                {
                    HitData.DamageModPair par = item.m_shared.m_damageModifiers[i];
                    // Only modifiers of strength 3 or more are carried: SlightlyResistant,
                    // Resistant, VeryResistant and Immune. Ignore, Normal and the weak modifiers
                    // are left out.
                    if (Forca(par.m_modifier) >= 3)
                        b.resistencias = PorRes(b.resistencias, par.m_type, par.m_modifier);
                }
            }

            // The equip effect and the set effect both go into equipar. On the receiver, a set
            // effect from the giver is then kept by ManterEfeitos while the receiver alone is
            // worn.
            b.equipar = Acrescentar(b.equipar, NomeEfeito(item.m_shared.m_equipStatusEffect));
            b.equipar = Acrescentar(b.equipar, NomeEfeito(item.m_shared.m_setStatusEffect));
            b.ataque = Acrescentar(b.ataque, NomeEfeito(item.m_shared.m_attackStatusEffect));

            // Block, deflection and parry values are read for every family, so a weapon with a
            // block value passes it on as well.
            b.bloqueio = Maior(b.bloqueio, item.GetBaseBlockPower());
            b.defesa = Maior(b.defesa, item.GetDeflectionForce());
            b.aparar = Maior(b.aparar, item.m_shared.m_timedBlockBonus);
            b.adrenalina = Maior(b.adrenalina, item.m_shared.m_perfectBlockAdrenaline);
            b.parada = Acrescentar(b.parada, NomeEfeito(item.m_shared.m_perfectBlockStatusEffect));
            return b;
        }

        private static float Maior(float a, float b) { return a > b ? a : b; }

        /// <summary>
        /// Builds a new Bonus and changes neither input. Floats take the larger value, resistances
        /// keep the stronger modifier for each type, and name lists become the union in first-seen
        /// order.
        /// </summary>
        private static Bonus Juntar(Bonus ja, Bonus extra)
        {
            Bonus r = new Bonus();
            r.fogo = Maior(ja.fogo, extra.fogo);
            r.gelo = Maior(ja.gelo, extra.gelo);
            r.raio = Maior(ja.raio, extra.raio);
            r.veneno = Maior(ja.veneno, extra.veneno);
            r.espirito = Maior(ja.espirito, extra.espirito);
            r.resistencias = MesclarRes(ja.resistencias, extra.resistencias);
            r.equipar = JuntarNomes(ja.equipar, extra.equipar);
            r.ataque = JuntarNomes(ja.ataque, extra.ataque);
            r.bloqueio = Maior(ja.bloqueio, extra.bloqueio);
            r.defesa = Maior(ja.defesa, extra.defesa);
            r.aparar = Maior(ja.aparar, extra.aparar);
            r.adrenalina = Maior(ja.adrenalina, extra.adrenalina);
            r.parada = JuntarNomes(ja.parada, extra.parada);
            return r;
        }

        /// <summary>
        /// Applies each pair of b onto a through PorRes, starting from a's text. Example: a
        /// "Fire=Resistant" and b "Fire=Immune,Frost=SlightlyResistant" give
        /// "Fire=Immune,Frost=SlightlyResistant". Pairs whose type or modifier does not parse are
        /// skipped by the empty catch.
        /// </summary>
        private static string MesclarRes(string a, string b)
        {
            string resultado = a;
            // A null b becomes one empty entry, which fails the length check, so a is returned as
            // it was.
            string[] pares = (b == null ? "" : b).Split(',');
            foreach (string entrada in pares)
            {
                string[] p = entrada.Split('=');
                if (p.Length != 2 || p[0] == "") continue;
                try
                {
                    HitData.DamageType tipo = (HitData.DamageType)Enum.Parse(typeof(HitData.DamageType), p[0]);
                    HitData.DamageModifier mod = (HitData.DamageModifier)Enum.Parse(typeof(HitData.DamageModifier), p[1]);
                    resultado = PorRes(resultado, tipo, mod);
                }
                catch { }
            }
            return resultado;
        }

        /// <summary>
        /// Rebuilds the comma list one entry at a time. The entry for tipo is replaced only when
        /// the new modifier is stronger, and the pair is appended at the end when the type was
        /// absent. Entries without exactly one '=' are dropped during the rebuild.
        /// </summary>
        private static string PorRes(string atual, HitData.DamageType tipo, HitData.DamageModifier mod)
        {
            // Weak modifiers are ignored outright, so every entry this method adds is
            // SlightlyResistant or stronger.
            if (Forca(mod) < 3) return atual;
            string nome = tipo.ToString();
            string valor = mod.ToString();
            int novo = Forca(mod);
            string[] partes = (atual == null ? "" : atual).Split(',');
            string junto = "";
            bool mexido = false;
            for (int i = 0; i < partes.Length; i++)
            {
                string[] p = partes[i].Split('=');
                if (p.Length != 2 || p[0] == "") continue;
                string fica = partes[i];
                // Every entry with this type name is compared on its own, so duplicates in atual
                // are each raised separately. An entry whose modifier cannot be parsed is
                // overwritten by the new one.
                if (p[0] == nome)
                {
                    mexido = true;
                    try
                    {
                        HitData.DamageModifier antiga = (HitData.DamageModifier)Enum.Parse(typeof(HitData.DamageModifier), p[1]);
                        // Example: "Fire=SlightlyResistant" with Fire Resistant becomes
                        // "Fire=Resistant", because 4 is greater than 3. A second Fire
                        // SlightlyResistant leaves it unchanged.
                        if (novo > Forca(antiga)) fica = nome + "=" + valor;
                    }
                    catch { fica = nome + "=" + valor; }
                }
                if (junto != "") junto += ",";
                junto += fica;
            }
            if (!mexido)
            {
                if (junto != "") junto += ",";
                junto += nome + "=" + valor;
            }
            return junto;
        }

        /// <summary>
        /// Ranks modifiers so that stronger protection gives a larger number, from Immune at 6 down
        /// to Weak at -1; any other value gives -2. Ignore ranks 2, below the threshold of 3, so it
        /// is never carried as a resistance.
        /// </summary>
        private static int Forca(HitData.DamageModifier mod)
        {
            if (mod == HitData.DamageModifier.Immune) return 6;
            if (mod == HitData.DamageModifier.VeryResistant) return 5;
            if (mod == HitData.DamageModifier.Resistant) return 4;
            if (mod == HitData.DamageModifier.SlightlyResistant) return 3;
            if (mod == HitData.DamageModifier.Ignore) return 2;
            if (mod == HitData.DamageModifier.Normal) return 1;
            if (mod == HitData.DamageModifier.SlightlyWeak) return 0;
            if (mod == HitData.DamageModifier.Weak) return -1;
            return -2;
        }

        /// <summary>
        /// Writes all 13 fields as one pipe-separated string in a fixed order: five elements,
        /// resistances, equip, attack, block, defense, parry, perfect-block effect, adrenaline.
        /// LerGravado reads by these exact positions, so any new field has to be appended at the
        /// end.
        /// </summary>
        private static void Gravar(ItemDrop.ItemData item, Bonus bonus)
        {
            if (item.m_customData == null) item.m_customData = new Dictionary<string, string>();
            item.m_customData[Chave] = Num(bonus.fogo) + "|" + Num(bonus.gelo) + "|" + Num(bonus.raio) + "|"
                + Num(bonus.veneno) + "|" + Num(bonus.espirito) + "|" + Limpo(bonus.resistencias) + "|"
                + Limpo(bonus.equipar) + "|" + Limpo(bonus.ataque) + "|" + Num(bonus.bloqueio) + "|"
                + Num(bonus.defesa) + "|" + Num(bonus.aparar) + "|" + Limpo(bonus.parada) + "|"
                + Num(bonus.adrenalina);
        }

        /// <summary>
        /// Invariant culture always writes the decimal point as a dot, so Numero can parse the
        /// value back on any system locale.
        /// </summary>
        private static string Num(float valor)
        {
            return valor.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A null becomes empty text, so every field keeps its place between the separators.
        /// </summary>
        private static string Limpo(string texto)
        {
            if (texto == null) return "";
            return texto;
        }

        /// <summary>
        /// Reverses Gravar. It returns an empty Bonus when nothing is stored or when there are
        /// fewer than 8 fields. Strings with 8 to 11 fields fill only the first eight; 12 fields
        /// add block, defense, parry and the perfect-block effect; adrenaline needs 13.
        /// </summary>
        public static Bonus LerGravado(ItemDrop.ItemData item)
        {
            Bonus b = new Bonus();
            // Patches call this on every damage, block, deflection and tooltip query, so each call
            // parses the string again rather than using a cached Bonus.
            if (item == null || item.m_customData == null) return b;
            string linha;
            if (!item.m_customData.TryGetValue(Chave, out linha) || linha == null) return b;
            string[] partes = linha.Split('|');
            if (partes.Length < 8) return b;
            b.fogo = Numero(partes[0]);
            b.gelo = Numero(partes[1]);
            b.raio = Numero(partes[2]);
            b.veneno = Numero(partes[3]);
            b.espirito = Numero(partes[4]);
            b.resistencias = partes[5];
            b.equipar = partes[6];
            b.ataque = partes[7];
            if (partes.Length >= 12)
            {
                b.bloqueio = Numero(partes[8]);
                b.defesa = Numero(partes[9]);
                b.aparar = Numero(partes[10]);
                b.parada = partes[11];
            }
            if (partes.Length >= 13) b.adrenalina = Numero(partes[12]);
            return b;
        }

        /// <summary>
        /// Text that does not parse reads as 0 instead of throwing, so a damaged field simply adds
        /// no bonus.
        /// </summary>
        private static float Numero(string texto)
        {
            float valor;
            if (float.TryParse(texto, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out valor))
                return valor;
            return 0f;
        }

        /// <summary>
        /// Preview for the window: it shows what the giver alone would pass, not the result merged
        /// with the receiver.
        /// </summary>
        private static string TextoPassa(ItemDrop.ItemData item)
        {
            Bonus b = LerDoItem(item);
            if (!b.Tem()) return "Nothing to pass.";
            return "Passes: " + b.Texto();
        }

        /// <summary>
        /// Names of the effects that ManterEfeitos has added to the player, so that it can later
        /// remove only those. This static list lasts across calls and across players.
        /// </summary>
        public static List<string> EfeitosLigados = new List<string>();

        /// <summary>
        /// Brings the player's status effects in line with the equip names stored on worn items. It
        /// collects the wanted names, removes tracked ones that are no longer wanted, then adds
        /// wanted ones that are missing.
        /// </summary>
        private static void ManterEfeitos(Player jogador)
        {
            List<string> quer = new List<string>();

            List<ItemDrop.ItemData> vestido = jogador.GetInventory().GetEquippedItems();
            for (int i = 0; i < vestido.Count; i++)
            {
                Bonus b = LerGravado(vestido[i]);
                AdicionarNomes(quer, b.equipar);
            }

            SEMan sem = jogador.GetSEMan();
            // With no SEMan, nothing changes and EfeitosLigados keeps its old entries.
            if (sem == null) return;

            // tira o que largou, sem mexer em efeito de item de fabrica
            for (int i = EfeitosLigados.Count - 1; i >= 0; i--)
            {
                // The loop runs backward so RemoveAt does not skip entries. A name that is still
                // wanted stays tracked.
                if (quer.Contains(EfeitosLigados[i])) continue;
                // When a worn item grants the same effect itself, both the effect and its tracking
                // entry are left in place.
                if (EfeitoNativo(jogador, EfeitosLigados[i])) continue;
                StatusEffect antigo = AcharEfeito(EfeitosLigados[i]);
                // The name is untracked even when ObjectDB has no matching StatusEffect to remove.
                if (antigo != null) sem.RemoveStatusEffect(antigo, true);
                EfeitosLigados.RemoveAt(i);
            }

            for (int i = 0; i < quer.Count; i++)
            {
                StatusEffect efeito = AcharEfeito(quer[i]);
                if (efeito == null) continue;
                // Adding only when absent avoids restarting an effect the player already has. A
                // wanted name that is already on the player from another source is still tracked
                // here, and may later be removed by this method unless EfeitoNativo matches it.
                if (!sem.HaveStatusEffect(efeito)) sem.AddStatusEffect(efeito, false);
                if (!EfeitosLigados.Contains(quer[i])) EfeitosLigados.Add(quer[i]);
            }
        }

        /// <summary>
        /// True when any worn item's own equip or set effect matches the name by m_name or by
        /// object name, the same two keys AcharEfeito uses.
        /// </summary>
        private static bool EfeitoNativo(Player jogador, string nome)
        {
            if (jogador == null || jogador.GetInventory() == null || nome == null || nome == "") return false;
            List<ItemDrop.ItemData> vestido = jogador.GetInventory().GetEquippedItems();
            for (int i = 0; i < vestido.Count; i++)
            {
                ItemDrop.ItemData item = vestido[i];
                if (item == null || item.m_shared == null) continue;
                if (EfeitoEh(item.m_shared.m_equipStatusEffect, nome)) return true;
                if (EfeitoEh(item.m_shared.m_setStatusEffect, nome)) return true;
            }
            return false;
        }

        private static bool EfeitoEh(StatusEffect efeito, string nome)
        {
            if (efeito == null || nome == null || nome == "") return false;
            if (efeito.m_name == nome) return true;
            if (efeito.name == nome) return true;
            return false;
        }

        /// <summary>
        /// Turns "Fire=Immune,Pierce=Resistant" into "resistance to fire, pierce". Types without a
        /// mapping, such as Chop, keep their enum spelling, and input with no valid pair gives
        /// "resistance".
        /// </summary>
        private static string NomeRes(string res)
        {
            string texto = "";
            string[] itens = res.Split(',');
            foreach (string item in itens)
            {
                string[] par = item.Split('=');
                if (par.Length != 2 || par[0] == "") continue;
                string nome = par[0];
                if (nome == "Pierce") nome = "pierce";
                else if (nome == "Slash") nome = "slash";
                else if (nome == "Blunt") nome = "blunt";
                else if (nome == "Fire") nome = "fire";
                else if (nome == "Frost") nome = "frost";
                else if (nome == "Lightning") nome = "lightning";
                else if (nome == "Poison") nome = "poison";
                else if (nome == "Spirit") nome = "spirit";
                if (texto != "") texto += ", ";
                texto += nome;
            }
            if (texto == "") return "resistance";
            return "resistance to " + texto;
        }

        /// <summary>
        /// Returns the display name and the object name, joined by a comma when they differ. For
        /// example, m_name "A" and name "B" give "A,B", so later lookups can match either name.
        /// ManterEfeitos may resolve both names to the same effect, and HaveStatusEffect then stops
        /// the second add.
        /// </summary>
        private static string NomeEfeito(StatusEffect efeito)
        {
            if (efeito == null) return "";
            string noJogo = efeito.m_name == null ? "" : efeito.m_name;
            string doObjeto = efeito.name == null ? "" : efeito.name;
            if (noJogo != "" && doObjeto != "" && noJogo != doObjeto) return noJogo + "," + doObjeto;
            if (noJogo != "") return noJogo;
            return doObjeto;
        }

        /// <summary>
        /// Name-list merge used by Juntar; it is the same operation as Acrescentar.
        /// </summary>
        private static string JuntarNomes(string a, string b)
        {
            return Acrescentar(a, b);
        }

        /// <summary>
        /// Appends each name from nomes that is not already present, keeping the existing order:
        /// lista "A,B" and nomes "B,C" give "A,B,C". Empty entries are skipped, and a null lista
        /// becomes empty text.
        /// </summary>
        private static string Acrescentar(string lista, string nomes)
        {
            string resultado = lista == null ? "" : lista;
            if (nomes == null || nomes == "") return resultado;
            string[] itens = nomes.Split(',');
            foreach (string item in itens)
            {
                if (item == "") continue;
                if (ContemNome(resultado, item)) continue;
                if (resultado != "") resultado += ",";
                resultado += item;
            }
            return resultado;
        }

        /// <summary>
        /// Matches whole entries exactly and case-sensitively, so "A" does not match "AB" or "a".
        /// </summary>
        private static bool ContemNome(string lista, string nome)
        {
            if (lista == null || lista == "") return false;
            string[] itens = lista.Split(',');
            foreach (string item in itens)
            {
                if (item == nome) return true;
            }
            return false;
        }

        /// <summary>
        /// The same union as Acrescentar, but into the List that ManterEfeitos builds, with empty
        /// names and repeats skipped.
        /// </summary>
        private static void AdicionarNomes(List<string> quer, string nomes)
        {
            if (nomes == null || nomes == "") return;
            string[] itens = nomes.Split(',');
            for (int i = 0; i < itens.Length; i++)
            {
                if (itens[i] == "" || quer.Contains(itens[i])) continue;
                quer.Add(itens[i]);
            }
        }

        /// <summary>
        /// Collapses the name list into at most two phrases for Texto: "stealth" if any name is
        /// stealth-related, and "inherited effect" if any other name is present. Both together read
        /// "stealth, inherited effect".
        /// </summary>
        private static string DescreverEfeitos(string nomes)
        {
            bool furtivo = false;
            bool outro = false;
            string[] itens = nomes.Split(',');
            for (int i = 0; i < itens.Length; i++)
            {
                if (itens[i] == "") continue;
                if (EhFurtividade(itens[i])) furtivo = true;
                else outro = true;
            }
            string resumo = "";
            if (furtivo) resumo = "stealth";
            if (outro)
            {
                if (resumo != "") resumo += ", ";
                resumo += "inherited effect";
            }
            return resumo;
        }

        /// <summary>
        /// First looks for the substrings in the lowercased name. Failing that, it checks an
        /// SE_Stats effect with that name in ObjectDB for a stealth modifier or a Sneak skill
        /// field.
        /// </summary>
        private static bool EhFurtividade(string nome)
        {
            string minus = nome.ToLower();
            if (minus.IndexOf("sneak") >= 0 || minus.IndexOf("troll") >= 0
                || minus.IndexOf("stealth") >= 0 || minus.IndexOf("furt") >= 0)
                return true;
            StatusEffect efeito = AcharEfeito(nome);
            SE_Stats stats = efeito as SE_Stats;
            if (stats == null) return false;
            if (stats.m_stealthModifier > 0.01f) return true;
            if (stats.m_skillLevel == Skills.SkillType.Sneak || stats.m_skillLevel2 == Skills.SkillType.Sneak) return true;
            return false;
        }

        /// <summary>
        /// Searches ObjectDB's status effects in order and returns the first whose m_name or object
        /// name equals the text. It returns null while ObjectDB.instance is null, so no stored
        /// effect resolves before then.
        /// </summary>
        public static StatusEffect AcharEfeito(string nome)
        {
            if (nome == null || nome == "" || ObjectDB.instance == null || ObjectDB.instance.m_StatusEffects == null) return null;
            List<StatusEffect> lista = ObjectDB.instance.m_StatusEffects;
            for (int i = 0; i < lista.Count; i++)
            {
                StatusEffect efeito = lista[i];
                if (efeito == null) continue;
                if (efeito.m_name == nome) return efeito;
                if (efeito.name == nome) return efeito;
            }
            return null;
        }

        /// <summary>
        /// Raises each elemental part to the stored value but never lowers it; physical damage is
        /// left alone. Native fire 10 with stored 25 gives 25, while native 30 stays 30.
        /// </summary>
        public static void AplicarDano(ref HitData.DamageTypes dano, Bonus bonus)
        {
            if (bonus.fogo > dano.m_fire) dano.m_fire = bonus.fogo;
            if (bonus.gelo > dano.m_frost) dano.m_frost = bonus.gelo;
            if (bonus.raio > dano.m_lightning) dano.m_lightning = bonus.raio;
            if (bonus.veneno > dano.m_poison) dano.m_poison = bonus.veneno;
            if (bonus.espirito > dano.m_spirit) dano.m_spirit = bonus.espirito;
        }

        /// <summary>
        /// Writes a stored modifier only when it outranks the current one. A current Fire Weak (-1)
        /// with a stored Fire=Resistant (4) becomes Resistant, while a current Immune is kept.
        /// Pairs that fail to parse are skipped.
        /// </summary>
        public static void AplicarRes(ref HitData.DamageModifiers mods, string res)
        {
            if (res == null || res == "") return;
            string[] itens = res.Split(',');
            foreach (string item in itens)
            {
                string[] par = item.Split('=');
                if (par.Length != 2) continue;
                try
                {
                    HitData.DamageType tipo = (HitData.DamageType)Enum.Parse(typeof(HitData.DamageType), par[0]);
                    HitData.DamageModifier mod = (HitData.DamageModifier)Enum.Parse(typeof(HitData.DamageModifier), par[1]);
                    if (Forca(mod) <= Forca(LerMod(mods, tipo))) continue;
                    EscreverMod(ref mods, tipo, mod);
                }
                catch { }
            }
        }

        /// <summary>
        /// Maps a damage type to its field. Any other type reads as Normal, and EscreverMod ignores
        /// it, so such a pair has no effect.
        /// </summary>
        private static HitData.DamageModifier LerMod(HitData.DamageModifiers mods, HitData.DamageType tipo)
        {
            if (tipo == HitData.DamageType.Blunt) return mods.m_blunt;
            if (tipo == HitData.DamageType.Slash) return mods.m_slash;
            if (tipo == HitData.DamageType.Pierce) return mods.m_pierce;
            if (tipo == HitData.DamageType.Chop) return mods.m_chop;
            if (tipo == HitData.DamageType.Pickaxe) return mods.m_pickaxe;
            if (tipo == HitData.DamageType.Fire) return mods.m_fire;
            if (tipo == HitData.DamageType.Frost) return mods.m_frost;
            if (tipo == HitData.DamageType.Lightning) return mods.m_lightning;
            if (tipo == HitData.DamageType.Poison) return mods.m_poison;
            if (tipo == HitData.DamageType.Spirit) return mods.m_spirit;
            return HitData.DamageModifier.Normal;
        }

        private static void EscreverMod(ref HitData.DamageModifiers mods, HitData.DamageType tipo, HitData.DamageModifier mod)
        {
            if (tipo == HitData.DamageType.Blunt) mods.m_blunt = mod;
            else if (tipo == HitData.DamageType.Slash) mods.m_slash = mod;
            else if (tipo == HitData.DamageType.Pierce) mods.m_pierce = mod;
            else if (tipo == HitData.DamageType.Chop) mods.m_chop = mod;
            else if (tipo == HitData.DamageType.Pickaxe) mods.m_pickaxe = mod;
            else if (tipo == HitData.DamageType.Fire) mods.m_fire = mod;
            else if (tipo == HitData.DamageType.Frost) mods.m_frost = mod;
            else if (tipo == HitData.DamageType.Lightning) mods.m_lightning = mod;
            else if (tipo == HitData.DamageType.Poison) mods.m_poison = mod;
            else if (tipo == HitData.DamageType.Spirit) mods.m_spirit = mod;
        }

        /// <summary>
        /// Copies the custom data of the first item seen with a non-empty fused string during a
        /// crafting call. Later calls do nothing until LimparPeca clears the copy.
        /// </summary>
        private static void GuardarPeca(ItemDrop.ItemData item)
        {
            if (DadosMelhoria != null) return;
            if (item == null || item.m_customData == null) return;
            string linha;
            if (!item.m_customData.TryGetValue(Chave, out linha) || linha == null || linha == "") return;
            DadosMelhoria = new Dictionary<string, string>(item.m_customData);
            if (item.m_shared != null) NomeMelhoria = item.m_shared.m_name;
            if (item.m_dropPrefab != null) PrefabMelhoria = item.m_dropPrefab.name;
        }

        /// <summary>
        /// Pastes the copy into an added item that matches by shared name or by drop-prefab name.
        /// Only missing or empty keys are filled, so values the new item already has are never
        /// overwritten.
        /// </summary>
        private static void ColarPeca(ItemDrop.ItemData item)
        {
            if (DadosMelhoria == null || item == null) return;
            bool mesma = false;
            if (NomeMelhoria != null && item.m_shared != null && item.m_shared.m_name == NomeMelhoria) mesma = true;
            if (!mesma && PrefabMelhoria != null && item.m_dropPrefab != null && item.m_dropPrefab.name == PrefabMelhoria) mesma = true;
            if (!mesma) return;
            if (item.m_customData == null) item.m_customData = new Dictionary<string, string>();
            foreach (KeyValuePair<string, string> par in DadosMelhoria)
            {
                string agora;
                if (!item.m_customData.TryGetValue(par.Key, out agora) || agora == null || agora == "")
                    item.m_customData[par.Key] = par.Value;
            }
        }

        /// <summary>
        /// Called at both the start and end of each DoCrafting, so a copy never carries into a
        /// later, unrelated item add.
        /// </summary>
        private static void LimparPeca()
        {
            DadosMelhoria = null;
            NomeMelhoria = null;
            PrefabMelhoria = null;
        }

        // gravado vale mais que o do objeto
        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetDamage", new Type[] { typeof(int), typeof(float) })]
        private static class AoDano
        {
            private static void Postfix(ItemDrop.ItemData __instance, ref HitData.DamageTypes __result)
            {
                // An item with nothing stored gives an empty Bonus, and AplicarDano then leaves
                // the result unchanged.
                if (Plugin.Inst == null || !Plugin.Inst.Ligado.Value) return;
                Bonus b = LerGravado(__instance);
                AplicarDano(ref __result, b);
            }
        }

        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetBaseBlockPower", new Type[] { typeof(int) })]
        private static class AoBloqueio
        {
            private static void Postfix(ItemDrop.ItemData __instance, ref float __result)
            {
                // The stored block value acts as a floor on the value the game computed.
                if (Plugin.Inst == null || !Plugin.Inst.Ligado.Value) return;
                Bonus b = LerGravado(__instance);
                if (b.bloqueio > __result) __result = b.bloqueio;
            }
        }

        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetDeflectionForce", new Type[] { typeof(int) })]
        private static class AoDefesa
        {
            private static void Postfix(ItemDrop.ItemData __instance, ref float __result)
            {
                // The stored deflection value acts as a floor in the same way.
                if (Plugin.Inst == null || !Plugin.Inst.Ligado.Value) return;
                Bonus b = LerGravado(__instance);
                if (b.defesa > __result) __result = b.defesa;
            }
        }

        [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
        private static class AoAparar
        {
            /// <summary>
            /// The triple-underscore parameters are Harmony's access to the private m_leftItem and
            /// m_rightItem fields. Both hands are prepared, and Postfix undoes the changes when
            /// BlockAttack returns.
            /// </summary>
            private static void Prefix(Humanoid __instance, ItemDrop.ItemData ___m_leftItem, ItemDrop.ItemData ___m_rightItem)
            {
                TrocaParada.Entrar(__instance, ___m_leftItem, ___m_rightItem);
            }

            private static void Postfix()
            {
                TrocaParada.Sair();
            }
        }

        /// <summary>
        /// Keeps one undo record per hand. The depth counter makes only the outermost Entrar
        /// prepare and only the matching Sair restore, so a nested BlockAttack never saves values
        /// that are already changed as if they were the originals.
        /// </summary>
        private static class TrocaParada
        {
            private static int profundidade;
            private static ItemDrop.ItemData itemA;
            private static ItemDrop.ItemData itemB;
            private static float paradaA;
            private static float paradaB;
            private static float adrenalinaA;
            private static float adrenalinaB;
            private static StatusEffect efeitoA;
            private static StatusEffect efeitoB;
            private static bool mexeuA;
            private static bool mexeuB;
            /// <summary>
            /// Number of modifier pairs appended to each hand's list, which Restaurar removes from
            /// the end.
            /// </summary>
            private static int extrasA;
            private static int extrasB;

            public static void Entrar(Humanoid quem, ItemDrop.ItemData esquerda, ItemDrop.ItemData direita)
            {
                if (profundidade == 0) Preparar(quem, esquerda, direita);
                profundidade++;
            }

            public static void Sair()
            {
                profundidade--;
                if (profundidade > 0) return;
                // Resetting to zero stops a Sair without a matching Entrar from leaving the
                // counter negative.
                profundidade = 0;
                Restaurar(itemA, paradaA, adrenalinaA, efeitoA, mexeuA, extrasA);
                Restaurar(itemB, paradaB, adrenalinaB, efeitoB, mexeuB, extrasB);
                itemA = null;
                itemB = null;
                mexeuA = false;
                mexeuB = false;
                extrasA = 0;
                extrasB = 0;
            }

            /// <summary>
            /// The injected pairs were appended last, so removing the same count from the end
            /// undoes them as long as nothing else appended during the block. The three parry
            /// fields are put back only when PrepararItem reported a change.
            /// </summary>
            private static void Restaurar(ItemDrop.ItemData item, float parada, float adrenalina, StatusEffect efeito, bool mexeu, int extras)
            {
                if (item != null && item.m_shared != null && item.m_shared.m_damageModifiers != null)
                {
                    while (extras > 0 && item.m_shared.m_damageModifiers.Count > 0)
                    {
                        item.m_shared.m_damageModifiers.RemoveAt(item.m_shared.m_damageModifiers.Count - 1);
                        extras--;
                    }
                }
                if (!mexeu || item == null || item.m_shared == null) return;
                item.m_shared.m_timedBlockBonus = parada;
                item.m_shared.m_perfectBlockAdrenaline = adrenalina;
                item.m_shared.m_perfectBlockStatusEffect = efeito;
            }

            /// <summary>
            /// Clears the old state first, so a disabled mod or a character other than the local
            /// player leaves nothing to restore.
            /// </summary>
            private static void Preparar(Humanoid quem, ItemDrop.ItemData esquerda, ItemDrop.ItemData direita)
            {
                mexeuA = false;
                mexeuB = false;
                itemA = null;
                itemB = null;
                if (Plugin.Inst == null || !Plugin.Inst.Ligado.Value || quem != Player.m_localPlayer) return;
                mexeuA = PrepararItem(esquerda, out itemA, out paradaA, out adrenalinaA, out efeitoA, out extrasA);
                mexeuB = PrepararItem(direita, out itemB, out paradaB, out adrenalinaB, out efeitoB, out extrasB);
            }

            /// <summary>
            /// Only raises the parry bonus and adrenaline, sets the perfect-block effect only when
            /// the item has none, and injects stored resistances. It returns true with the original
            /// values when anything changed. Example: a native bonus of 1.5 with stored aparar 2.5
            /// becomes 2.5 during the block and 1.5 afterwards.
            /// </summary>
            private static bool PrepararItem(ItemDrop.ItemData item, out ItemDrop.ItemData guardado, out float parada, out float adrenalina, out StatusEffect efeito, out int extras)
            {
                guardado = null;
                parada = 0f;
                adrenalina = 0f;
                efeito = null;
                extras = 0;
                if (item == null || item.m_shared == null) return false;
                Bonus b = Plugin.LerGravado(item);
                float paradaAntes = item.m_shared.m_timedBlockBonus;
                float adrenalinaAntes = item.m_shared.m_perfectBlockAdrenaline;
                StatusEffect efeitoAntes = item.m_shared.m_perfectBlockStatusEffect;

                bool mexeu = false;
                if (b.aparar > paradaAntes) { item.m_shared.m_timedBlockBonus = b.aparar; mexeu = true; }
                if (b.adrenalina > adrenalinaAntes) { item.m_shared.m_perfectBlockAdrenaline = b.adrenalina; mexeu = true; }
                if (efeitoAntes == null && b.parada != null && b.parada != "")
                {
                    // Only the first stored name is tried. NomeEfeito can store two names for one
                    // effect, and either one resolves through AcharEfeito.
                    StatusEffect efeitoNovo = Plugin.AcharEfeito(b.parada.Split(',')[0]);
                    if (efeitoNovo != null)
                    {
                        item.m_shared.m_perfectBlockStatusEffect = efeitoNovo;
                        mexeu = true;
                    }
                }
                // Stored resistances are injected into shields here too, while AoResistencia skips
                // shields when it builds the player's damage modifiers.
                extras = InjetarRes(item, b.resistencias);
                if (extras > 0) mexeu = true;
                if (!mexeu) return false;
                guardado = item;
                parada = paradaAntes;
                adrenalina = adrenalinaAntes;
                efeito = efeitoAntes;
                return true;
            }

            /// <summary>
            /// Appends one pair for each stored resistance that is at least SlightlyResistant and
            /// stronger than the best entry already listed for that type, and returns how many were
            /// added. A list created here because it was null remains as an empty list after
            /// Restaurar.
            /// </summary>
            private static int InjetarRes(ItemDrop.ItemData item, string res)
            {
                if (item == null || item.m_shared == null || res == null || res == "") return 0;
                if (item.m_shared.m_damageModifiers == null)
                    item.m_shared.m_damageModifiers = new List<HitData.DamageModPair>();
                int cont = 0;
                string[] itens = res.Split(',');
                foreach (string entrada in itens)
                {
                    string[] par = entrada.Split('=');
                    if (par.Length != 2) continue;
                    try
                    {
                        HitData.DamageType tipo = (HitData.DamageType)Enum.Parse(typeof(HitData.DamageType), par[0]);
                        HitData.DamageModifier mod = (HitData.DamageModifier)Enum.Parse(typeof(HitData.DamageModifier), par[1]);
                        if (Plugin.Forca(mod) < 3) continue;
                        if (Plugin.Forca(mod) <= Plugin.Forca(ModNaLista(item, tipo))) continue;
                        HitData.DamageModPair novo = new HitData.DamageModPair();
                        novo.m_type = tipo;
                        novo.m_modifier = mod;
                        item.m_shared.m_damageModifiers.Add(novo);
                        cont++;
                    }
                    catch { }
                }
                return cont;
            }

            /// <summary>
            /// Best modifier listed for the type, starting from Normal, so a list with only weak
            /// entries reports Normal. Pairs added earlier in the same InjetarRes loop count too:
            /// "Fire=Immune,Fire=Resistant" adds one pair, but "Fire=Resistant,Fire=Immune" adds
            /// two.
            /// </summary>
            private static HitData.DamageModifier ModNaLista(ItemDrop.ItemData item, HitData.DamageType tipo)
            {
                List<HitData.DamageModPair> lista = item.m_shared.m_damageModifiers;
                HitData.DamageModifier melhor = HitData.DamageModifier.Normal;
                for (int i = 0; i < lista.Count; i++)
                {
                    if (lista[i].m_type == tipo && Plugin.Forca(lista[i].m_modifier) > Plugin.Forca(melhor))
                        melhor = lista[i].m_modifier;
                }
                return melhor;
            }
        }

        // quadro e aparo do mesmo item, vale o maior
        [HarmonyPatch(typeof(ItemDrop.ItemData), "AddBlockTooltip")]
        private static class MostraAparo
        {
            private static ItemDrop.ItemData item;
            private static bool mexeuAparo;
            private static bool mexeuAdrenalina;
            private static float aparoAntes;
            private static float adrenalinaAntes;

            /// <summary>
            /// Raises the parry bonus and adrenaline to the stored values just while the block
            /// tooltip is built, and records the old values for Postfix. item stays null when
            /// neither field changed.
            /// </summary>
            private static void Prefix(ItemDrop.ItemData __instance)
            {
                item = null;
                mexeuAparo = false;
                mexeuAdrenalina = false;
                if (Plugin.Inst == null || !Plugin.Inst.Ligado.Value || __instance == null || __instance.m_shared == null) return;
                Bonus b = Plugin.LerGravado(__instance);
                if (b.aparar > __instance.m_shared.m_timedBlockBonus)
                {
                    aparoAntes = __instance.m_shared.m_timedBlockBonus;
                    __instance.m_shared.m_timedBlockBonus = b.aparar;
                    mexeuAparo = true;
                    item = __instance;
                }
                if (b.adrenalina > __instance.m_shared.m_perfectBlockAdrenaline)
                {
                    adrenalinaAntes = __instance.m_shared.m_perfectBlockAdrenaline;
                    __instance.m_shared.m_perfectBlockAdrenaline = b.adrenalina;
                    mexeuAdrenalina = true;
                    item = __instance;
                }
            }

            /// <summary>
            /// Restores only what Prefix changed, then clears the state so the next tooltip starts
            /// fresh.
            /// </summary>
            private static void Postfix()
            {
                if (item != null && item.m_shared != null)
                {
                    if (mexeuAparo) item.m_shared.m_timedBlockBonus = aparoAntes;
                    if (mexeuAdrenalina) item.m_shared.m_perfectBlockAdrenaline = adrenalinaAntes;
                }
                item = null;
                mexeuAparo = false;
                mexeuAdrenalina = false;
            }
        }

        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetTooltip", new Type[] { typeof(int) })]
        private static class AoDica
        {
            private static void Postfix(ItemDrop.ItemData __instance, ref string __result)
            {
                // Adds one line to the tooltip of any item whose stored values pass Tem. Items
                // whose stored values all fall below those thresholds show nothing extra.
                if (Plugin.Inst == null || !Plugin.Inst.Ligado.Value) return;
                Bonus b = LerGravado(__instance);
                if (!b.Tem()) return;
                __result += "\nFused attribute: " + b.Texto();
            }
        }

        [HarmonyPatch(typeof(Character), "GetDamageModifiers")]
        private static class AoResistencia
        {
            private static void Postfix(Character __instance, ref HitData.DamageModifiers __result)
            {
                if (Plugin.Inst == null || !Plugin.Inst.Ligado.Value) return;
                // Only the local player's modifiers are changed, on top of whatever the game
                // computed.
                if (__instance != Player.m_localPlayer) return;
                // em dano o escudo sai, so arma e armadura
                List<ItemDrop.ItemData> vestido = Player.m_localPlayer.GetInventory().GetEquippedItems();
                for (int i = 0; i < vestido.Count; i++)
                {
                    if (Familia(vestido[i]) == 2) continue;
                    Bonus b = LerGravado(vestido[i]);
                    // Each worn item can only strengthen the result through AplicarRes, so the
                    // order of the items does not matter.
                    AplicarRes(ref __result, b.resistencias);
                }
            }
        }

        [HarmonyPatch(typeof(Humanoid), "UpdateEquipmentStatusEffects")]
        private static class AoEquipar
        {
            private static void Postfix(Humanoid __instance)
            {
                // Syncs the stored equip effects right after the game updates equipment effects,
                // instead of waiting for the next Update.
                if (Plugin.Inst == null || !Plugin.Inst.Ligado.Value || __instance != Player.m_localPlayer) return;
                Plugin.ManterEfeitos(Player.m_localPlayer);
            }
        }

        [HarmonyPatch(typeof(Attack), "DoMeleeAttack")]
        private static class GolpePerto
        {
            /// <summary>
            /// Melee and projectile attacks both wrap TrocaEfeito. ___m_character is Harmony's
            /// access to the attacking character field of the Attack.
            /// </summary>
            private static void Prefix(Humanoid ___m_character) { TrocaEfeito.Entrar(___m_character); }
            private static void Postfix() { TrocaEfeito.Sair(); }
        }

        [HarmonyPatch(typeof(Attack), "FireProjectileBurst")]
        private static class GolpeLonge
        {
            private static void Prefix(Humanoid ___m_character) { TrocaEfeito.Entrar(___m_character); }
            private static void Postfix() { TrocaEfeito.Sair(); }
        }

        /// <summary>
        /// Same depth pattern as TrocaParada, but for one weapon's attack effect.
        /// </summary>
        private static class TrocaEfeito
        {
            private static int profundidade;
            private static ItemDrop.ItemData item;
            private static StatusEffect anterior;

            public static void Entrar(Humanoid quem)
            {
                if (profundidade == 0) Preparar(quem);
                profundidade++;
            }

            public static void Sair()
            {
                profundidade--;
                if (profundidade > 0) return;
                profundidade = 0;
                // Restores the saved value. Preparar only changes a weapon whose attack effect was
                // null, so the saved value is null.
                if (item != null && item.m_shared != null) item.m_shared.m_attackStatusEffect = anterior;
                item = null;
                anterior = null;
            }

            private static void Preparar(Humanoid quem)
            {
                item = null;
                anterior = null;
                // Acts only for the local player's current weapon, and never replaces an attack
                // effect the weapon already has.
                if (Plugin.Inst == null || !Plugin.Inst.Ligado.Value || quem != Player.m_localPlayer) return;
                ItemDrop.ItemData arma = quem.GetCurrentWeapon();
                if (arma == null || arma.m_shared == null) return;
                if (arma.m_shared.m_attackStatusEffect != null) return;
                Bonus b = LerGravado(arma);
                // Only the first stored name is tried, as for the perfect-block effect.
                StatusEffect efeito = b.ataque == null ? null : AcharEfeito(b.ataque.Split(',')[0]);
                if (efeito == null) return;
                item = arma;
                anterior = arma.m_shared.m_attackStatusEffect;
                arma.m_shared.m_attackStatusEffect = efeito;
            }
        }

        [HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
        private static class SoltaCursor
        {
            /// <summary>
            /// Runs after the camera sets mouse capture each frame and forces the cursor unlocked
            /// and visible while the window is open, so the buttons can be clicked.
            /// </summary>
            private static void Postfix()
            {
                if (!Plugin.Aberto) return;
                ZCursor.LockState = CursorLockMode.None;
                ZCursor.Show();
            }
        }

        [HarmonyPatch(typeof(Player), "TakeInput")]
        private static class SemJogo
        {
            private static void Postfix(ref bool __result)
            {
                // Reports no input while the window is open, which is what keeps the character
                // still, as the help text in OnGUI says.
                if (Plugin.Aberto) __result = false;
            }
        }

        [HarmonyPatch(typeof(PlayerController), "TakeInput")]
        private static class SemComando
        {
            private static void Postfix(ref bool __result)
            {
                // The controller-level input check is blocked the same way.
                if (Plugin.Aberto) __result = false;
            }
        }

        [HarmonyPatch(typeof(Menu), "Update")]
        private static class SemPausa
        {
            /// <summary>
            /// Returning false skips the original Menu.Update. It is skipped in the frame where
            /// Plugin.Update already closed the window with Escape, and this prefix also closes the
            /// window on Escape itself. Whichever of the two runs first in that frame, the pause
            /// menu does not open.
            /// </summary>
            private static bool Prefix()
            {
                if (Plugin.quadroSemPausa == Time.frameCount) return false;
                if (!Plugin.Aberto || !ZInput.GetKeyDown(KeyCode.Escape, true)) return true;
                Plugin.Aberto = false;
                Plugin.quadroSemPausa = Time.frameCount;
                return false;
            }
        }

        [HarmonyPatch(typeof(ZInput), "GetMouseDelta")]
        private static class SemOlhar
        {
            private static bool Prefix(ref Vector2 __result)
            {
                // A zero mouse delta stops camera look while the window is open, and returning
                // false skips the original.
                if (!Plugin.Aberto) return true;
                __result = Vector2.zero;
                return false;
            }
        }

        [HarmonyPatch(typeof(ZInput), "GetMouseButton")]
        private static class SemClique
        {
            private static bool Prefix(ref bool __result)
            {
                // Mouse-button queries through ZInput read as not pressed while the window is
                // open. Unity's IMGUI reads its own events, so the window's buttons still work.
                if (!Plugin.Aberto) return true;
                __result = false;
                return false;
            }
        }

        [HarmonyPatch(typeof(ZInput), "GetMouseButtonUp")]
        private static class SemSolta
        {
            private static bool Prefix(ref bool __result)
            {
                // Button releases read as not happening for the same reason.
                if (!Plugin.Aberto) return true;
                __result = false;
                return false;
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
        private static class GuardaMelhoria
        {
            /// <summary>
            /// Brackets DoCrafting. The prefix raises the depth, clears any old copy, and copies
            /// the fused data of the item being upgraded, read through reflection. Between Prefix
            /// and Postfix, the RemoveItem and AddItem patches capture and paste that data.
            /// </summary>
            private static void Prefix(InventoryGui __instance)
            {
                Plugin.DentroMelhoria++;
                Plugin.LimparPeca();
                if (Plugin.CampoMelhoria == null) return;
                ItemDrop.ItemData upar = Plugin.CampoMelhoria.GetValue(__instance) as ItemDrop.ItemData;
                Plugin.GuardarPeca(upar);
            }

            private static void Postfix()
            {
                Plugin.DentroMelhoria--;
                // Clamped at zero so that a Postfix without a matching Prefix cannot make the
                // counter negative.
                if (Plugin.DentroMelhoria < 0) Plugin.DentroMelhoria = 0;
                Plugin.LimparPeca();
            }
        }

        [HarmonyPatch(typeof(Inventory), "RemoveItem", new Type[] { typeof(ItemDrop.ItemData) })]
        private static class GuardaAoTirar
        {
            private static void Prefix(ItemDrop.ItemData item)
            {
                // Fallback capture during crafting: if nothing was copied yet, the first removed
                // item carrying fused data is copied.
                if (Plugin.DentroMelhoria <= 0) return;
                Plugin.GuardarPeca(item);
            }
        }

        [HarmonyPatch(typeof(Inventory), "AddItem", new Type[] { typeof(string), typeof(int), typeof(int), typeof(int), typeof(long), typeof(string), typeof(Vector2i), typeof(bool), typeof(bool), typeof(bool) })]
        private static class CopiaNaMelhoria
        {
            private static void Postfix(ItemDrop.ItemData __result)
            {
                // While crafting runs, the added item receives the copy. ColarPeca itself checks
                // that the added item is the same kind as the captured one.
                if (Plugin.DentroMelhoria <= 0) return;
                Plugin.ColarPeca(__result);
            }
        }

        [HarmonyPatch(typeof(Inventory), "AddItem", new Type[] { typeof(string), typeof(int), typeof(int), typeof(int), typeof(long), typeof(string), typeof(bool), typeof(bool) })]
        private static class CopiaNaMelhoriaCurta
        {
            private static void Postfix(ItemDrop.ItemData __result)
            {
                // The shorter AddItem overload is handled the same way, so either path that adds
                // the crafted item gets the copy.
                if (Plugin.DentroMelhoria <= 0) return;
                Plugin.ColarPeca(__result);
            }
        }
    }
}
