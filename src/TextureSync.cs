/*
 * Encodes a texture as JPEG and sends it to other players, and decodes received bytes onto a
 * renderer. SendCoroutine repeats Send on a timer; ApplyTexture is the receiving side, called from
 * NetPackageEmulatorImage.ProcessPackage.
 */
using UnityEngine;
using System.Collections;

public class TextureSync : MonoBehaviour
{
    public static IEnumerator SendCoroutine(Texture2D sourceTex, float sendInterval, Vector3i blockPos, string target)
    {
        for (; ; )
        {
            // The passed interval is replaced with 0.064 s on every pass, giving about 15.6 sends
            // per second; the loop ends only when the coroutine is stopped.
            sendInterval = 0.064f;
            yield return new WaitForSeconds(sendInterval);
            Send(sourceTex, blockPos, target);
        }
    }

    public static void Send(Texture2D sourceTex, Vector3i blockPos, string target)
    {
        if (!sourceTex.isReadable) return;
        // Quality 15 of 100 keeps packets small; unreadable textures are skipped because
        // EncodeToJPG needs the pixels on the CPU side.
        byte[] data = sourceTex.EncodeToJPG(15);
        SingletonMonoBehaviour<ConnectionManager>.Instance.SendToClientsOrServer(NetPackageManager.GetPackage<NetPackageEmulatorImage>().Setup(blockPos, data, sourceTex.width, sourceTex.height, target, GameManager.Instance.World.GetPrimaryPlayer().entityId));
    }

    public static void ApplyTexture(int w, int h, byte[] texData, Texture2D newTexture, Renderer targetRenderer)
    {

        if (texData == null) return;
        if (texData.Length == 0) return;
        if (newTexture == null)
        {
            int maxSize = SystemInfo.maxTextureSize;
            // Sizes are checked only when a new texture is made; zero, negative or above the GPU
            // limit drops the frame.
            if (w <= 0 || h <= 0 || w > maxSize || h > maxSize) return;
            newTexture = new Texture2D(w, h, TextureFormat.RGBA32, false);
        }

        // LoadImage resizes the texture to the encoded image. The renderer needs at least two
        // materials, since slot 1 gets the result.
        newTexture.LoadImage(texData);
        targetRenderer.materials[1].mainTexture = newTexture;
    }
}
