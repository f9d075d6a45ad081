/*
 * While ControlsBlocker is open, stops any window page other than Menu or Inventory from opening;
 * a Harmony prefix that returns false skips the original method, so the request is dropped.
 */
using UnityEngine;
using System.Collections.Generic;
using HarmonyLib;
using static HarmonyLib.AccessTools;
using UnityEngine.UI;
using System.Linq;
using System;

namespace Harmony
{
    [HarmonyPatch(typeof(XUiC_WindowSelector))]
    [HarmonyPatch("OpenSelectorAndWindow")]
    public class OpenSelectorAndWindowT
    {
        public static List<string> allowedWindows = new List<string>() { "Menu", "Inventory" };

        public static bool Prefix(EntityPlayerLocal _localPlayer, string _selectedPage)
        {
            if (_localPlayer.windowManager.IsWindowOpen("ControlsBlocker") && !allowedWindows.Contains(_selectedPage))
            {
                return false;
            }

            return true;
        }
    }
}
