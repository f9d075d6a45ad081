/*
 * Receives a shared screen image and shows it on a screen block. Setup fills the packet from a
 * JPEG byte array, its size, the block position, the name of a child transform and the sender's
 * player id. write sends these fields and read takes them back in the same order. ProcessPackage
 * then finds that child on the block, decodes the image onto it with TextureSync.ApplyTexture,
 * hides the other screen children and the ROM name and volume text, and locks the block to the
 * sender for 3 seconds.
 */
using System.IO;
using UnityEngine;

public class NetPackageEmulatorImage : NetPackage
{
    public Vector3i _blockPos;
    public byte[] _imageData;
    /// <summary>
    /// Sent ahead of the bytes so read knows how many to take; Setup derives it from the array
    /// rather than trusting a separate value.
    /// </summary>
    public int _lengthData;
    public int _width;
    public int _height;
    public int _entityID;
    /// <summary>
    /// Name of a child transform of the block whose renderer shows the image; looked up with
    /// FindInChilds on the receiving side.
    /// </summary>
    public string _target;

    public NetPackageEmulatorImage Setup(Vector3i blockPos, byte[] imageData, int width, int height, string target, int entityID)
    {
        this._blockPos = blockPos;
        this._imageData = imageData;
        this._lengthData = imageData.Length;
        this._width = width;
        this._height = height;
        this._target = target;
        this._entityID = entityID;
        return this;
    }

    /// <summary>
    /// Fields are taken in the same order write emits them after base.write; changing one side
    /// without the other misaligns every later field.
    /// </summary>
    public override void read(PooledBinaryReader _br)
    {
        this._lengthData = _br.ReadInt32();
        Stream stream = _br.BaseStream;
        // A negative length, or one larger than the bytes left when the stream can seek, throws
        // before ReadBytes allocates; e.g. 5000 with 1200 bytes remaining is rejected.
        if (this._lengthData < 0 || (stream.CanSeek && this._lengthData > stream.Length - stream.Position))
        {
            throw new InvalidDataException("Image data length out of range: " + this._lengthData);
        }
        this._imageData = _br.ReadBytes(this._lengthData);
        this._width = _br.ReadInt32();
        this._height = _br.ReadInt32();
        this._blockPos = StreamUtils.ReadVector3i(_br);
        this._target = _br.ReadString();
        this._entityID = _br.ReadInt32();
    }

    public override void write(PooledBinaryWriter _writer)
    {
        base.write(_writer);
        _writer.Write(this._lengthData);
        _writer.Write(this._imageData);
        _writer.Write(this._width);
        _writer.Write(this._height);
        StreamUtils.Write(_writer, this._blockPos);
        _writer.Write(this._target);
        _writer.Write(this._entityID);
    }

    public override void ProcessPackage(World _world, GameManager _callbacks)
    {
        if (_world == null) return;
        var te = _world.GetTileEntity(this._blockPos) as TileEntityPoweredBlock;
        if (te is not null)
        {
            Transform target = te.blockTransform.FindInChilds(this._target);
            if (target == null) return;
            Renderer rend = target.GetComponent<Renderer>();
            if (rend == null) return;
            rend.gameObject.SetActive(true);
            TextureSync.ApplyTexture(this._width, this._height, this._imageData, null, rend);

            // Only the renderer that received the image stays active among its siblings, so it is
            // not drawn over by another screen variant.
            foreach (Transform transform in target.parent)
            {
                if (transform != target)
                {
                    transform.gameObject.SetActive(false);
                }
            }
            target.parent.parent.Find("RomNameScreen").gameObject.SetActive(false);
            target.parent.parent.Find("VolumeText").gameObject.SetActive(false);
            // Each received frame restarts the 3-second countdown, so the block stays locked to
            // the sender's id until frames stop arriving for 3 seconds.
            var c = te.BlockTransform.gameObject.GetOrAddComponent<CRTLocker>();
            c.entityID = _entityID;
            c.isLocked = true;
            c.unlockTime = 3;
        }

    }

    public override int GetLength()
    {
        return 10 + this._imageData.Length;
    }
}
