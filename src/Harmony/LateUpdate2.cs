/*
 * Runs after the local player's LateUpdate and takes over the view while ControlsBlocker is open
 * and the crosshair is on a Spout or Libretro block. It hides the on-screen icons and the
 * interaction prompt. In first person with the lock flag set, it also moves the camera to the
 * block's CameraPos child, hides UFPSRoot and returns early. The static flags record what was
 * changed, so the first frame where these conditions fail restores UFPSRoot and the icons window.
 */
using UnityEngine;
using HarmonyLib;
using static HarmonyLib.AccessTools;
using UnityEngine.UI;

namespace Harmony
{
    [HarmonyPatch(typeof(EntityPlayerLocal))]
    [HarmonyPatch("LateUpdate")]
    public class LateUpdate2
    {
        /// <summary>
        /// Static, so a single flag is shared by every EntityPlayerLocal instance; it is set on
        /// each pinned frame and cleared once UFPSRoot is active again.
        /// </summary>
        public static bool waslocked = false;

        public static bool wasonScreenIconsHidden = false;
        public static void Postfix(EntityPlayerLocal __instance)
        {
            //camera hijacking

            var hit = __instance.HitInfo;
            var valid_object_screen_hit = hit.bHitValid && !hit.hit.blockValue.isair;
            var block_name = hit.hit.blockValue.Block.GetBlockName();
            if (valid_object_screen_hit)
            {
                if (block_name.Contains("Spout") || block_name.Contains("Libretro"))
                {
                    if (__instance.windowManager.IsWindowOpen("ControlsBlocker"))
                    {
                        wasonScreenIconsHidden = true;
                        
                        // HIDE stuuuuuuufffff!!!
                        if (__instance.PlayerUI.xui.OnScreenIconsWindow != null)
                        {
                            __instance.PlayerUI.xui.OnScreenIconsWindow.ViewComponent.UiTransform.gameObject.SetActive(false);
                        }

                        var group = __instance.PlayerUI.xui.FindWindowGroupByName(XUiC_InteractionPrompt.ID);
                        var cmp = group?.GetChildByType<XUiC_InteractionPrompt>();
                        if (cmp != null && cmp.ViewComponent != null && cmp.ViewComponent.UiTransform)
                            cmp.ViewComponent.UiTransform.gameObject.SetActive(false);

                        if (__instance.bFirstPersonView == true)
                        {
                            if (PlayableConsoles.lockCamera)
                            {
                                waslocked = true;
                                // Without a CameraPos child the camera does not move, but UFPSRoot
                                // is still hidden and the frame still counts as locked.
                                var campos = hit.hitCollider.transform.Find("CameraPos");
                                if (campos != null)
                                    __instance.vp_FPCamera.Transform.SetPositionAndRotation(campos.position, campos.rotation);
                                __instance.transform.Find("Camera").Find("UFPSRoot").gameObject.SetActive(false);
                                // Returning here skips the restore blocks below, so they run only
                                // on frames where the lock path is not taken.
                                return;
                            }
                        }
                    }
                }
            }

            if (waslocked)
            {
                __instance.transform.Find("Camera").Find("UFPSRoot").gameObject.SetActive(true);

                waslocked = false;
            }

            // Set whenever the blocker is open over a screen, so the icons window comes back on
            // the first frame that no longer meets that condition.
            if (wasonScreenIconsHidden && !(valid_object_screen_hit && (block_name.Contains("Spout") || block_name.Contains("Libretro")) && __instance.windowManager.IsWindowOpen("ControlsBlocker")))
            {
                if (__instance.PlayerUI.xui.OnScreenIconsWindow != null)
                {
                    __instance.PlayerUI.xui.OnScreenIconsWindow.ViewComponent.UiTransform.gameObject.SetActive(true);
                }

                var group = __instance.PlayerUI.xui.FindWindowGroupByName(XUiC_InteractionPrompt.ID);
                var cmp = group?.GetChildByType<XUiC_InteractionPrompt>();
                if (cmp != null && cmp.ViewComponent != null && cmp.ViewComponent.UiTransform)
                    cmp.ViewComponent.UiTransform.gameObject.SetActive(true);

                wasonScreenIconsHidden = false;
            }
        }
    }
}
