/*
 * Stand-in for BepInEx's plugin loading: the plugin base class and its attributes, a chainloader
 * that puts a plugin type on a GameObject (its Awake runs) and lists it in PluginInfos, the
 * helper that runs work on a later frame, the input reader, and HarmonyX's UnpatchSelf, which is
 * handed on to Lib.Harmony. The stand-in loads exactly the plugins the host asks for, so
 * dependencies are recorded but not checked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    /// <summary>Names a plugin class: its unique id, the name shown in logs, and its version.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
            Version = version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    /// <summary>Another plugin, by id, that this one needs loaded first.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public BepInDependency(string dependencyGuid)
        {
        }
    }

    /// <summary>Where plugins keep their settings files. LoadPlugin sets it.</summary>
    public static class Paths
    {
        public static string ConfigPath { get; internal set; } = Directory.GetCurrentDirectory();
    }

    /// <summary>A loaded plugin: the component that runs it.</summary>
    public class PluginInfo
    {
        public BaseUnityPlugin Instance { get; internal set; }
    }

    /// <summary>
    /// The base of every plugin. Its settings file and log source are ready before Awake runs.
    /// </summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }

    /// <summary>
    /// Runs work handed in from anywhere on the next Update of its hidden GameObject, that is, once
    /// the code that handed it in has returned.
    /// </summary>
    public sealed class ThreadingHelper : MonoBehaviour
    {
        private static ThreadingHelper _instance;
        private List<Action> _queue = new List<Action>();

        public static ThreadingHelper Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new GameObject("BepInEx_ThreadingHelper").AddComponent<ThreadingHelper>();
                }
                return _instance;
            }
        }

        public void StartSyncInvoke(Action action)
        {
            _queue.Add(action);
        }

        private void Update()
        {
            // The queue is swapped first, so work handed in while it runs waits for the next frame.
            var due = _queue;
            _queue = new List<Action>();
            foreach (var action in due)
            {
                action();
            }
        }
    }

    /// <summary>The keyboard and mouse as plugins read them.</summary>
    public interface IInputSystem
    {
        bool GetKey(KeyCode key);
        bool GetKeyDown(KeyCode key);
    }

    public static class UnityInput
    {
        public static IInputSystem Current { get; } = new LegacyInputSystem();

        // Reads Unity's Input, the state the host sets.
        private sealed class LegacyInputSystem : IInputSystem
        {
            public bool GetKey(KeyCode key) => Input.GetKey(key);
            public bool GetKeyDown(KeyCode key) => Input.GetKeyDown(key);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static GameObject _manager;

        /// <summary>Every loaded plugin by its id.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>
        /// Stand-in only: loads one plugin type onto the shared manager GameObject, with its
        /// settings file at configDirectory/guid.cfg, and returns it after its Awake has run.
        /// </summary>
        public static BaseUnityPlugin LoadPlugin(Type pluginType, string configDirectory)
        {
            var metadata = pluginType.GetCustomAttribute<BepInPlugin>();
            Paths.ConfigPath = configDirectory;
            var info = new PluginInfo();
            PluginInfos[metadata.GUID] = info;
            if (_manager == null)
            {
                _manager = new GameObject("BepInEx_Manager");
            }
            info.Instance = (BaseUnityPlugin)_manager.AddComponent(pluginType);
            return info.Instance;
        }
    }
}

namespace HarmonyLib
{
    /// <summary>HarmonyX's members that Lib.Harmony names differently.</summary>
    public static class HarmonyXExtensions
    {
        /// <summary>Takes off every patch that this Harmony instance's id made.</summary>
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}
