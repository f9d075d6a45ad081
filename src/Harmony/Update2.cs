/*
 * Runs after each local player update to handle input aimed at Spout screen blocks. Backspace
 * flips the shared camera-lock flag wherever the player looks. When the crosshair hits a block
 * whose name contains Spout and which has a powered tile entity, the flashlight key moves to the
 * next Spout source and saves it under the block's world position. The reload key opens the
 * ControlsBlocker window, which LateUpdate2, OpenSelectorAndWindowT and the cursor patches respond
 * to.
 */
using UnityEngine;
using static UnityEngine.GraphicsBuffer;
using HarmonyLib;
using static HarmonyLib.AccessTools;
using UnityEngine.UI;
using InControl;
using System.Linq;
using Klak.Spout;

namespace Harmony
{
    [HarmonyPatch(typeof(EntityPlayerLocal))]
    [HarmonyPatch("Update")]
    public class Update2
    {
        public static void Postfix(EntityPlayerLocal __instance)
        {
            //toggle locking the first person camera to the screen
            if (Input.GetKeyDown(KeyCode.Backspace))
            {
                PlayableConsoles.lockCamera = !PlayableConsoles.lockCamera;
            }

            var hit = __instance.HitInfo;
            var valid_object_screen_hit = hit.bHitValid && !hit.hit.blockValue.isair;
            var block_name = hit.hit.blockValue.Block.GetBlockName();
            if (valid_object_screen_hit)
            {
                if (block_name.Contains("Spout"))
                {
                    if ((__instance.world.GetTileEntity(hit.hit.blockPos)) is TileEntityPoweredBlock te)
                    {
                        bool GoLeft = __instance.playerInput.ToggleFlashlight.WasPressed || __instance.playerInput.PermanentActions.ToggleFlashlight.WasPressed;
                        if (GoLeft && SpoutManager.GetSourceNames().Length > 0)
                        {
                            var sreceiv = hit.hitCollider.transform.gameObject.GetComponent<UnitySpoutReceiver>();
                            sreceiv.index = sreceiv.index + 1;
                            // The index wraps against the live source list; e.g. with 3 sources,
                            // index 2 becomes 3 and then wraps to 0.
                            if (sreceiv.index >= SpoutManager.GetSourceNames().Length)
                            {
                                sreceiv.index = 0;
                            }

                            // Both components are read from the hit collider's object; UpdateTick
                            // adds them to the object of the block transform.
                            var targetReceiver = hit.hitCollider.transform.gameObject.GetComponent<SpoutReceiver>();

                            targetReceiver.sourceName = SpoutManager.GetSourceNames()[sreceiv.index];
                            // Keyed by the tile entity's world position string, the same key
                            // UpdateTick reads, so the choice is restored on later ticks.
                            UnitySpoutReceiver.WriteSource(te.ToWorldPos().ToString(), targetReceiver.sourceName);
                        }

                        bool Configure = __instance.playerInput.Reload.WasPressed || __instance.playerInput.PermanentActions.Reload.WasPressed;
                        if (Configure)
                        {
                            __instance.windowManager.Open("ControlsBlocker", true);
                        }
                    }
                }

            }
        }
    }
}
