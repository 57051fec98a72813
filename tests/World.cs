using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using Example;
using FundeAtributo;
using Xunit;

// The plugin's patches and statics are process-wide, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// The plugin loaded once for the process, as the example loads it, in a folder whose
    /// settings file sets Width above its range.
    /// </summary>
    public static class World
    {
        public const string ConfigFile = "BepInEx/config/lumo.AttributeInheritance.cfg";
        public static readonly Host Host;
        public static readonly string LoadLog;

        static World()
        {
            Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory("funde").FullName);
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile));
            File.WriteAllText(ConfigFile, "[General]\nWidth = 2000\n");
            Host carregado = null;
            LoadLog = Printed(() => carregado = Host.Load());
            Host = carregado;
        }

        public static string Printed(Action action)
        {
            TextWriter antes = Console.Out;
            StringWriter escrito = new StringWriter();
            Console.SetOut(escrito);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(antes);
            }
            return escrito.ToString();
        }

        public static List<string> Frame(string line, bool menuFirst = true)
        {
            return Host.Frame(line, menuFirst);
        }

        /// <summary>
        /// What the HUD says in a frame with this input.
        /// </summary>
        public static string Hud(string line)
        {
            return Printed(() => Host.Frame(line));
        }

        public static ConfigEntry<T> Setting<T>(string key, T any)
        {
            return Plugin.Inst.Config.Bind("General", key, any, "");
        }

        /// <summary>
        /// A new local player with the example's bag, default settings, the pause menu and the
        /// window shut and no picks.
        /// </summary>
        public static Player Fresh()
        {
            Player jogador = Host.MakePlayer();
            Setting("Enabled", true).Value = true;
            Setting("Key", "F7").Value = "F7";
            if (Menu.IsVisible()) Frame("Escape");
            if (!Plugin.Aberto) Frame("F7");
            Frame("Clear");
            Frame("Close");
            return jogador;
        }

        public static ItemDrop.ItemData Item(string name)
        {
            return Player.m_localPlayer.GetInventory().GetAllItems().FindLast(i => Localization.instance.Localize(i.m_shared.m_name) == name);
        }

        /// <summary>
        /// Opens the window, picks the giver and the receiver, presses Fuse and closes it; returns
        /// what the HUD said.
        /// </summary>
        public static string Fuse(string giver, string receiver)
        {
            Frame("F7");
            Frame(giver + "  q1");
            Frame(receiver + "  q1");
            string hud = Hud("Fuse");
            Frame("Close");
            return hud;
        }
    }
}
