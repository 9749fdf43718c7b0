/*
 * Stand-in for BepInEx, the mod loader: the plug-in attributes, and a plug-in base class with
 * its own config file, <game folder>/BepInEx/config/<GUID>.cfg, and a console log.
 */
using System;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public sealed class BepInPlugin : Attribute
    {
        public readonly string GUID, Name;

        /// <summary>
        /// The version is dropped here, while BepInEx keeps it on the attribute.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) => (this.GUID, this.Name) = (GUID, Name);
    }

    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1 }

        /// <summary>
        /// Both arguments are dropped here, whereas BepInEx keeps the GUID and the flags on the
        /// attribute.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags) { }
    }

    public static class Paths
    {
        public static string GameRootPath = Directory.GetCurrentDirectory(); // set by the host
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public readonly ConfigFile Config;
        protected readonly ManualLogSource Logger;

        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Config = new ConfigFile(Path.Combine(Paths.GameRootPath, "BepInEx", "config", info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string _name;

        public ManualLogSource(string sourceName) => _name = sourceName;

        public void LogInfo(object data) => Console.WriteLine($"[Info   :{_name}] {data}");
        public void LogError(object data) => Console.WriteLine($"[Error  :{_name}] {data}");
    }
}
