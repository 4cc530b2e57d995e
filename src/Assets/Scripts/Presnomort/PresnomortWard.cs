/*
 * Drives a curved shield membrane from per-frame calls. The constructor builds a 17 by 17 vertex
 * dome, a child object and its own material, and leaves it hidden. Update places it in front of a
 * point, opens it with the charge amount, and advances the shader clock and ripple age. Impact
 * records where a hit landed and restarts the ripple, and Apply pushes all of this to the
 * material. Dispose releases the mesh, material and object it created.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

internal sealed class PresnomortWard : IDisposable
{
    // Изогнутая мембрана перед носителем: раскрывается по силе заряда, а удар запускает
    // рябь, которая гаснет за Rippling секунд.
    private static readonly int Charge = Shader.PropertyToID("_Charge");
    private static readonly int Clock = Shader.PropertyToID("_Clock");
    private static readonly int Shock = Shader.PropertyToID("_Shock");
    private const float Rippling = 0.43f;
    private const float Width = 0.81f, Height = 0.94f;
    private readonly Mesh mesh;
    private readonly MeshRenderer renderer;
    private readonly Material material;
    private readonly Transform shell;
    private Vector2 hit;
    /// <summary>
    /// impactAge starts at Rippling, which means no ripple is running.
    /// </summary>
    private float age, impactAge = Rippling;
    private bool reflected;

    internal PresnomortWard(Transform parent, Shader shader)
    {
        var body = new GameObject("Защитный купол · руны и мембрана");
        shell = body.transform;
        shell.SetParent(parent, false);
        mesh = new Mesh { name = "Presnomort ward curved membrane" };
        var vertices = new Vector3[17 * 17];
        var uv = new Vector2[vertices.Length];
        var triangles = new int[16 * 16 * 6];
        for (int row = 0; row <= 16; row++)
            for (int column = 0; column <= 16; column++)
            {
                int index = row * 17 + column;
                // Grid coordinates span -1 to 1 in 16 steps; the uv keeps that range rather than 0
                // to 1, matching the hit coordinates Impact computes.
                var p = new Vector2(2f * column / 16f - 1f, 2f * row / 16f - 1f);
                uv[index] = p;
                // The bulge toward +Z is 0.37 at the centre and 0 from the unit circle outward: p
                // (0.5, 0.5) has squared length 0.5, giving 0.185, while the corners stay flat.
                vertices[index] = new Vector3(p.x * Width, p.y * Height,
                    0.37f * (1f - Mathf.Min(1f, p.sqrMagnitude)));
            }
        int t = 0;
        for (int row = 0; row < 16; row++)
            for (int column = 0; column < 16; column++)
            {
                int index = row * 17 + column;
                // Each grid cell becomes two triangles; 16 by 16 cells fill the 1536 indices.
                triangles[t++] = index; triangles[t++] = index + 1; triangles[t++] = index + 17;
                triangles[t++] = index + 1; triangles[t++] = index + 18; triangles[t++] = index + 17;
            }
        mesh.vertices = vertices; mesh.uv = uv; mesh.triangles = triangles; mesh.RecalculateBounds();
        body.AddComponent<MeshFilter>().sharedMesh = mesh;
        renderer = body.AddComponent<MeshRenderer>();
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        material = new Material(shader) { name = "Presnomort ward · teal and copper" };
        renderer.sharedMaterial = material;
        PresnomortMonochrome.KeepColor(renderer);
        Hide();
    }

    internal void Update(Vector3 p, Vector3 direction, float amount, float dt)
    {
        age += dt;
        // Capped at Rippling so an old hit reads as finished instead of growing without bound.
        impactAge = Mathf.Min(Rippling, impactAge + dt);
        // Near-zero directions leave the pose unchanged, since LookRotation needs a nonzero
        // vector.
        if (direction.sqrMagnitude > 0.001f) shell.SetPositionAndRotation(p + direction * 0.46f,
            Quaternion.LookRotation(direction));
        float eased = Mathf.SmoothStep(0f, 1f, amount);
        // Only X and Y scale with charge: amount 0.5 eases to 0.5 and gives a scale of 0.85.
        float scale = Mathf.Lerp(0.7f, 1f, eased);
        shell.localScale = new(scale, scale, 1f);
        // With almost no charge and no running ripple, the membrane is hidden and the material
        // update is skipped.
        renderer.enabled = eased > 0.01f || impactAge < Rippling;
        if (renderer.enabled) Apply(eased);
    }

    private void Apply(float reveal)
    {
        material.SetFloat(Charge, reveal);
        material.SetFloat(Clock, age);
        // Shock packs the hit position, the ripple progress from 0 to 1, and 1 for a reflected
        // hit.
        material.SetVector(Shock, new(hit.x, hit.y, impactAge / Rippling, reflected ? 1f : 0f));
    }

    internal void Impact(Vector3 position, bool perfect)
    {
        Vector3 local = shell.InverseTransformPoint(position);
        // Dividing by Width and Height puts the hit in the same -1..1 space as the uv; clamping to
        // radius 0.75 keeps the ripple centre inside the membrane.
        hit = Vector2.ClampMagnitude(new(local.x / Width, local.y / Height), 0.75f);
        reflected = perfect; impactAge = 0f;
        renderer.enabled = true;
        // Uses the last applied charge, but at least 0.24, so a hit on a closed ward still shows.
        Apply(Mathf.Max(0.24f, material.GetFloat(Charge)));
    }

    internal void Hide()
    {
        // Resetting impactAge stops a running ripple from re-enabling the renderer on the next
        // Update.
        renderer.enabled = false; impactAge = Rippling;
    }

    public void Dispose()
    {
        PresnomortMonochrome.ForgetColor(renderer);
        UnityEngine.Object.Destroy(material);
        UnityEngine.Object.Destroy(mesh);
        UnityEngine.Object.Destroy(shell.gameObject);
    }
}
