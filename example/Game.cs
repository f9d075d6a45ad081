/*
 * Does the game's part for the mod: lays out a game folder, loads its mods as the game does, and
 * builds a world with a local player and two powered screen blocks, one Spout and one Libretro.
 */
using System.Reflection;
using System.Xml.Linq;
using Klak.Spout;
using UnityEngine;

public class Game : IDisposable
{
    /// <summary>
    /// Read from the AssemblyMetadata entry with key "ModFolder" on this assembly; First throws if
    /// there is none. The path is made absolute so that GetRelativePath in LoadMods gives paths
    /// inside it.
    /// </summary>
    public static readonly string ModFolder = Path.GetFullPath(typeof(Game).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "ModFolder").Value);
    public readonly World World = new();
    public readonly EntityPlayerLocal Player;
    public readonly TileEntityPoweredBlock Spout, Libretro;
    /// <summary>
    /// Every GameObject made through Add, plus the XUi object; Dispose destroys these and no
    /// others.
    /// </summary>
    readonly List<GameObject> objects = new();

    /// <summary>
    /// Copies the built mod into root/Mods (keeping a saved Sources.txt), makes
    /// 7DaysToDie_Data/Plugins, then registers each mod and calls InitMod on its IModApi types.
    /// </summary>
    public static void LoadMods(string root)
    {
        // The copy always goes to this fixed folder name, and Describe looks up the loaded mod by
        // the same name.
        var target = Path.Combine(root, "Mods", "Alter_PlayableConsoles");
        foreach (var file in Directory.GetFiles(ModFolder, "*", SearchOption.AllDirectories))
        {
            // The relative path is mirrored, so ModFolder/Config/Sources.txt becomes
            // root/Mods/Alter_PlayableConsoles/Config/Sources.txt.
            var copy = Path.Combine(target, Path.GetRelativePath(ModFolder, file));
            Directory.CreateDirectory(Path.GetDirectoryName(copy));
            // Sources.txt is copied only when no copy exists yet, so a run against an existing
            // --game folder keeps the saved sources. Every other file is overwritten.
            if (!copy.EndsWith("Sources.txt") || !File.Exists(copy)) File.Copy(file, copy, true);
        }
        Directory.CreateDirectory(Path.Combine(root, "7DaysToDie_Data", "Plugins"));
        // Every subfolder of Mods is treated as a mod, not only the one copied above. Each must
        // hold a ModInfo.xml with a Name value and a dll named after that value, or loading
        // throws.
        foreach (var dir in Directory.GetDirectories(Path.Combine(root, "Mods")))
        {
            var mod = new Mod { Name = XDocument.Load(Path.Combine(dir, "ModInfo.xml")).Root.Element("Name").Attribute("value").Value, Path = dir };
            // The mod is registered before its InitMod runs, so lookups through Mod.loaded, such
            // as DataLoader.LoadAsset, already find it. XUi also reads Mod.loaded when it is
            // built, so this must run before new Game().
            Mod.loaded.Add(mod);
            // Each type in the dll that is assignable to IModApi is made with its parameterless
            // constructor, and InitMod is called once on each.
            foreach (var type in Assembly.LoadFrom(Path.Combine(dir, mod.Name + ".dll")).GetTypes().Where(t => typeof(IModApi).IsAssignableFrom(t)))
                ((IModApi)Activator.CreateInstance(type)).InitMod(mod);
        }
    }

    /// <summary>
    /// GameManager.Instance is set first because the loopback ConnectionManager reads its World.
    /// The blocks go into World.tileEntities before the player exists. LocalPlayerUI builds the XUi
    /// from the mods already loaded.
    /// </summary>
    public Game()
    {
        GameManager.Instance = Add("GameManager").AddComponent<GameManager>();
        GameManager.Instance.World = World;
        // Spout sits at (0,60,3) and Libretro at (2,60,3); the tests address the Libretro block by
        // that position.
        Spout = Block("consoleScreenSpout", new Vector3i(0, 60, 3));
        Libretro = Block("consoleScreenLibretro", new Vector3i(2, 60, 3));
        var player = Add("Player");
        Player = player.AddComponent<EntityPlayerLocal>();
        Player.world = World;
        // The tests expect this id as the entity that locks a block.
        Player.entityId = 171;
        World.primaryPlayer = Player;
        // The player gets a Camera child, which holds a UFPSRoot child. Describe reports the
        // camera's position and whether UFPSRoot is active.
        var camera = Child(player.transform, "Camera");
        Child(camera, "UFPSRoot");
        Player.vp_FPCamera = camera.gameObject.AddComponent<vp_FPCamera>();
        Player.PlayerUI = new LocalPlayerUI(Player);
        // The XUi object is not made through Add, so it is recorded here to be destroyed by
        // Dispose.
        objects.Add(Player.PlayerUI.xui.gameObject);
    }

    GameObject Add(string name)
    {
        objects.Add(new GameObject(name));
        return objects[^1];
    }

    /// <summary>
    /// The child is not recorded in objects, so Dispose never destroys it directly.
    /// </summary>
    static Transform Child(Transform parent, string name)
    {
        var child = new GameObject(name).transform;
        child.parent = parent;
        return child;
    }

    /// <summary>A block model: collider on its root, a screen parent with two screens, and the children the mod looks up.</summary>
    TileEntityPoweredBlock Block(string name, Vector3i pos)
    {
        // Aim reports this Collider as the hit collider.
        var root = Add(name);
        root.AddComponent<Collider>();
        var screens = Child(root.transform, "Screens");
        // This screen gets two materials; the tests read materials[1].mainTexture as the image
        // being shown.
        Child(screens, "EmulatorScreen_Spout").gameObject.AddComponent<MeshRenderer>().materials = new[] { new Material(null), new Material(null) };
        Child(screens, "EmulatorScreen").gameObject.AddComponent<MeshRenderer>();
        Child(root.transform, "Libretro");
        // The camera position is one up and one toward -z from the block, so (0,60,3) gives
        // (0,61,2).
        Child(root.transform, "CameraPos").position = new Vector3(pos.x, pos.y + 1, pos.z - 1);
        Child(root.transform, "RomNameScreen");
        Child(root.transform, "VolumeText");
        var te = new TileEntityPoweredBlock { blockValue = new BlockValue { Block = new Block { blockName = name } }, blockTransform = root.transform, IsPowered = true, worldPos = pos };
        // Keyed by position, so World.GetTileEntity finds the block there. A second block at the
        // same position replaces the first.
        World.tileEntities[pos] = te;
        return te;
    }

    /// <summary>Points the crosshair at a block, or away with null.</summary>
    public void Aim(TileEntityPoweredBlock te)
    {
        // With null, bHitValid is false, blockValue is default (its Block getter gives air),
        // blockPos is (0,0,0) and hitCollider is null.
        Player.HitInfo.bHitValid = te != null;
        Player.HitInfo.hit = new HitInfoDetails { blockValue = te?.blockValue ?? default, blockPos = te?.worldPos ?? default };
        Player.HitInfo.hitCollider = te?.blockTransform.GetComponent<Collider>();
    }

    /// <summary>
    /// Only the object's own active flag is read; its parents' flags are ignored.
    /// </summary>
    public static bool On(Transform t) => t.gameObject.activeSelf;

    /// <summary>
    /// Throws if any looked-up child is missing or if the loaded mod has no Config/Sources.txt,
    /// since every value is read without a null check except the SpoutReceiver.
    /// </summary>
    public string Describe()
    {
        var screen = Spout.blockTransform.Find("Screens");
        var camera = Player.transform.Find("Camera");
        return $"spout block: source={Spout.blockTransform.GetComponent<SpoutReceiver>()?.sourceName ?? "none"} Libretro={On(Spout.blockTransform.Find("Libretro"))} "
            + $"EmulatorScreen_Spout={On(screen.Find("EmulatorScreen_Spout"))} EmulatorScreen={On(screen.Find("EmulatorScreen"))}\n"
            + $"libretro block: Libretro={On(Libretro.blockTransform.Find("Libretro"))}\n"
            + $"open windows: [{string.Join(", ", Player.windowManager.open)}] cursor hidden={Player.PlayerUI.CursorController.hidden}\n"
            + $"camera: {camera.position} UFPSRoot={On(camera.Find("UFPSRoot"))}\n"
            + $"icons={On(Player.PlayerUI.xui.OnScreenIconsWindow.ViewComponent.UiTransform)} prompt={On(Player.PlayerUI.xui.FindWindowGroupByName(XUiC_InteractionPrompt.ID).children[0].ViewComponent.UiTransform)}\n"
            + $"Sources.txt: [{string.Join("; ", File.ReadAllLines(Mod.loaded.First(m => m.Name == "Alter_PlayableConsoles").Path + "/Config/Sources.txt"))}]";
    }

    /// <summary>
    /// Destroys each recorded object in turn.
    /// </summary>
    public void Dispose() => objects.ForEach(UnityEngine.Object.Destroy);
}
