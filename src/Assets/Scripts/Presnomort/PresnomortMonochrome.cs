/*
 * Grades a camera's image toward monochrome while the hero and registered magic renderers keep
 * their color. Before transparent forward rendering, a command buffer copies the camera target and
 * draws the opaque submeshes of the hero and magic renderers into a mask with the effect material.
 * It then draws the transparent submeshes of magic renderers into a separate color target with
 * their own materials. OnRenderImage combines these targets in the effect's second pass, using
 * PresnomortMonochromeFade for strength and for the victory return's growing radius. While
 * enabled, the component takes over the camera's MSAA and render-texture settings and restores
 * them on disable.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

[DisallowMultipleComponent]
[RequireComponent(typeof(Camera))]
internal sealed class PresnomortMonochrome : MonoBehaviour
{
    private static readonly int MaskID = Shader.PropertyToID("_PresnomortHarryMask");
    private static readonly int OpaqueID = Shader.PropertyToID("_PresnomortOpaque");
    private static readonly int MagicID = Shader.PropertyToID("_PresnomortMagic");
    private static readonly int StrengthID = Shader.PropertyToID("_PresnomortMonoStrength");
    private static readonly int VictoryOriginID = Shader.PropertyToID("_PresnomortVictoryOrigin");
    private static readonly int VictoryRadiusID = Shader.PropertyToID("_PresnomortVictoryRadius");
    private static readonly int InverseVPID = Shader.PropertyToID("_PresnomortInverseVP");
    private const CameraEvent CaptureEvent = CameraEvent.BeforeForwardAlpha;
    /// <summary>
    /// Shared by every grade, so each camera draws all live renderers registered here, subject to
    /// its own CanDraw checks.
    /// </summary>
    private static readonly HashSet<Renderer> coloredMagic = new HashSet<Renderer>();
    /// <summary>
    /// Holds enabled grades that had a camera and hero when enabled, so UsesDuelSpark can query
    /// them.
    /// </summary>
    private static readonly HashSet<PresnomortMonochrome> activeGrades =
        new HashSet<PresnomortMonochrome>();

    private Camera cam;
    private Transform harry;
    private Material effect;
    private CommandBuffer capture;
    private RenderTexture opaque, mask, magic;
    /// <summary>
    /// originalMSAA and originalForceRT are restored only when cameraOwned is set; addedDepth
    /// records that this component turned the depth texture on.
    /// </summary>
    private bool originalMSAA, originalForceRT, cameraOwned, addedDepth;
    private FinalePhase currentPhase;
    private Vector3? victoryOrigin;
    private readonly PresnomortMonochromeFade fade = new PresnomortMonochromeFade();
    private readonly List<Renderer> renderers = new List<Renderer>();
    private readonly List<Material> materials = new List<Material>();

    internal float Strength { get { return fade.Strength; } }
    internal bool VictoryReturnActive { get { return isActiveAndEnabled && fade.Returning; } }
    internal int MaskDrawCount { get; private set; }

    internal static void KeepColor(Renderer renderer)
    {
        if (renderer) coloredMagic.Add(renderer);
    }

    internal static void ForgetColor(Renderer renderer)
    {
        coloredMagic.Remove(renderer);
    }

    internal static bool UsesDuelSpark(UnityEngine.SceneManagement.Scene scene)
    {
        // True when some enabled grade is in Battle and its hero belongs to the given scene.
        foreach (PresnomortMonochrome grade in activeGrades)
            if (grade.currentPhase == FinalePhase.Battle && grade.harry &&
                grade.harry.gameObject.scene == scene) return true;
        return false;
    }

    internal static PresnomortMonochrome Attach(Camera camera, Transform actualHarry)
    {
        PresnomortMonochrome grade = camera.gameObject.AddComponent<PresnomortMonochrome>();
        grade.cam = camera;
        grade.harry = actualHarry;
        // AddComponent enables the new component at once, but OnEnable returns early because cam
        // and harry are still unset; the grade then stays off until SetPhase gives it strength.
        grade.enabled = false;
        return grade;
    }

    internal void SetPhase(FinalePhase phase)
    {
        currentPhase = phase;
        fade.SetPhase(phase);
        // Toggling enabled runs OnEnable or OnDisable, which take over or restore the camera.
        enabled = fade.Strength > 0f;
    }

    internal void BeginVictoryReturn()
    {
        // The return starts only while the fade is in Aromantum at full strength and not already
        // returning; if SetVictoryOrigin gave no origin, the hero's current position is used.
        if (isActiveAndEnabled && fade.BeginVictoryReturn())
        {
            if (!victoryOrigin.HasValue && harry) victoryOrigin = harry.position;
            // The return needs scene depth so the shader can rebuild world positions. Depth is
            // turned on only if it was off, and RestoreCamera turns off only depth added here.
            if (cam && (cam.depthTextureMode & DepthTextureMode.Depth) == 0)
            {
                cam.depthTextureMode |= DepthTextureMode.Depth;
                addedDepth = true;
            }
        }
    }

    internal void SetVictoryOrigin(Vector3 position)
    {
        // Ignored once the return has begun, so the spreading color keeps a fixed center.
        if (!fade.Returning) victoryOrigin = position;
    }

    internal void ResetGrade()
    {
        fade.Clear();
        victoryOrigin = null;
        enabled = false;
    }

    internal void StepVictoryReturn(float dt)
    {
        fade.Step(dt);
        // The fade clears itself after ReturnSeconds, which drops strength to 0 and disables the
        // grade.
        if (fade.Strength <= 0f) enabled = false;
    }

    private void OnPreCull()
    {
        if (!harry || !cam) return;
        // The material and command buffer are built on the first cull. A missing or unsupported
        // shader clears the fade and disables the grade instead of failing every frame.
        if (capture == null)
        {
            Shader shader = Resources.Load<Shader>("Opening/PresnomortMonochrome");
            if (!shader || !shader.isSupported)
            {
                Debug.LogError("Presnomort monochrome: Built-in effect shader is missing or unsupported.", this);
                fade.Clear();
                enabled = false;
                return;
            }
            effect = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
            capture = new CommandBuffer { name = "Presnomort • hero and magic chroma capture" };
            cam.AddCommandBuffer(CaptureEvent, capture);
        }
        // The buffer is refilled every frame because renderer visibility, the registered set and
        // the targets can change.
        capture.Clear();
        MaskDrawCount = 0;

        int width = cam.pixelWidth, height = cam.pixelHeight;
        // A zero-size camera leaves the buffer empty, and OnRenderImage then passes the image
        // through because the targets do not match.
        if (width <= 0 || height <= 0) return;
        // Targets are rebuilt when lost or when the camera size changes; the mask uses
        // single-channel R8 where supported.
        if (!opaque || !mask || !magic || !opaque.IsCreated() || !mask.IsCreated() ||
            !magic.IsCreated() || opaque.width != width || opaque.height != height)
        {
            ReleaseTargets();
            RenderTextureFormat colors = cam.allowHDR ? RenderTextureFormat.DefaultHDR : RenderTextureFormat.Default;
            opaque = Target(width, height, colors, RenderTextureReadWrite.Default, "Presnomort opaque colors");
            RenderTextureFormat maskFormat = SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.R8)
                ? RenderTextureFormat.R8 : RenderTextureFormat.ARGB32;
            mask = Target(width, height, maskFormat, RenderTextureReadWrite.Linear, "Presnomort Harry mask");
            magic = Target(width, height, colors, RenderTextureReadWrite.Default, "Presnomort magic colors");
        }

        RenderTargetIdentifier camera = new RenderTargetIdentifier(BuiltinRenderTextureType.CameraTarget);
        // At BeforeForwardAlpha this copy holds the opaque scene without transparents.
        capture.Blit(camera, opaque);

        // Opaque hero geometry into the mask.
        capture.SetRenderTarget(mask, RenderBufferLoadAction.DontCare,
            RenderBufferStoreAction.Store, camera, RenderBufferLoadAction.Load,
            RenderBufferStoreAction.Store);
        // The camera's depth buffer stays bound with its contents loaded, and only color is
        // cleared, so the mask draws keep the scene's depth.
        capture.ClearRenderTarget(false, true, Color.clear);
        // Inactive children are skipped, and the reused list avoids allocating a new one each
        // frame.
        harry.GetComponentsInChildren(false, renderers);
        foreach (Renderer renderer in renderers) DrawOpaqueMask(renderer);

        // Destroyed renderers compare as null in Unity and are pruned so the static set does not
        // keep them.
        coloredMagic.RemoveWhere(delegate(Renderer renderer) { return !renderer; });
        // Opaque parts of magic renderers enter the same mask as the hero, so they also stay in
        // color.
        foreach (Renderer magicRenderer in coloredMagic) DrawOpaqueMask(magicRenderer);

        capture.SetRenderTarget(magic, RenderBufferLoadAction.DontCare,
            RenderBufferStoreAction.Store, camera, RenderBufferLoadAction.Load,
            RenderBufferStoreAction.Store);
        capture.ClearRenderTarget(false, true, Color.clear);
        // Transparent magic with render queue above 2500 is redrawn with its own materials into
        // its own target, because the mask pass covers only opaque submeshes.
        foreach (Renderer magicRenderer in coloredMagic)
        {
            if (!CanDraw(magicRenderer)) continue;
            magicRenderer.GetSharedMaterials(materials);
            Mesh source = RenderMesh(magicRenderer);
            // Renderers that RenderMesh cannot resolve are drawn for their first material slot
            // only.
            int subMeshes = source ? source.subMeshCount : 1;
            for (int i = 0; i < subMeshes && i < materials.Count; i++)
                if (materials[i] && materials[i].renderQueue > 2500)
                    capture.DrawRenderer(magicRenderer, materials[i], i, 0);
        }
        // Rebinds the camera target for the rest of the frame's rendering.
        capture.SetRenderTarget(camera, RenderBufferLoadAction.Load,
            RenderBufferStoreAction.Store, RenderBufferLoadAction.Load,
            RenderBufferStoreAction.Store);
    }

    private bool CanDraw(Renderer renderer)
    {
        // A renderer counts only if this camera would show it: enabled, active, not forced off or
        // shadow-only, in the hero's scene and on a layer in the culling mask.
        return renderer && renderer.enabled && renderer.gameObject.activeInHierarchy &&
               !renderer.forceRenderingOff && renderer.gameObject.scene == harry.gameObject.scene &&
               (cam.cullingMask & (1 << renderer.gameObject.layer)) != 0 &&
               renderer.shadowCastingMode != ShadowCastingMode.ShadowsOnly;
    }

    private static Mesh RenderMesh(Renderer renderer)
    {
        SkinnedMeshRenderer skinned = renderer as SkinnedMeshRenderer;
        if (skinned != null) return skinned.sharedMesh;

        MeshFilter filter;
        // Only skinned renderers and mesh renderers with a MeshFilter yield a mesh; any other
        // renderer gives null.
        return renderer is MeshRenderer && renderer.TryGetComponent(out filter) ? filter.sharedMesh : null;
    }

    private void DrawOpaqueMask(Renderer renderer)
    {
        if (!CanDraw(renderer)) return;
        Mesh source = RenderMesh(renderer);
        if (!source) return;

        renderer.GetSharedMaterials(materials);
        // Submesh i pairs with material slot i, and slots beyond subMeshCount are ignored; each
        // opaque pair is drawn with effect pass 0.
        for (int i = 0; i < source.subMeshCount && i < materials.Count; i++)
            if (materials[i] && materials[i].renderQueue <= 2500)
            {
                capture.DrawRenderer(renderer, effect, i, 0);
                MaskDrawCount++;
            }
    }

    private void OnRenderImage(RenderTexture source, RenderTexture destination)
    {
        // A missing or lost target, a size that differs from this frame's source, or zero strength
        // passes the image through unchanged.
        if (!effect || !mask || !opaque || !magic || !mask.IsCreated() || !opaque.IsCreated() ||
            !magic.IsCreated() || mask.width != source.width || mask.height != source.height ||
            fade.Strength <= 0f)
        {
            Graphics.Blit(source, destination);
            return;
        }
        effect.SetTexture(MaskID, mask);
        effect.SetTexture(OpaqueID, opaque);
        effect.SetTexture(MagicID, magic);
        effect.SetFloat(StrengthID, fade.Strength);
        // -1 tells pass 1 that no victory radius is active; otherwise the radius and origin mark
        // where color returns.
        effect.SetFloat(VictoryRadiusID, fade.Returning ? fade.Radius : -1f);
        if (fade.Returning)
        {
            effect.SetVector(VictoryOriginID, victoryOrigin ?? Vector3.zero);
            // The inverse GPU view-projection lets the shader turn depth back into world positions
            // to compare with the origin.
            Matrix4x4 projection = GL.GetGPUProjectionMatrix(cam.projectionMatrix, true);
            effect.SetMatrix(InverseVPID, (projection * cam.worldToCameraMatrix).inverse);
        }
        Graphics.Blit(source, destination, effect, 1);
    }

    private void OnEnable()
    {
        // Guards the call made inside AddComponent, before Attach assigns cam and harry.
        if (!cam || !harry) return;
        originalMSAA = cam.allowMSAA;
        activeGrades.Add(this);
        originalForceRT = cam.forceIntoRenderTexture;
        cameraOwned = true;
        // While the effect runs, MSAA is off and rendering is forced into a render texture; both
        // settings are saved first.
        cam.allowMSAA = false;
        cam.forceIntoRenderTexture = true;
    }

    private void OnDisable()
    {
        activeGrades.Remove(this);
        // Only a grade that took over the camera puts the camera's settings back.
        if (cameraOwned) RestoreCamera();
        MaskDrawCount = 0;
        // Disabling frees the buffer, material and targets, so the next enable rebuilds them in
        // OnPreCull.
        if (capture != null) { capture.Release(); capture = null; }
        if (effect) Destroy(effect);
        effect = null;
        ReleaseTargets();
    }

    private void RestoreCamera()
    {
        if (cam)
        {
            // The buffer is detached from the camera before OnDisable releases it.
            if (capture != null) cam.RemoveCommandBuffer(CaptureEvent, capture);
            cam.forceIntoRenderTexture = originalForceRT;
            cam.allowMSAA = originalMSAA;
            if (addedDepth) cam.depthTextureMode &= ~DepthTextureMode.Depth;
        }
        addedDepth = false;
        victoryOrigin = null;
        cameraOwned = false;
    }

    private void ReleaseTargets()
    {
        if (mask) { mask.Release(); Destroy(mask); }
        if (opaque) { opaque.Release(); Destroy(opaque); }
        if (magic) { magic.Release(); Destroy(magic); }
        mask = opaque = magic = null;
    }

    private static RenderTexture Target(int width, int height, RenderTextureFormat format,
        RenderTextureReadWrite color, string name)
    {
        RenderTexture target = new RenderTexture(width, height, 0, format, color);
        target.name = name;
        target.hideFlags = HideFlags.HideAndDontSave;
        // Point filtering and clamping keep the mask and copies aligned pixel for pixel with the
        // source.
        target.filterMode = FilterMode.Point;
        target.wrapMode = TextureWrapMode.Clamp;
        target.antiAliasing = 1;
        target.Create();
        return target;
    }
}
