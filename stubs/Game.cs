/*
 * Stand-in for the game that loads the mod: its mod API, world, blocks, tile entities, local
 * player, window manager and XUi, item metadata and network packages. The methods that the mod
 * patches are kept from inlining so the Harmony patches run when the host calls them. The
 * connection manager is a loopback: a package sent is written, read back and processed locally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using InControl;
using UnityEngine;

public interface IModApi
{
    void InitMod(Mod _modInstance);
}

public class Mod
{
    public static readonly List<Mod> loaded = new();
    public string Name, Path;
}

public static class Log
{
    public static void Out(string text) => Console.WriteLine("INF " + text);
}

public static class DataLoader
{
    /// <summary>Resolves "#@modfolder(Name):path?asset" in a loaded mod's folder; no file, no asset.</summary>
    public static T LoadAsset<T>(string path) where T : UnityEngine.Object, new()
    {
        var m = Regex.Match(path, @"^#@modfolder\((.+?)\):(.+)\?(.+)$");
        var mod = Mod.loaded.FirstOrDefault(x => x.Name == m.Groups[1].Value);
        return mod != null && File.Exists(System.IO.Path.Combine(mod.Path, m.Groups[2].Value)) ? new T { name = m.Groups[3].Value } : null;
    }
}

public record struct Vector3i(int x, int y, int z)
{
    public override string ToString() => $"{x}, {y}, {z}";
}

public class Block
{
    public static readonly Block air = new() { blockName = "air" };
    public string blockName;
    public string GetBlockName() => blockName;
}

public struct BlockValue
{
    Block block;
    public Block Block { get => block ?? Block.air; set => block = value; }
    public bool isair => Block == Block.air;
}

public class TileEntityPoweredBlock
{
    public BlockValue blockValue;
    public Transform blockTransform;
    public bool IsPowered;
    public Vector3i worldPos;
    public Transform BlockTransform => blockTransform;
    public Vector3i ToWorldPos() => worldPos;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateTick(World world) { }
}

public class World
{
    public readonly Dictionary<Vector3i, TileEntityPoweredBlock> tileEntities = new();
    public EntityPlayerLocal primaryPlayer;
    public TileEntityPoweredBlock GetTileEntity(Vector3i pos) => tileEntities.GetValueOrDefault(pos);
    public EntityPlayerLocal GetPrimaryPlayer() => primaryPlayer;
}

public class GameManager : MonoBehaviour
{
    public static GameManager Instance;
    public World World;

    void Update()
    {
        foreach (var te in World.tileEntities.Values.ToList()) te.UpdateTick(World);
    }
}

public class EntityAlive : MonoBehaviour
{
    public World world;
    public int entityId;
}

public struct HitInfoDetails
{
    public BlockValue blockValue;
    public Vector3i blockPos;
}

public class WorldRayHitInfo
{
    public bool bHitValid;
    public HitInfoDetails hit;
    public Collider hitCollider;
}

public class vp_FPCamera : MonoBehaviour
{
    public Transform Transform => transform;
}

public class PlayerActionsPermanent
{
    public PlayerAction ToggleFlashlight = new(), Reload = new();
}

public class PlayerActionsLocal : PlayerActionsPermanent
{
    public PlayerActionsPermanent PermanentActions = new();
}

public class EntityPlayerLocal : EntityAlive
{
    public WorldRayHitInfo HitInfo = new();
    public bool bFirstPersonView = true;
    public vp_FPCamera vp_FPCamera;
    public PlayerActionsLocal playerInput = new();
    public LocalPlayerUI PlayerUI;
    public GUIWindowManager windowManager => PlayerUI.windowManager;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LateUpdate() { }
}

public class CursorController
{
    public bool hidden;
    public void SetCursorHidden(bool _hidden) => hidden = _hidden;
}

public class LocalPlayerUI
{
    public readonly EntityPlayerLocal entityPlayer;
    public readonly XUi xui;
    public readonly GUIWindowManager windowManager;
    public readonly CursorController CursorController = new();

    public LocalPlayerUI(EntityPlayerLocal player)
    {
        entityPlayer = player;
        xui = new GameObject("XUi").AddComponent<XUi>();
        xui.playerUI = this;
        windowManager = new GUIWindowManager { xui = xui };
    }
}

public class GUIWindowManager
{
    public XUi xui;
    public readonly HashSet<string> open = new();
    public bool IsWindowOpen(string name) => open.Contains(name);

    public void Open(string name, bool _bModal)
    {
        if (xui.windowGroups.ContainsKey(name)) open.Add(name);
    }

    public void Close(string name)
    {
        if (open.Remove(name) && xui.windowGroups.TryGetValue(name, out var group)) group.children.ForEach(c => c.OnClose());
    }
}

public class XUiView
{
    public Transform UiTransform;
}

public class XUiController
{
    public readonly List<XUiController> children = new();
    public XUi xui;
    public XUiWindowGroup WindowGroup;
    public XUiView ViewComponent = new() { UiTransform = new GameObject("view").transform };
    public T GetChildByType<T>() where T : XUiController => children.OfType<T>().FirstOrDefault();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Update(float _dt) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void OnClose() { }
}

public class XUiWindowGroup : XUiController
{
    public string Id;
}

public class XUiC_InteractionPrompt : XUiController
{
    public const string ID = "interactionPrompt";
}

public class XUiC_WindowSelector : XUiController
{
    /// <summary>Opens a page of the game's own window selector.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void OpenSelectorAndWindow(EntityPlayerLocal _localPlayer, string _selectedPage) => _localPlayer.windowManager.open.Add(_selectedPage);
}

public class XUi : MonoBehaviour
{
    /// <summary>The window groups that the loaded mods' Config/XUi files define.</summary>
    public readonly Dictionary<string, XUiWindowGroup> windowGroups = new();
    readonly XUiWindowGroup promptGroup;
    public LocalPlayerUI playerUI;
    public XUiController OnScreenIconsWindow = new();

    public XUi()
    {
        promptGroup = Group(XUiC_InteractionPrompt.ID, new[] { new XUiC_InteractionPrompt() });
        foreach (var dir in Mod.loaded.Select(m => System.IO.Path.Combine(m.Path, "Config/XUi")).Where(Directory.Exists))
            foreach (var g in Directory.GetFiles(dir, "*.xml").SelectMany(f => XDocument.Load(f).Descendants("window_group")))
                windowGroups[(string)g.Attribute("name")] = Group((string)g.Attribute("name"), g.Elements("window").Select(_ => new XUiController()));
    }

    XUiWindowGroup Group(string id, IEnumerable<XUiController> windows)
    {
        var group = new XUiWindowGroup { Id = id, xui = this };
        foreach (var w in windows)
        {
            w.xui = this;
            w.WindowGroup = group;
            group.children.Add(w);
        }
        return group;
    }

    public XUiController FindWindowGroupByName(string name) => name == XUiC_InteractionPrompt.ID ? promptGroup : windowGroups.GetValueOrDefault(name);

    void Update()
    {
        foreach (var id in playerUI.windowManager.open.ToList())
            if (windowGroups.TryGetValue(id, out var group)) group.children.ForEach(c => c.Update(Time.deltaTime));
    }
}

public class ItemValue
{
    readonly Dictionary<string, object> metadata = new();
    public bool HasMetadata(string key) => metadata.ContainsKey(key);
    public object GetMetadata(string key) => metadata[key];
    public void SetMetadata(string key, object value, string typeTag) => metadata[key] = value;
}

public class PooledBinaryReader : BinaryReader
{
    public PooledBinaryReader(Stream stream) : base(stream) { }
}

public class PooledBinaryWriter : BinaryWriter
{
    public PooledBinaryWriter(Stream stream) : base(stream) { }
}

public static class StreamUtils
{
    public static Vector3i ReadVector3i(BinaryReader r) => new(r.ReadInt32(), r.ReadInt32(), r.ReadInt32());

    public static void Write(BinaryWriter w, Vector3i v)
    {
        w.Write(v.x);
        w.Write(v.y);
        w.Write(v.z);
    }
}

public static class NetPackageManager
{
    internal static readonly List<Type> packageTypes = new();

    public static T GetPackage<T>() where T : NetPackage, new()
    {
        if (!packageTypes.Contains(typeof(T))) packageTypes.Add(typeof(T));
        return new T();
    }
}

public abstract class NetPackage
{
    /// <summary>Writes the package id, which the receiver reads to make the package.</summary>
    public virtual void write(PooledBinaryWriter _writer) => _writer.Write((byte)NetPackageManager.packageTypes.IndexOf(GetType()));
    public abstract void read(PooledBinaryReader _br);
    public abstract void ProcessPackage(World _world, GameManager _callbacks);
    public abstract int GetLength();
}

public class SingletonMonoBehaviour<T> : MonoBehaviour where T : SingletonMonoBehaviour<T>, new()
{
    static T instance;
    public static T Instance => instance ??= new GameObject(typeof(T).Name).AddComponent<T>();
}

public class ConnectionManager : SingletonMonoBehaviour<ConnectionManager>
{
    public void SendToClientsOrServer(NetPackage package)
    {
        var stream = new MemoryStream();
        package.write(new PooledBinaryWriter(stream));
        stream.Position = 0;
        var reader = new PooledBinaryReader(stream);
        var received = (NetPackage)Activator.CreateInstance(NetPackageManager.packageTypes[reader.ReadByte()]);
        received.read(reader);
        received.ProcessPackage(GameManager.Instance.World, GameManager.Instance);
    }
}

public static class GameExtensions
{
    public static Transform FindInChilds(this Transform parent, string name)
    {
        foreach (Transform child in parent)
        {
            var found = child.gameObject.name == name ? child : child.FindInChilds(name);
            if (found != null) return found;
        }
        return null;
    }

    public static T GetOrAddComponent<T>(this GameObject go) where T : Component, new() => go.GetComponent<T>() ?? go.AddComponent<T>();
}
