/*
 * Starts the mod as the game would: dotnet run --project example -- [--game DIR] [sender names].
 * Runs one frame for each command read from standard input and prints what the player sees.
 */
using Klak.Spout;
using UnityEngine;

// --game counts only when a folder follows it. Otherwise a new temp folder is used and every
// argument is taken as a sender name. For example, "--game /g A B" uses /g with senders A and B.
var gameGiven = args.Length > 1 && args[0] == "--game";
var root = gameGiven ? args[1] : Directory.CreateTempSubdirectory("game").FullName;
SpoutManager.senders.AddRange(args.Skip(gameGiven ? 2 : 0));
Console.WriteLine("game folder: " + root);
Game.LoadMods(root);
var game = new Game();
// Maps "spout" and "libretro" to their blocks; any other word, including null, gives null.
TileEntityPoweredBlock Named(string name) => name == "spout" ? game.Spout : name == "libretro" ? game.Libretro : null;
Console.WriteLine("commands: backspace, flashlight, reload, aim spout|libretro|away, first, third, power spout|libretro on|off, page NAME, close, live NAME, gone NAME, quit");
// The loop ends at end of input or on a "quit" line.
for (string line; (line = Console.ReadLine()) != null && line.Trim() != "quit";)
{
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    var arg = words.ElementAtOrDefault(1);
    switch (words.FirstOrDefault())
    {
        case "backspace": Input.keysDown.Add(KeyCode.Backspace); break;
        case "flashlight": game.Player.playerInput.ToggleFlashlight.pressedFrame = Time.frameCount; break;
        case "reload": game.Player.playerInput.Reload.pressedFrame = Time.frameCount; break;
        // "aim away" passes null, which clears the hit.
        case "aim" when arg == "away" || Named(arg) != null: game.Aim(Named(arg)); break;
        case "first": game.Player.bFirstPersonView = true; break;
        case "third": game.Player.bFirstPersonView = false; break;
        // Any third word other than "on" turns the block off.
        case "power" when Named(arg) != null && words.Length > 2: Named(arg).IsPowered = words[2] == "on"; break;
        case "page" when arg != null: XUiC_WindowSelector.OpenSelectorAndWindow(game.Player, arg); break;
        // The names are copied with ToList first, because Close removes them from the set being
        // walked.
        case "close": game.Player.windowManager.open.ToList().ForEach(game.Player.windowManager.Close); break;
        case "live" when arg != null: SpoutManager.senders.Add(arg); break;
        case "gone" when arg != null: SpoutManager.senders.Remove(arg); break;
        // An empty line still runs a frame and prints the description.
        case null: break;
        // continue skips both the frame and the description.
        default: Console.WriteLine("unknown command: " + line); continue;
    }
    // Keys pressed above count only in this frame, because Frame clears keysDown and advances
    // frameCount. A pressedFrame equal to the current frameCount is what WasPressed checks for.
    Engine.Frame(1 / 60f);
    Console.WriteLine(game.Describe());
}
