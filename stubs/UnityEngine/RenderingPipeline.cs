// Stand-in for the Unity engine API (not Unity): the render pipeline's types for a player that draws nothing. Command
// buffers record nothing; the built-in pipeline is current; native arrays are managed arrays.
using System;

namespace UnityEngine.Rendering
{
    /// <summary>
    /// Declares the enum values, a render target handle and a native array that the other stubs
    /// take as parameters, and every CommandBuffer method ignores its arguments.
    /// </summary>
    public enum ShadowCastingMode { Off, On, ShadowsOnly = 3 }
    public enum LightProbeUsage { Off, BlendProbes }
    public enum ReflectionProbeUsage { Off, BlendProbes }
    public enum IndexFormat { UInt16, UInt32 }
    public enum GraphicsDeviceType { Null = 4, OpenGLCore = 17 }
    public enum AmbientMode { Skybox, Trilight }
    public enum CameraEvent { BeforeForwardAlpha }
    public enum BuiltinRenderTextureType { CameraTarget = 2 }
    public enum RenderBufferLoadAction { Load, DontCare = 2 }
    public enum RenderBufferStoreAction { Store }
    public enum VertexAttribute { Position, Normal, Tangent, Color, TexCoord0, TexCoord1, TexCoord2, TexCoord3, TexCoord4, TexCoord5, TexCoord6, TexCoord7, BlendWeight, BlendIndices }

    public struct RenderTargetIdentifier
    {
        readonly BuiltinRenderTextureType type;
        readonly Texture texture;
        public RenderTargetIdentifier(BuiltinRenderTextureType type) { this.type = type; texture = null; }
        RenderTargetIdentifier(Texture tex) { type = 0; texture = tex; }
        public static implicit operator RenderTargetIdentifier(Texture tex) => new RenderTargetIdentifier(tex);
    }

    public class CommandBuffer
    {
        public string name { get; set; } = "";
        public void Clear() { }
        public void Release() { }
        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest) { }
        public void SetRenderTarget(RenderTargetIdentifier color, RenderBufferLoadAction colorLoad, RenderBufferStoreAction colorStore,
            RenderTargetIdentifier depth, RenderBufferLoadAction depthLoad, RenderBufferStoreAction depthStore) { }
        public void SetRenderTarget(RenderTargetIdentifier rt, RenderBufferLoadAction colorLoad, RenderBufferStoreAction colorStore,
            RenderBufferLoadAction depthLoad, RenderBufferStoreAction depthStore) { }
        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor) { }
        public void DrawRenderer(Renderer renderer, Material material, int submeshIndex, int shaderPass) { }
    }

    public class RenderPipelineAsset : Object
    {
        public virtual Material defaultMaterial => null;
    }

    public static class GraphicsSettings
    {
        // The built-in render pipeline: no asset.
        public static RenderPipelineAsset currentRenderPipeline => null;
    }
}

namespace Unity.Collections
{
    public enum Allocator { Temp = 2 }
    public enum NativeArrayOptions { UninitializedMemory, ClearMemory }

    public struct NativeArray<T> : IDisposable where T : struct
    {
        T[] items;
        /// <summary>
        /// The allocator and options are ignored, so UninitializedMemory still gives zeroed items
        /// here, unlike Unity, which allocates native memory and leaves it undefined with that
        /// option.
        /// </summary>
        public NativeArray(int length, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory) { items = new T[length]; }
        public int Length => items.Length;
        public T this[int index] { get => items[index]; set => items[index] = value; }
        public void Dispose() => items = null;
    }
}
