/*
 * When a controller in the ControlsBlocker group closes, shows the cursor again and destroys the
 * player's RemapperCanvas child if there is one, which clears the state UpdateXUiController checks
 * to keep the cursor visible.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace Harmony
{
    [HarmonyPatch(typeof(XUiController))]
    [HarmonyPatch("OnClose")]
    public class OnCloseXUiController
    {
        public static void Postfix(XUiController __instance)
        {
            if (__instance.WindowGroup != null)
            {
                if (__instance.WindowGroup.Id == "ControlsBlocker")
                {
                    __instance.xui.playerUI.CursorController.SetCursorHidden(false);

                    if (__instance.xui.playerUI.entityPlayer.transform.Find("RemapperCanvas") != null)
                    {
                        UnityEngine.Object.Destroy(__instance.xui.playerUI.entityPlayer.transform.Find("RemapperCanvas").gameObject);
                    }
                }
            }

        }
    }
}
