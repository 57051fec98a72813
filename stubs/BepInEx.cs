// Stand-in of the loader (BepInEx) and its configuration, not the loader itself: the plugin
// attribute, the base class with its Config and Logger, and a settings file read and written as
// plain `[section]` / `key = value` lines.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; private set; }
        public string Name { get; private set; }
        public string Version { get; private set; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; private set; }
        protected ManualLogSource Logger { get; private set; }

        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string nome;

        public ManualLogSource(string sourceName)
        {
            nome = sourceName;
        }

        public void LogInfo(object data)
        {
            Console.WriteLine("[Info   :" + nome + "] " + data);
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly string caminho;
        private readonly Dictionary<string, object> entradas = new Dictionary<string, object>();

        public ConfigFile(string path)
        {
            caminho = path;
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        /// <summary>
        /// The value comes from the file, or the default where the key is absent or does not
        /// convert; a key the file lacks is written there with its description and default.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            string chave = section + "." + key;
            object ja;
            if (entradas.TryGetValue(chave, out ja)) return (ConfigEntry<T>)ja;
            List<string> linhas = File.Exists(caminho) ? new List<string>(File.ReadAllLines(caminho)) : new List<string>();
            T valor = defaultValue;
            string secao = null;
            int fimSecao = -1;
            bool achou = false;
            for (int i = 0; i < linhas.Count; i++)
            {
                string linha = linhas[i].Trim();
                if (linha.StartsWith("[") && linha.EndsWith("]")) secao = linha.Substring(1, linha.Length - 2);
                if (secao != section) continue;
                fimSecao = i + 1;
                int igual = linha.IndexOf('=');
                if (linha.StartsWith("#") || igual < 0 || linha.Substring(0, igual).Trim() != key) continue;
                achou = true;
                try
                {
                    // An enum setting always keeps its default in this stub, since
                    // Convert.ChangeType cannot turn text into an enum, whereas BepInEx reads an
                    // enum from its name.
                    valor = (T)Convert.ChangeType(linha.Substring(igual + 1).Trim(), typeof(T), CultureInfo.InvariantCulture);
                }
                catch (Exception)
                {
                }
            }
            if (!achou)
            {
                if (fimSecao < 0)
                {
                    linhas.Add("[" + section + "]");
                    fimSecao = linhas.Count;
                }
                linhas.InsertRange(fimSecao, new[] { "", "## " + configDescription.Description, key + " = " + Convert.ToString(defaultValue, CultureInfo.InvariantCulture) });
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(caminho)));
                File.WriteAllLines(caminho, linhas);
            }
            if (configDescription.AcceptableValues != null) valor = (T)configDescription.AcceptableValues.Clamp(valor);
            ConfigEntry<T> entrada = new ConfigEntry<T>(valor);
            entradas[chave] = entrada;
            return entrada;
        }
    }

    public class ConfigEntry<T>
    {
        /// <summary>
        /// Setting Value here neither clamps it nor saves the file, whereas in BepInEx a value that
        /// is set is clamped to its acceptable values and, by default, written to the config file.
        /// </summary>
        public T Value { get; set; }

        public ConfigEntry(T value)
        {
            Value = value;
        }
    }

    public class ConfigDescription
    {
        public string Description { get; private set; }
        public AcceptableValueBase AcceptableValues { get; private set; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T minimo;
        private readonly T maximo;

        public AcceptableValueRange(T minValue, T maxValue)
        {
            // This stub accepts any minimum and maximum, whereas BepInEx throws an
            // ArgumentException when the minimum is not below the maximum.
            minimo = minValue;
            maximo = maxValue;
        }

        public override object Clamp(object value)
        {
            if (minimo.CompareTo(value) > 0) return minimo;
            if (maximo.CompareTo(value) < 0) return maximo;
            return value;
        }
    }
}
