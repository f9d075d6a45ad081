/*
 * Keeps a per-block Spout source index and stores the chosen source name for each key in
 * Config/Sources.txt, one "{key}:value" line per key. Update2 writes a choice when the player
 * cycles sources, and UpdateTick reads it back on each tick to restore it.
 */
using Klak.Spout;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using System.IO;
using static UnityEngine.Random;
using Unity.Profiling;
using UnityEngine.Profiling;
using TMPro;
using HarmonyLib;
using System.Reflection;
using static HarmonyLib.AccessTools;
using UnityEngine.UI;
using UnityEngine.PlayerLoop;

public class UnitySpoutReceiver : MonoBehaviour
{

    /// <summary>
    /// Position in SpoutManager.GetSourceNames(); Update2 advances it and UpdateTick resets it to 0
    /// when it runs past the list.
    /// </summary>
    public int index = 0; //so i dont have to recreate it for every block
    public static string ConfigFile = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "/Config/Sources.txt";
    /// <summary>
    /// Rewrites the first line starting with "{key}:", or appends a new one, so each key keeps a
    /// single entry; the file must already exist because it is read first.
    /// </summary>
    public static void WriteSource(string key, string value)
    {
        List<string> lines = File.ReadAllLines(ConfigFile).ToList();
        for (int t = 0; t < lines.Count; t++)
        {
            if (lines[t].StartsWith("{" + key + "}:"))
            {
                lines[t] = "{" + key + "}:" + value;
                File.WriteAllLines(ConfigFile, lines);
                return;
            }
        }
        lines.Add("{" + key + "}:" + value);
        File.WriteAllLines(ConfigFile, lines);
    }

    /// <summary>
    /// Returns the first line starting with "{key}:", as WriteSource writes it, with that prefix
    /// removed, or the string "null" when none matches, which callers compare against.
    /// </summary>
    public static string GetSource(string key)
    {
        var lines = File.ReadAllLines(ConfigFile);
        for (int t = 0; t < lines.Length; t++)
        {
            if (lines[t].StartsWith("{" + key + "}:"))
            {
                return lines[t].Replace("{" + key + "}:", "");
            }
        }
        return "null";
    }
}
