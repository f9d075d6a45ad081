/*
 * On each update of a controller in the ControlsBlocker group, hides the cursor unless the player
 * has a RemapperCanvas child.
 */
using HarmonyLib;
using UnityEngine;

namespace Harmony
{
    [HarmonyPatch(typeof(XUiController))]
    [HarmonyPatch("Update")]
    public class UpdateXUiController
    {
        public static void Postfix(XUiController __instance)
        {
            if (__instance.WindowGroup != null)
            {
                if (__instance.WindowGroup.Id == "ControlsBlocker")
                {
                    // The negation uses Unity's object existence check, so a missing canvas
                    // counts as false.
                    __instance.xui.playerUI.CursorController.SetCursorHidden(!__instance.xui.playerUI.entityPlayer.transform.Find("RemapperCanvas"));
                }
            }

        }
    }
}
