/*
 * Stand-ins for Klak.Spout (GPU texture sharing: the host makes senders live by name), InControl's
 * PlayerAction (pressed for the frame it was pressed in) and TMPro's TMP_Text.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Klak.Spout
{
    public class SpoutReceiver : MonoBehaviour
    {
        public string sourceName;
        public Renderer targetRenderer;
        public string targetMaterialProperty;
    }

    public static class SpoutManager
    {
        public static readonly List<string> senders = new();
        public static string[] GetSourceNames() => senders.ToArray();
    }
}

namespace InControl
{
    public class PlayerAction
    {
        public int pressedFrame = -1;
        public bool WasPressed => pressedFrame == Time.frameCount;
    }
}

namespace TMPro
{
    public class TMP_Text : MonoBehaviour { }
}
