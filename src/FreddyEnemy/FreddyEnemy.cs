/*
 * Loads the Freddy enemy into the game when the plugin starts. Awake first stores the singleton,
 * because the static Logger reads through it. It then loads the "freddy.bundle" asset bundle from
 * the DLL's folder and registers its EnemySetup through REPOLib. Next it applies every Harmony
 * patch in the assembly, and only after that binds the config entry.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using REPOLib.Modules;
using BepInEx.Configuration;
using System.IO;

namespace FreddyEnemy
{
    [BepInPlugin("GalteRo.FreddyEnemy", "FreddyEnemy", "1.0.3")]
    [BepInDependency("REPOLib")]
    [BepInDependency("ZenlavioUtils")]
    public class FreddyEnemy : BaseUnityPlugin
    {
        /// <summary>
        /// The static Logger reads through this instance, so logging before Awake assigns it would
        /// throw on the null instance.
        /// </summary>
        internal static FreddyEnemy Instance { get; private set; } = null!;
        internal static new ManualLogSource Logger => Instance._logger;
        private ManualLogSource _logger => base.Logger;
        internal Harmony? Harmony { get; set; }
        
        public static EnemySetup Freddy;

        public static ConfigEntry<bool> useFlashingScreen;

        private void Awake()
        {
            Instance = this;
            gameObject.transform.parent = null;
            // The plugin object is detached from any parent and hidden from the hierarchy and from
            // scene saving.
            gameObject.hideFlags = HideFlags.HideAndDontSave;
            
            Logger.LogInfo($"{Info.Metadata.GUID} v{Info.Metadata.Version} is loading assets..");
            LoadAssets();
            Patch();
            
            Logger.LogInfo($"{Info.Metadata.GUID} v{Info.Metadata.Version} has loaded!");

            // useFlashingScreen stays null until this runs, so anything that reads it earlier in
            // Awake, such as while patching, would see null.
            SetConfigs();
        }
        
        internal void Patch()
        {
            // The ??= keeps one Harmony instance keyed by the GUID, so calling Patch again reuses
            // it, and Unpatch removes only patches made under that id.
            Harmony ??= new Harmony(Info.Metadata.GUID);
            Harmony.PatchAll();
        }
        
        internal void LoadAssets() {
            
            var dllfolder = Path.GetDirectoryName(Info.Location); //This gets the folder containing the mod's dll file.
            
            string path = Path.Combine(dllfolder, "freddy.bundle");
            
            AssetBundle enemies = AssetBundle.LoadFromFile(path);
            

            // This asset path has to match the path stored inside the bundle exactly, or Freddy is
            // not loaded.
            Freddy = enemies.LoadAsset<EnemySetup>("assets/FNAF/enemies/FreddyFazbear/Enemy - Freddy Fazbear.asset");
            Enemies.RegisterEnemy(Freddy);
            
            Logger.LogInfo($"{Info.Metadata.GUID} v{Info.Metadata.Version} has loaded assets!");
        }

        internal void SetConfigs()
        {
            useFlashingScreen = Config.Bind(
                "FreddyEnemy",
                "UseFlashingScreen",
                true,
                "Use the flashing hallucination when Freddy's look-at state changes?");
        }

        internal void Unpatch()
        {
            Harmony?.UnpatchSelf();
        }
        
        
        private void Update()
        {
        }
    }
    
}
