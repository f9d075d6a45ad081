/*
 * Jobs 7 and 8: screen images shared through the loopback connection, and the ROM helpers.
 */
using TMPro;
using UnityEngine;
using Xunit;

public class ImageAndRomTests : GameTest
{
    /// <summary>
    /// The same position at which Game places its Libretro block.
    /// </summary>
    static readonly Vector3i LibretroPos = new(2, 60, 3);
    /// <summary>
    /// A new temp folder is made for each test instance. Mod.dll is never created; only its folder
    /// is used, as the base for Roms.
    /// </summary>
    readonly string modPath = Path.Combine(Directory.CreateTempSubdirectory("mod").FullName, "Mod.dll");
    string Roms => Path.GetDirectoryName(modPath) + "/Roms/nes";
    Transform Child(string name) => game.Libretro.blockTransform.FindInChilds(name);
    Texture Shown => Child("EmulatorScreen_Spout").GetComponent<Renderer>().materials[1].mainTexture;

    static Texture2D Red(int width, int height)
    {
        var texture = new Texture2D(width, height);
        texture.SetPixels(Enumerable.Repeat(new Color(1, 0, 0, 1), width * height).ToArray());
        return texture;
    }

    [Fact]
    public void SentImageShowsOnScreenAndLocksBlockForThreeSeconds()
    {
        // A texture that is not readable is expected to show nothing.
        TextureSync.Send(new Texture2D(8, 4) { isReadable = false }, LibretroPos, "EmulatorScreen_Spout");
        Assert.Null(Shown);
        TextureSync.Send(Red(8, 4), LibretroPos, "EmulatorScreen_Spout");
        var shown = (Texture2D)Shown;
        Assert.Equal((8, 4), (shown.width, shown.height));
        Assert.True(shown.GetPixels(0)[0].r > 0.9f && shown.GetPixels(0)[0].g < 0.1f);
        // Showing a sent image is expected to hide the emulator screen, the ROM name and the
        // volume text.
        Assert.False(On(Child("EmulatorScreen")) || On(Child("RomNameScreen")) || On(Child("VolumeText")));
        var locker = game.Libretro.blockTransform.GetComponent<CRTLocker>();
        Assert.Equal(171, locker.entityID);
        // After 3.1 s the block is still locked. The unlock is expected on the next frame, even
        // with no time passing, and it resets entityID to -1.
        Frame(2.9f);
        Frame(0.2f);
        Assert.True(locker.isLocked);
        Frame(0);
        Assert.False(locker.isLocked);
        Assert.Equal(-1, locker.entityID);
    }

    [Fact]
    public void SendCoroutineKeepsSending()
    {
        // The player hosts the coroutine. Its first step runs inside StartCoroutine, and the 0.1 s
        // frames step it further.
        game.Player.StartCoroutine(TextureSync.SendCoroutine(Red(4, 4), 10, LibretroPos, "EmulatorScreen_Spout"));
        Frame(0.1f);
        Frame(0.1f);
        Assert.NotNull(Shown);
    }

    [Theory]
    [InlineData(-1)]
    [InlineData(5000)]
    public void PackageWithBadLengthIsRejected(int length)
    {
        var stream = new MemoryStream();
        // Writes a package id byte followed by the package body, as ConnectionManager would send
        // it.
        NetPackageManager.GetPackage<NetPackageEmulatorImage>().Setup(LibretroPos, new byte[1200], 8, 4, "EmulatorScreen_Spout", 171).write(new PooledBinaryWriter(stream));
        stream.Position = 1; // past the package id
        // Overwrites the four bytes after the id with the bad length, so read must reject both a
        // negative length and one that is too large.
        new BinaryWriter(stream).Write(length);
        // Reading starts past the id, just as ConnectionManager reads the id itself before calling
        // read.
        stream.Position = 1;
        Assert.Throws<InvalidDataException>(() => new NetPackageEmulatorImage().read(new PooledBinaryReader(stream)));
    }

    [Fact]
    public void RomNameComesFromGameListElseFileName()
    {
        // With no gamelist.xml the name is the file name without its extension, and the list stays
        // null.
        List<string> list = null;
        Assert.Equal("pacman", ModUtilsGeneric.GetRomName(ref list, "nes", modPath, "pacman.nes"));
        Assert.Null(list);
        Directory.CreateDirectory(Roms);
        // pacman's path is followed by a name, so it gets "Pac-Man". tetris reaches </game> with
        // no name, so it keeps its file name. zelda is not listed at all.
        File.WriteAllLines(Roms + "/gamelist.xml", new[] { "<path>./pacman.nes</path>", "<name>Pac-Man</name>", "<path>./tetris.nes</path>", "</game>" });
        Assert.Equal("Pac-Man", ModUtilsGeneric.GetRomName(ref list, "nes", modPath, "pacman.nes"));
        Assert.Equal("tetris", ModUtilsGeneric.GetRomName(ref list, "nes", modPath, "tetris.nes"));
        Assert.Equal("zelda", ModUtilsGeneric.GetRomName(ref list, "nes", modPath, "zelda.nes"));
    }

    /// <summary>A title text with its Cart sibling and a CartT box of 1 by 0.5.</summary>
    Transform Cart(out TMP_Text text)
    {
        var box = new GameObject("Box").transform;
        text = new GameObject("Title").AddComponent<TMP_Text>();
        text.transform.parent = box;
        var cart = new GameObject("Cart").transform;
        cart.gameObject.AddComponent<MeshRenderer>();
        cart.parent = box;
        var cartT = new GameObject("CartT").transform;
        cartT.parent = box;
        cartT.localScale = new Vector3(1, 0.5f, 1);
        return cart;
    }

    /// <summary>
    /// The art is fitted inside the CartT box of 1 by 0.5. For 400x300, the height fills the box: y
    /// = 0.5 and x = 0.5 × 400/300 ≈ 0.667. For 400x100, the width fills it: x = 1 and y = 100/400
    /// = 0.25. For 300x400, y = 0.5 and x = 0.5 × 300/400 = 0.375.
    /// </summary>
    [Theory]
    [InlineData(400, 300, 0.667f, 0.5f)]
    [InlineData(400, 100, 1, 0.25f)]
    [InlineData(300, 400, 0.375f, 0.5f)]
    public void CartArtIsScaledInsideItsBox(int width, int height, float x, float y)
    {
        Directory.CreateDirectory(Roms + "/IMGS");
        File.WriteAllBytes(Roms + "/IMGS/pacman.jpg", Red(width, height).EncodeToJPG(15));
        var cart = Cart(out var text);
        ModUtilsGeneric.SetCart(game.Player, modPath, text, "nes", "pacman.nes");
        // Two frames let the art load through its coroutine and then be applied.
        Frame();
        Frame();
        Assert.Equal(width, cart.GetComponent<Renderer>().material.mainTexture.width);
        Assert.Equal(LayerMask.NameToLayer("LightLocal"), cart.gameObject.layer);
        Assert.Equal(x, cart.localScale.x, 0.001f);
        Assert.Equal(y, cart.localScale.y, 0.001f);
    }

    [Fact]
    public void CartIsHiddenWhenArtIsMissingOrBroken()
    {
        var cart = Cart(out var text);
        ModUtilsGeneric.SetCart(game.Player, modPath, text, "nes", "pacman.nes");
        // With no art file the cart is hidden at once, before any frame runs.
        Assert.False(On(cart));
        Directory.CreateDirectory(Roms + "/IMGS");
        File.WriteAllText(Roms + "/IMGS/broken.png", "not an image");
        // The cart is shown again, so the broken-image case is checked on its own.
        cart.gameObject.SetActive(true);
        ModUtilsGeneric.SetCart(game.Player, modPath, text, "nes", "broken.nes");
        Frame();
        Frame();
        Assert.False(On(cart));
    }

    [Fact]
    public void RomIndexWrapsBothWaysAndResetsPastTheEnd()
    {
        var item = new ItemValue();
        var roms = new List<string> { "a.nes", "b.nes", "c.nes" };
        // A new item with no LastRom steps back to the last index, 2. The next steps then wrap to
        // 0 and go on to 1.
        Assert.Equal(2, ModUtilsGeneric.GetPrevRom(item, roms));
        Assert.Equal(0, ModUtilsGeneric.GetNextRom(item, roms));
        Assert.Equal(1, ModUtilsGeneric.GetNextRom(item, roms));
        // A stored index of 5 is past the end of the three ROMs, so GetRom resets it to 0.
        item.SetMetadata("LastRom", 5, "int");
        Assert.Equal(0, ModUtilsGeneric.GetRom(item, roms));
    }
}
