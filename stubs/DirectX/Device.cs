// Stand-in for Managed DirectX 9 (namespace Microsoft.DirectX.Direct3D): a device and a sprite
// renderer that keep the state they are given and draw nothing, with only the members the viewer
// calls. Written from the viewer's calls.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Microsoft.DirectX.Direct3D
{
    /// <summary>
    /// Imitates the Managed DirectX 9 device and sprite types the viewer calls, so tests can read
    /// back the state it set and what it drew last.
    /// </summary>
    public enum DeviceType { Hardware }
    public enum CreateFlags { MixedVertexProcessing }
    public enum SwapEffect { Discard }
    public enum DepthFormat { D24X8 }
    public enum MultiSampleType { FourSamples }
    public enum Cull { None }
    public enum FogMode { Exp2 }
    public enum TextureFilter { Linear }
    public enum Blend { SourceAlpha, InvSourceAlpha }
    public enum TextureOperation { Modulate }
    public enum TextureArgument { TextureColor, Diffuse }
    public enum PrimitiveType { TriangleList, TriangleStrip, TriangleFan }
    [Flags]
    public enum ClearFlags { ZBuffer = 2 }
    [Flags]
    public enum SpriteFlags { AlphaBlend = 1, SortDepthBackToFront = 0x10, ObjectSpace = 0x20, Billboard = 0x40, DoNotModifyRenderState = 0x80 }

    public class PresentParameters
    {
        public bool Windowed;
        public SwapEffect SwapEffect;
        public bool EnableAutoDepthStencil;
        public DepthFormat AutoDepthStencilFormat;
        public MultiSampleType MultiSample;
    }

    public class RenderStateManager
    {
        public Cull CullMode;
        public bool Lighting;
        public bool ZBufferEnable;
        public bool ZBufferWriteEnable;
        public Color FogColor;
        public FogMode FogTableMode;
        public float FogDensity;
        public bool FogEnable;
        public Blend SourceBlend;
        public Blend DestinationBlend;
        public bool AlphaBlendEnable;
        public bool Clipping;
    }

    public class SamplerStateManager
    {
        public TextureFilter MinFilter;
        public TextureFilter MipFilter;
    }

    public class TextureStateManager
    {
        public TextureOperation ColorOperation;
        public TextureArgument ColorArgument1;
        public TextureArgument ColorArgument2;
    }

    public class Transforms
    {
        public Matrix World = Matrix.Identity;
        public Matrix View;
        public Matrix Projection;
    }

    /// <summary>
    /// Keeps its render, sampler and texture-stage state, transforms, texture and stream source;
    /// clearing, scenes, presenting and drawing do nothing.
    /// </summary>
    public class Device
    {
        public readonly RenderStateManager RenderState = new RenderStateManager();
        public readonly SamplerStateManager[] SamplerState = { new SamplerStateManager() };
        public readonly TextureStateManager[] TextureState = { new TextureStateManager() };
        public readonly Transforms Transform = new Transforms();
        public VertexFormats VertexFormat;
        public Texture Texture;
        public VertexBuffer StreamSource;

        /// <summary>
        /// DeviceReset is never raised here, whereas a real Direct3D device raises it after the
        /// device is reset.
        /// </summary>
        public event EventHandler DeviceReset;

        /// <summary>
        /// No device is created and every argument is ignored, so construction never fails, unlike
        /// Managed DirectX, which throws when device creation fails.
        /// </summary>
        public Device(int Adapter, DeviceType DeviceType, Control RenderWindow, CreateFlags BehaviorFlags, PresentParameters PresentationParameters)
        {
        }

        public void Clear(ClearFlags Flags, Color Colour, float ZDepth, int Stencil)
        {
        }

        public void BeginScene()
        {
        }

        public void EndScene()
        {
        }

        public void Present()
        {
        }

        /// <summary>
        /// Stage is ignored and one texture is kept for all stages, unlike Direct3D, which holds a
        /// texture per stage.
        /// </summary>
        public void SetTexture(int Stage, Texture Texture)
        {
            this.Texture = Texture;
        }

        public void SetStreamSource(int StreamNumber, VertexBuffer StreamData, int OffsetInBytes)
        {
            StreamSource = StreamData;
        }

        public void DrawPrimitives(PrimitiveType PrimitiveType, int StartVertex, int PrimitiveCount)
        {
        }
    }

    /// <summary>
    /// Keeps the texture and position it was last given to draw, and draws nothing.
    /// </summary>
    public class Sprite
    {
        public Texture Texture;
        public Vector3 Position;

        public Sprite(Device Device)
        {
        }

        public void SetWorldViewRH(Matrix World, Matrix View)
        {
        }

        public void Begin(SpriteFlags Flags)
        {
        }

        public void Draw(Texture SourceTexture, Vector3 Center, Vector3 Position, int Colour)
        {
            Texture = SourceTexture;
            this.Position = Position;
        }

        public void End()
        {
        }
    }
}
