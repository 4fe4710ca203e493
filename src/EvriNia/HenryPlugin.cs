/*
 * Sets up the BepInEx plugin entry point for a mod that adds a survivor. Awake stores the plugin
 * in a static field, starts logging and language support, and adds an optional sound bank from a
 * Soundbanks folder beside the plugin file. It then registers Rei's networking and initializes the
 * survivor and then the content packs. The R2API submodules are hard dependencies, so BepInEx will
 * not load the plugin without them.
 */
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using R2API;
using R2API.Networking.Interfaces;
using R2API.Utils;
using EvriNia.Survivors.Henry;
using EvriNia.Modules;
using BepInEx.Logging;
using System.Security.Permissions;
using System.Security;
using System;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using EntityStates;
using EvriNia.Modules.Characters;
using System.Runtime.CompilerServices;
using UnityEngine.Networking;
using UnityEngine;

#pragma warning disable CS0618 // Type or member is obsolete
[assembly: HG.Reflection.SearchableAttribute.OptIn]
#pragma warning restore CS0618 // Type or member is obsolete

[module: UnverifiableCode]
#pragma warning disable CS0618 // Type or member is obsolete
[assembly: SecurityPermission(SecurityAction.RequestMinimum, SkipVerification = true)]
#pragma warning restore CS0618 // Type or member is obsolete

namespace EvriNia
{
    [BepInDependency("com.bepis.r2api.sound", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.networking", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.prefab", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.language", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.recalculatestats", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.content_management", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.damagetype", BepInDependency.DependencyFlags.HardDependency)]
    // Every player needs the mod; differing mod versions are allowed.
    [R2API.Utils.NetworkCompatibility(R2API.Utils.CompatibilityLevel.EveryoneMustHaveMod, R2API.Utils.VersionStrictness.DifferentModVersionsAreOk)]
    [BepInPlugin(MODUID, MODNAME, MODVERSION)]

    public class HenryPlugin : BaseUnityPlugin
    {
        public const string MODUID = "com.Friend.ReiSolarAsh";
        public const string MODNAME = "Rei - Solar Ash";
        public const string MODVERSION = "1.1.23";

        // make sure this is unique
        public const string DEVELOPER_PREFIX = "ELI";

        /// <summary>
        /// Assigned in Awake, so it is null until BepInEx has called Awake.
        /// </summary>
        public static HenryPlugin instance;

        void Awake()
        {
            // Set before any other setup step, so it already holds the plugin while the later
            // initializers run.
            instance = this;
            // Logging starts before any other step, so the missing-bank warning below has a logger
            // to write to.
            Log.Init(Logger);
            Modules.Language.Init();

            // Register the sound bank before the survivor and content packs
            // are set up.
            string pluginDir = Path.GetDirectoryName(Info.Location);
            // Info.Location is the plugin DLL's path, so the bank is looked up at <plugin
            // folder>/Soundbanks/ReiBank.sound.
            string bankPath = Path.Combine(pluginDir, "Soundbanks", "ReiBank.sound");
            // A missing bank only logs a warning, and loading goes on without it.
            if (File.Exists(bankPath))
                R2API.SoundAPI.SoundBanks.Add(bankPath);
            else
                Log.Warning("ReiBank.sound not found at " + bankPath);

            // Rei's network registration.
            Survivors.Rei.ReiNet.Register();

            // Runs after network registration and before the content packs are initialized.
            new Survivors.Henry.HenrySurvivor().Initialize();
            new ContentPacks().Initialize();
        }
    }
}
