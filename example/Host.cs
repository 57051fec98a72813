// The host's part, as the loader and the game would do it: loads the plugin, makes the local
// player with a small bag, and runs frames.
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using UnityEngine;

namespace Example
{
    public class Host
    {
        private GameObject plugins;
        private GameObject menu;
        private GameObject camera;

        /// <summary>
        /// Does what the loader does: adds each [BepInPlugin] class of the plugin's assembly to a
        /// GameObject, which runs its Awake.
        /// </summary>
        public static Host Load()
        {
            Host host = new Host();
            host.plugins = new GameObject("BepInEx_Manager");
            foreach (Type tipo in Assembly.Load("FundeAtributo").GetTypes())
            {
                if (tipo.GetCustomAttribute<BepInPlugin>() == null) continue;
                MethodInfo adicionar = typeof(GameObject).GetMethod("AddComponent").MakeGenericMethod(tipo);
                adicionar.Invoke(host.plugins, BindingFlags.DoNotWrapExceptions, null, null, null);
            }
            host.menu = new GameObject("Menu");
            host.menu.AddComponent<Menu>();
            host.camera = new GameObject("GameCamera");
            host.camera.AddComponent<GameCamera>();
            return host;
        }

        /// <summary>
        /// Registers the prefabs and effects in ObjectDB and makes the local player with one of
        /// each prefab in the bag.
        /// </summary>
        public static Player MakePlayer()
        {
            ObjectDB db = new GameObject("ObjectDB").AddComponent<ObjectDB>();
            ObjectDB.instance = db;
            StatusEffect queima = Efeito(db, new StatusEffect(), "$se_burning", "Burning");
            StatusEffect contra = Efeito(db, new StatusEffect(), "$se_riposte", "Riposte");
            StatusEffect silencio = Efeito(db, new SE_Stats { m_stealthModifier = 0.25f }, "$se_hush", "Hush");

            ItemDrop.ItemData.SharedData fogo = Peca(db, "SwordFire", "Fire sword", ItemDrop.ItemData.ItemType.OneHandedWeapon);
            fogo.m_damages.m_fire = 12.5f;
            fogo.m_attackStatusEffect = queima;
            Peca(db, "SwordIron", "Iron sword", ItemDrop.ItemData.ItemType.OneHandedWeapon);
            ItemDrop.ItemData.SharedData torre = Peca(db, "ShieldTower", "Tower shield", ItemDrop.ItemData.ItemType.Shield);
            torre.m_blockPower = 40f;
            torre.m_deflectionForce = 30f;
            torre.m_timedBlockBonus = 2f;
            torre.m_perfectBlockAdrenaline = 5f;
            torre.m_perfectBlockStatusEffect = contra;
            torre.m_damageModifiers.Add(new HitData.DamageModPair { m_type = HitData.DamageType.Fire, m_modifier = HitData.DamageModifier.Resistant });
            ItemDrop.ItemData.SharedData madeira = Peca(db, "ShieldWood", "Wood shield", ItemDrop.ItemData.ItemType.Shield);
            madeira.m_blockPower = 10f;
            madeira.m_deflectionForce = 10f;
            madeira.m_timedBlockBonus = 1f;
            ItemDrop.ItemData.SharedData tunica = Peca(db, "TunicHush", "Hush tunic", ItemDrop.ItemData.ItemType.Chest);
            tunica.m_equipStatusEffect = silencio;
            tunica.m_damageModifiers.Add(new HitData.DamageModPair { m_type = HitData.DamageType.Frost, m_modifier = HitData.DamageModifier.Resistant });
            Peca(db, "HelmetBronze", "Bronze helmet", ItemDrop.ItemData.ItemType.Helmet);
            Peca(db, "Wood", "Wood", ItemDrop.ItemData.ItemType.Material);

            Player jogador = new GameObject("Player").AddComponent<Player>();
            Player.m_localPlayer = jogador;
            foreach (GameObject prefab in db.m_items) jogador.GetInventory().AddItem(prefab.name, 1, 1, 0, 0L, "", false, false);
            return jogador;
        }

        private static StatusEffect Efeito(ObjectDB db, StatusEffect efeito, string nome, string asset)
        {
            efeito.m_name = nome;
            efeito.name = asset;
            db.m_StatusEffects.Add(efeito);
            return efeito;
        }

        /// <summary>
        /// Registers a prefab and the name it shows.
        /// </summary>
        private static ItemDrop.ItemData.SharedData Peca(ObjectDB db, string prefab, string nome, ItemDrop.ItemData.ItemType tipo)
        {
            GameObject objeto = new GameObject(prefab);
            ItemDrop.ItemData.SharedData dados = objeto.AddComponent<ItemDrop>().m_itemData.m_shared;
            dados.m_name = "$item_" + prefab.ToLower();
            dados.m_itemType = tipo;
            Localization.instance.AddWord(dados.m_name, nome);
            db.m_items.Add(objeto);
            return dados;
        }

        /// <summary>
        /// One frame: a line that names a KeyCode presses that key, any other non-empty line
        /// clicks the button with exactly that text. Returns what the renderer recorded.
        /// </summary>
        public List<string> Frame(string line, bool menuFirst = true)
        {
            Input.Keys.Clear();
            GUI.Screen.Clear();
            GUI.Clicked = null;
            if (Enum.IsDefined(typeof(KeyCode), line)) Input.Keys.Add((KeyCode)Enum.Parse(typeof(KeyCode), line));
            else if (line != "") GUI.Clicked = line;
            Time.frameCount++;
            if (menuFirst) menu.SendMessage("Update");
            camera.SendMessage("UpdateMouseCapture");
            plugins.SendMessage("Update");
            if (!menuFirst) menu.SendMessage("Update");
            plugins.SendMessage("OnGUI");
            return new List<string>(GUI.Screen);
        }
    }
}
