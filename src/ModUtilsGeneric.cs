/*
 * Helpers for cartridge art, ROM titles and ROM selection. SetCart finds an image file for a ROM
 * and starts LoadTextures on the player, which loads it asynchronously and scales the Cart object
 * to fit. GetRomName maps a ROM file to a display title from gamelist.xml and caches the lines in
 * the caller's list. GetNextRom, GetPrevRom and GetRom keep the selected index in the item's
 * LastRom metadata and wrap at both ends.
 */
using System.Collections;
using System.IO.Compression;
using System;
using System.IO;
using UnityEngine;
using TMPro;
using System.Security.Cryptography;
using System.Collections.Generic;
using UnityEngine.UI;
using System.Linq;
using UnityEngine.Rendering;
using Klak.Spout;
using UnityEngine.Networking;

public class ModUtilsGeneric : MonoBehaviour
{
    public static IEnumerator LoadTextures(Transform cart, string file)
    {

        using UnityWebRequest www = UnityWebRequestTexture.GetTexture("file://" + file);
        yield return www.SendWebRequest();
        try
        {
            var wwwTex = DownloadHandlerTexture.GetContent(www);


            // Pixels are copied into a new Texture2D and the downloaded one is destroyed. Any
            // failure here, such as a missing or undecodable file, lands in the catch and hides the
            // cart.
            Texture2D newTex = new(wwwTex.width, wwwTex.height);
            var pixels = wwwTex.GetPixels(0);
            newTex.SetPixels(pixels);
            newTex.Apply();

            if (newTex != null)
            {
                cart.gameObject.layer = LayerMask.NameToLayer("LightLocal");
                cart.gameObject.SetActive(true);
                cart.GetComponent<Renderer>().material.SetTexture("_MainTex", newTex);

                //dynamic scaling
                Transform p = cart.parent.Find("CartT");
                // The x and y scale of the CartT sibling act as a bounding box; the art keeps its
                // aspect ratio. E.g. with a box of 1 by 0.5, a 400x300 image gives height 0.75,
                // which is too tall, so it becomes 0.667 by 0.5; 400x100 becomes 1 by 0.25;
                // 300x400 takes the else branch and becomes 0.375 by 0.5.
                if (p != null)
                {
                    if (wwwTex.width > wwwTex.height)
                    {
                        float newHeight = p.localScale.x * ((float)wwwTex.height / wwwTex.width);
                        if (newHeight > p.localScale.y)
                        {
                            cart.localScale = new Vector3(p.localScale.y * ((float)wwwTex.width / wwwTex.height), p.localScale.y, 1);
                        }
                        else
                        {
                            cart.localScale = new Vector3(p.localScale.x, p.localScale.x * ((float)wwwTex.height / wwwTex.width), 1);
                        }
                    }
                    else
                    {
                        cart.localScale = new Vector3(p.localScale.y * ((float)wwwTex.width / wwwTex.height), p.localScale.y, 1);
                    }
                }

            }
            else
            {
                cart.gameObject.SetActive(false);
            }
            Destroy(wwwTex);
        }
        catch (Exception)
        {
            cart.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Loads gamelist.xml only while GameList is null and passes it back through ref, so later
    /// calls reuse it. Without the file it returns the ROM's file name without extension and
    /// GameList stays null.
    /// </summary>
    public static string GetRomName(ref List<string> GameList, string prefix, string assemblyPath, string rom)
    {
        if (GameList == null)
        {
            var listPath = System.IO.Path.GetDirectoryName(assemblyPath) + "/Roms/" + prefix + "/gamelist.xml";
            if (File.Exists(listPath))
            {
                GameList = File.ReadLines(listPath).ToList();
            }
            else
            {
                return Path.GetFileNameWithoutExtension(rom);
            }
        }

        for (int i = 0; i < GameList.Count; i++)
        {
            string nextLine = GameList[i];
            // Only lines shorter than 200 characters are checked. The first one containing the ROM
            // name is taken, and the title comes from the line after it: e.g. "
            // <name>Foo</name>" yields "Foo". If that line has no <name> tag, the file name is
            // used.
            if (nextLine.Length < 200)
            {
                if (nextLine.Contains(rom))
                {
                    string downNextLine = GameList[i + 1];
                    if (downNextLine.Contains("<name>"))
                    {
                        var index = downNextLine.IndexOf("<name>") + 6;
                        return downNextLine.Substring(index).Replace("</name>", "");
                    }
                    else
                    {
                        return Path.GetFileNameWithoutExtension(rom);
                    }
                }
            }
        }
        return Path.GetFileNameWithoutExtension(rom);
    }

    /// <summary>
    /// The Cart object is looked up as a sibling of the title text. For PlayablePico8 the ROM file
    /// itself is loaded as the image. Other ROMs use IMGS/&lt;rom without extension&gt;, preferring
    /// .png to .jpg, and the cart is hidden when neither exists.
    /// </summary>
    public static void SetCart(EntityAlive playerLocal, string assemblyPath, TMP_Text text, string prefix, string rom)
    {
        if (assemblyPath.Contains("PlayablePico8"))
        { //pico expects top and bottom textures
            Transform cart = text.transform.parent.Find("Cart");
            playerLocal.StartCoroutine(ModUtilsGeneric.LoadTextures(cart, Path.GetDirectoryName(assemblyPath) + "/Roms/" + prefix + "/" + rom));
        }
        else
        {
            Transform cart = text.transform.parent.Find("Cart");
            if (cart != null)
            {
                var imageFile = Path.GetDirectoryName(assemblyPath) + "/Roms/" + prefix + "/" + "IMGS" + "/" + Path.GetFileNameWithoutExtension(rom);
                var png = File.Exists(imageFile + ".png");
                var jpg = !png && File.Exists(imageFile + ".jpg");
                if (png || jpg)
                {
                    playerLocal.StartCoroutine(ModUtilsGeneric.LoadTextures(cart, imageFile + (png ? ".png" : ".jpg")));
                }
                else
                {
                    cart.gameObject.SetActive(false);
                }

            }
        }
    }

    /// <summary>
    /// Wraps to 0 past the last ROM and stores the new index; e.g. with 3 ROMs, 2 becomes 0.
    /// </summary>
    public static int GetNextRom(ItemValue item, List<string> romList)
    {
        var rom = GetRom(item, romList);
        rom += 1;
        if (rom > romList.Count - 1)
        {
            rom = 0;
        }
        item.SetMetadata("LastRom", rom, "int");
        return rom;
    }

    /// <summary>
    /// Wraps to the last index below 0 and stores it; e.g. with 3 ROMs, 0 becomes 2. With an empty
    /// list it stores and returns -1.
    /// </summary>
    public static int GetPrevRom(ItemValue item, List<string> romList)
    {
        var rom = GetRom(item, romList);
        rom -= 1;
        if (rom < 0)
        {
            rom = romList.Count - 1;
        }
        item.SetMetadata("LastRom", rom, "int");
        return rom;
    }

    /// <summary>
    /// Reads the stored index, defaulting to 0. A stored index past the end, as after ROMs are
    /// removed, also falls back to 0.
    /// </summary>
    public static int GetRom(ItemValue item, List<string> romList)
    {
        var rom = 0;
        if (item.HasMetadata("LastRom"))
        {
            rom = (int)item.GetMetadata("LastRom");
        }
        if (rom > romList.Count - 1)
        {
            rom = 0;
        }
        return rom;
    }
}
