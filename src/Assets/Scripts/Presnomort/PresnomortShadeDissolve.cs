/*
 * Makes a shade fade out over PresnomortShadeDissolvePolicy.Duration instead of vanishing at once.
 * Bind parks a disabled instance on the source that holds the view and its renderers. Play has
 * that instance call Snapshot, which pins the view to the source pose, copies each drawable
 * renderer into a new object driven by a second, enabled instance, and hides the view. Each frame,
 * that second instance's LateUpdate writes the cutoff curve into every copy's property block, and
 * it destroys the whole copy once the curve reaches 1.
 */
using UnityEngine;
using UnityEngine.Rendering;

// Тень исчезает не мгновенно: видимые рендереры копируются в отдельный объект, и на копиях
// срез растворения за доли секунды доходит до конца. Созданные копии сами себя уничтожают.
internal sealed class PresnomortShadeDissolve : MonoBehaviour
{
    private static readonly int DeathCutoff = Shader.PropertyToID("_DeathCutoff");
    private static readonly int DeathPoseAt = Shader.PropertyToID("_DeathPoseAt");

    private FacultyShade06 view;
    private Renderer[] liveRenderers;
    private System.Collections.Generic.List<MeshRenderer> fading;
    private MaterialPropertyBlock block;
    private double startedAt;

    internal static void Bind(Transform source, FacultyShade06 view, Renderer[] renderers)
    {
        PresnomortShadeDissolve dissolve = source.gameObject.AddComponent<PresnomortShadeDissolve>();
        dissolve.view = view;
        dissolve.liveRenderers = renderers;
        // Stays disabled so LateUpdate never runs here; this instance only stores the view and
        // renderers and has no fading list.
        dissolve.enabled = false;
    }

    internal static void Play(Transform source)
    {
        // Does nothing for a destroyed or inactive source, one never bound, or a view already
        // destroyed.
        if (!source || !source.gameObject.activeInHierarchy
            || !source.TryGetComponent(out PresnomortShadeDissolve dissolve) || !dissolve.view)
            return;
        dissolve.Snapshot(source);
    }

    internal static void Hide(Transform source)
    {
        if (source.TryGetComponent(out PresnomortShadeDissolve dissolve) && dissolve.view)
            dissolve.view.HideImmediately();
    }

    private void Snapshot(Transform source)
    {
        Transform viewTransform = view.transform;
        // Moving the view to the source first keeps the copies and the hidden view in the same
        // pose.
        viewTransform.SetPositionAndRotation(source.position, source.rotation);

        var copy = new GameObject("Безвкусник • растворение");
        // With worldPositionStays true the root keeps an identity world pose, so the parts below
        // can take world position, rotation and lossyScale straight from each renderer.
        copy.transform.SetParent(viewTransform.parent, true);
        PresnomortShadeDissolve dissolve = copy.AddComponent<PresnomortShadeDissolve>();
        dissolve.fading = new(liveRenderers.Length);
        dissolve.block = new();
        dissolve.startedAt = Time.timeAsDouble;
        // Cutoff(0) is 0.035, so the copies start barely cut rather than untouched.
        float initial = PresnomortShadeDissolvePolicy.Cutoff(0f);

        foreach (Renderer renderer in liveRenderers)
        {
            // Skips null, disabled or inactive renderers and any without a MeshFilter mesh, since
            // only mesh copies are made.
            if (!renderer || !renderer.enabled || !renderer.gameObject.activeInHierarchy
                || !renderer.TryGetComponent(out MeshFilter filter) || !filter.sharedMesh)
                continue;
            var part = new GameObject(renderer.name) { layer = renderer.gameObject.layer };
            part.transform.SetParent(copy.transform, false);
            part.transform.SetPositionAndRotation(renderer.transform.position, renderer.transform.rotation);
            part.transform.localScale = renderer.transform.lossyScale;
            part.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
            var copyRenderer = part.AddComponent<MeshRenderer>();
            copyRenderer.sharedMaterials = renderer.sharedMaterials;
            copyRenderer.shadowCastingMode = ShadowCastingMode.Off;
            copyRenderer.receiveShadows = renderer.receiveShadows;
            // Loading the source's block first carries its other per-renderer overrides onto the
            // copy; the same block object is reused for every part.
            renderer.GetPropertyBlock(dissolve.block);
            dissolve.block.SetFloat(DeathPoseAt, Time.time);
            dissolve.block.SetFloat(DeathCutoff, initial);
            copyRenderer.SetPropertyBlock(dissolve.block);
            dissolve.fading.Add(copyRenderer);
        }

        // Runs after copying, so the original disappears in the same call in which the copies
        // appear.
        view.HideImmediately();
        // With no copyable renderer, the empty root is removed rather than left animating nothing.
        if (dissolve.fading.Count == 0) Destroy(copy);
    }

    private void LateUpdate()
    {
        float cutoff = PresnomortShadeDissolvePolicy.Cutoff((float)(Time.timeAsDouble - startedAt));
        if (cutoff >= 1f)
        {
            // Deactivating first hides the copies at once, because Destroy only takes effect later
            // in the frame.
            gameObject.SetActive(false);
            Destroy(gameObject);
            return;
        }
        foreach (MeshRenderer renderer in fading)
        {
            // Reading the block back before setting the cutoff keeps DeathPoseAt and the copied
            // overrides.
            renderer.GetPropertyBlock(block);
            block.SetFloat(DeathCutoff, cutoff);
            renderer.SetPropertyBlock(block);
        }
    }
}

internal static class PresnomortShadeDissolvePolicy
{
    internal const float Duration = 0.2f;

    // Срез начинается почти сразу с небольшого значения и по плавной кривой доходит до 1 за Duration.
    internal static float Cutoff(float elapsed)
    {
        if (elapsed >= Duration) return 1f;
        float linear = elapsed <= 0f ? 0f : elapsed / Duration;
        // Smoothstep scaled into [0.035, 1]: at elapsed 0.1, linear is 0.5 and smoothstep is 0.5,
        // so the cutoff is 0.035 + 0.4825 = 0.5175; zero or negative elapsed gives 0.035.
        return 0.035f + 0.965f * linear * linear * (3f - 2f * linear);
    }
}
