/*
 * Runs after each powered-block tick for blocks whose name contains Libretro or Spout, once their
 * transform exists. For Spout blocks it adds a SpoutReceiver aimed at the EmulatorScreen_Spout
 * renderer on first use. It then picks the source saved in Sources.txt while that sender is still
 * live, or else the block's cycled index, and hides the screen's siblings. For both kinds, the
 * Libretro child is shown only while the block is powered.
 */
using static UnityEngine.GraphicsBuffer;
using HarmonyLib;
using System;
using System.Linq;
using UnityEngine;
using static HarmonyLib.AccessTools;
using Unity.Profiling;
using UnityEngine.Profiling;
using TMPro;
using Random = UnityEngine.Random;
using Klak.Spout;

namespace Harmony
{
    [HarmonyPatch(typeof(TileEntityPoweredBlock))]
    [HarmonyPatch("UpdateTick")]
    public class UpdateTick
    {
        public static void Postfix(TileEntityPoweredBlock __instance)
        {
            if (__instance.blockValue.Block == null)
            {
                return;
            }

            if (__instance.blockTransform != null)
            {
                var name = __instance.blockValue.Block.GetBlockName();

                var isRetro = name.Contains("Libretro");
                var isSpout = name.Contains("Spout");
                if (isRetro || isSpout)
                {
                    if (isSpout)
                    {
                        UnitySpoutReceiver spoutrecv = null;

                        SpoutReceiver targetReceiver = __instance.blockTransform.gameObject.GetComponent<SpoutReceiver>();
                        // Setup runs only while the block object has no SpoutReceiver, so it
                        // happens once per block object.
                        if (targetReceiver == null)
                        {
                            // Builds a separate SpoutShader object whose MeshRenderer carries the
                            // Blit shader material loaded from the mod's asset bundle.
                            var shader = new GameObject("SpoutShader");
                            var blitMat = new Material(DataLoader.LoadAsset<Shader>("#@modfolder(Alter_PlayableConsoles):Resources/BlitShader.unity3d?Blit"));
                            var meshRender = shader.AddComponent<MeshRenderer>();
                            meshRender.material = blitMat;

                            targetReceiver = __instance.blockTransform.gameObject.AddComponent<SpoutReceiver>();
                            // The received texture is written to _MainTex of the
                            // EmulatorScreen_Spout renderer, which is switched on here.
                            targetReceiver.targetMaterialProperty = "_MainTex";
                            targetReceiver.targetRenderer = __instance.blockTransform.FindInChilds("EmulatorScreen_Spout").GetComponent<Renderer>();
                            targetReceiver.targetRenderer.gameObject.SetActive(true);
                        }
                        spoutrecv = __instance.blockTransform.gameObject.GetOrAddComponent<UnitySpoutReceiver>();
                        var sources = SpoutManager.GetSourceNames();
                        // Senders can disappear between ticks; an index past the end restarts at
                        // 0, e.g. index 3 with 2 sources becomes 0.
                        if (spoutrecv.index >= sources.Length) spoutrecv.index = 0; //goto start for invalid
                        if (sources != null)
                        {
                            if (sources.Length > 0)
                            {
                                // The config file is read on every tick. A saved name is used only
                                // while a sender with that name exists; otherwise the cycled index
                                // decides.
                                var source = UnitySpoutReceiver.GetSource(__instance.ToWorldPos().ToString());
                                if (source != "null" && sources.Contains(source))
                                {
                                    targetReceiver.sourceName = source;
                                }
                                else
                                {
                                    targetReceiver.sourceName = sources[spoutrecv.index];
                                }
                            }
                        }

                        // Only the screen renderer stays active among its siblings, the same step
                        // NetPackageEmulatorImage takes for received images.
                        foreach (Transform transform in targetReceiver.targetRenderer.transform.parent)
                        {
                            if (transform != targetReceiver.targetRenderer.transform)
                            {
                                transform.gameObject.SetActive(false);
                            }
                        }

                    }

                    Transform blockScreenToggle = __instance.blockTransform.transform.Find("Libretro");
                    blockScreenToggle.gameObject.SetActive(__instance.IsPowered); //turned off when not powered
                }

            }
        }
    }
}
