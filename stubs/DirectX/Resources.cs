// Stand-in for Managed DirectX 9 (namespaces Microsoft.DirectX and Microsoft.DirectX.Direct3D):
// vertex buffers held in real memory, the vertex formats, and textures decoded from images, with
// only the members the viewer calls. Written from the viewer's calls.
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.DirectX.Direct3D;

namespace Microsoft.DirectX
{
    /// <summary>
    /// A view of locked vertex buffer memory. Writes and reads go straight to the buffer's bytes.
    /// </summary>
    public class GraphicsStream : MemoryStream
    {
        internal GraphicsStream(byte[] Memory, int Offset, int Size) : base(Memory, Offset, Size, true)
        {
        }

        /// <summary>
        /// Copies an array of structures into the stream at its position.
        /// </summary>
        public void Write(Array Data)
        {
            byte[] Bytes = new byte[Data.Length * Marshal.SizeOf(Data.GetType().GetElementType())];
            GCHandle Handle = GCHandle.Alloc(Data, GCHandleType.Pinned);
            Marshal.Copy(Handle.AddrOfPinnedObject(), Bytes, 0, Bytes.Length);
            Handle.Free();
            Write(Bytes, 0, Bytes.Length);
        }

        /// <summary>
        /// Copies Count structures of ReturnType out of the stream from its position.
        /// </summary>
        public Array Read(Type ReturnType, int Count)
        {
            byte[] Bytes = new byte[Count * Marshal.SizeOf(ReturnType)];
            if (Read(Bytes, 0, Bytes.Length) != Bytes.Length)
                throw new EndOfStreamException();
            Array Data = Array.CreateInstance(ReturnType, Count);
            GCHandle Handle = GCHandle.Alloc(Data, GCHandleType.Pinned);
            Marshal.Copy(Bytes, 0, Handle.AddrOfPinnedObject(), Bytes.Length);
            Handle.Free();
            return Data;
        }
    }
}

namespace Microsoft.DirectX.Direct3D
{
    public enum Pool { Default }
    public enum Usage { }
    public enum LockFlags { }
    [Flags]
    public enum VertexFormats { Position = 2, Diffuse = 0x40, Texture1 = 0x100 }

    public class CustomVertex
    {
        [StructLayout(LayoutKind.Sequential)]
        public struct PositionColoredTextured
        {
            public float X, Y, Z;
            public int Color;
            public float Tu, Tv;

            public const VertexFormats Format = VertexFormats.Position | VertexFormats.Diffuse | VertexFormats.Texture1;
            public static readonly int StrideSize = Marshal.SizeOf(typeof(PositionColoredTextured));
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct PositionTextured
        {
            public float X, Y, Z;
            public float Tu, Tv;

            public const VertexFormats Format = VertexFormats.Position | VertexFormats.Texture1;
        }
    }

    /// <summary>
    /// Memory for VertexCount vertices of the given structure.
    /// </summary>
    public class VertexBuffer : IDisposable
    {
        byte[] Memory;
        GraphicsStream Locked;

        public VertexBuffer(Type VertexType, int VertexCount, Device Device, Usage Usage, VertexFormats Format, Pool Pool)
        {
            Memory = new byte[VertexCount * Marshal.SizeOf(VertexType)];
        }

        /// <summary>
        /// A stream over SizeToLock bytes from OffsetToLock; a size of 0 locks to the end.
        /// </summary>
        public GraphicsStream Lock(int OffsetToLock, int SizeToLock, LockFlags Flags)
        {
            Locked = new GraphicsStream(Memory, OffsetToLock, SizeToLock == 0 ? Memory.Length - OffsetToLock : SizeToLock);
            return Locked;
        }

        public void Unlock()
        {
            Locked.Dispose();
            Locked = null;
        }

        public void Dispose()
        {
            Memory = null;
        }
    }

    public class Texture : IDisposable
    {
        readonly Bitmap Image;

        internal Texture(Bitmap Image)
        {
            this.Image = Image;
        }

        public void Dispose()
        {
            Image.Dispose();
        }
    }

    public class TextureLoader
    {
        /// <summary>
        /// Decodes the image in the stream into a texture.
        /// </summary>
        public static Texture FromStream(Device Device, Stream Stream)
        {
            using (Image Decoded = Image.FromStream(Stream))
                return new Texture(new Bitmap(Decoded));
        }
    }
}
