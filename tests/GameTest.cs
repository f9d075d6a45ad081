/*
 * Loads the mod once into a new game folder as the game does, then gives each test a new world
 * with two live senders, SenderA and SenderB, and an empty Config/Sources.txt.
 */
using System.Runtime.CompilerServices;
using Klak.Spout;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public abstract class GameTest : IDisposable
{
    protected static string Root, LoadLog;
    protected readonly Game game;

    /// <summary>Runs as the tests load, before any test binds to the mod's types.</summary>
    [ModuleInitializer]
    internal static void LoadGame()
    {
        // The runtime binds the tests' reference to the mod to the copy that the game loaded.
        AppDomain.CurrentDomain.AssemblyResolve += (_, e) => AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.FullName == e.Name);
        Root = Directory.CreateTempSubdirectory("game").FullName;
        var console = Console.Out;
        var log = new StringWriter();
        Console.SetOut(log);
        Game.LoadMods(Root);
        Console.SetOut(console);
        LoadLog = log.ToString();
    }

    protected GameTest()
    {
        SpoutManager.senders.Clear();
        SpoutManager.senders.AddRange(new[] { "SenderA", "SenderB" });
        File.WriteAllText(UnitySpoutReceiver.ConfigFile, "");
        Harmony.PlayableConsoles.lockCamera = false;
        Harmony.LateUpdate2.waslocked = Harmony.LateUpdate2.wasonScreenIconsHidden = false;
        game = new Game();
    }

    protected static void Frame(float dt = 1 / 60f) => Engine.Frame(dt);

    protected static void Press(InControl.PlayerAction action)
    {
        action.pressedFrame = Time.frameCount;
        Frame();
    }

    protected static bool On(Transform t) => Game.On(t);

    public void Dispose() => game.Dispose();
}
