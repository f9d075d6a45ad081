/*
 * Holds the mod entry point and a timed lock component. InitMod applies every Harmony patch in
 * this assembly, then copies the bundled KlakSpout.dll into the game's plugin folder. CRTLocker is
 * attached to a screen block by NetPackageEmulatorImage and records which player last sent it a
 * frame.
 */
using System.IO;
using System.Reflection;
using HarmonyLib;
using static HarmonyLib.AccessTools;
using UnityEngine;
using Unity.Profiling;
using UnityEngine.Profiling;
using TMPro;
using Klak.Spout;
using UnityEngine.Rendering;
using UnityEngine.Networking;
using InControl;

public class CRTLocker : MonoBehaviour
{

    public bool isLocked = false;
    public int entityID;
    public float unlockTime = 0;
    /// <summary>
    /// Counts unlockTime down by frame time; once it reaches zero or below, the lock clears and
    /// entityID becomes -1 on every frame until unlockTime is set again. E.g. set to 3 at 60 fps,
    /// it unlocks after about 180 frames.
    /// </summary>
    public void Update()
    {
        if (unlockTime > 0)
        {
            unlockTime = unlockTime - Time.deltaTime;
        }
        else
        {
            isLocked = false;
            entityID = -1;
        }
    }
}


namespace Harmony
{
    public class PlayableConsoles : IModApi
    {
        /// <summary>
        /// Flipped by Backspace in Update2 and read by LateUpdate2 to decide whether to pin the
        /// camera to the screen.
        /// </summary>
        public static bool lockCamera = false;
        public static string lastCore = "";
        public void InitMod(Mod _modInstance)
        {
            Log.Out(" Loading Patch: " + GetType().ToString());
            var harmony = new HarmonyLib.Harmony(GetType().ToString());
            harmony.PatchAll(Assembly.GetExecutingAssembly());

            var path = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            // The copy runs only when the destination file is missing, so an existing copy is
            // never overwritten.
            if (System.IO.File.Exists(path + "/Plugins/KlakSpout.dll") && !System.IO.File.Exists(path + "/../../7DaysToDie_Data/Plugins/KlakSpout.dll"))
            {
                System.IO.File.Copy(path + "/Plugins/KlakSpout.dll", path + "/../../7DaysToDie_Data/Plugins/KlakSpout.dll");
            }

        }
    }
}
