/*
 * Animates a double-sided cloth standard on a pole attached to a horse. Mount loads a shader and a
 * per-rider texture, then builds the component, the cloth mesh and primitive fittings. It calls
 * Tick once so the mesh has vertices before its first render. Later, an outside caller drives Tick
 * with time, gait and lift; Tick tilts the whole banner and rewrites every vertex from Sample. The
 * component owns its mesh and material and destroys them with itself.
 */
using System;
using UnityEngine;

internal sealed class PresnomortBanner : MonoBehaviour {
	const string ResourcePath = "Opening/PresnomortFinale/Banners/";
	const int Columns = 32;
	const int Rows = 8;
	/// <summary>
	/// 33 × 9 = 297 vertices per face; the back face follows the front, giving 594 in total.
	/// </summary>
	const int FaceSize = (Columns + 1) * (Rows + 1);
	readonly Vector3[] vertices = new Vector3[FaceSize * 2];
	Mesh surface;
	Material finish;
	int rider;
	/// <summary>
	/// NaN never equals any value, so the first Tick always rebuilds.
	/// </summary>
	float previousTime = float.NaN;
	float previousGait = float.NaN;
	float previousLift = float.NaN;

	internal static PresnomortBanner Mount(Transform horseRoot, int riderIndex, Material poleMaterial, Material trimMaterial) {
		// Label throws for any rider index except 0, 2 and 4.
		var title = Label(riderIndex);
		var shader = Resources.Load<Shader>(ResourcePath + "WovenStandard");
		var art = Resources.Load<Texture2D>(ResourcePath + title);
		if (shader == null || art == null) { throw new InvalidOperationException("Missing cavalry standard art: " + title); }
		var root = new GameObject("Знамя · " + title);
		root.transform.SetParent(horseRoot, false);
		root.transform.localPosition = new Vector3(-.52f, 1.46f, -.36f);
		var banner = root.AddComponent<PresnomortBanner>();
		banner.rider = riderIndex;
		banner.finish = new Material(shader);
		banner.finish.name = title + " · woven standard";
		banner.finish.mainTexture = art;
		banner.MakeCloth();

		banner.Fitting("Древко", PrimitiveType.Cylinder, new Vector3(0, .875f, 0), new Vector3(.034f, .875f, .034f), poleMaterial);
		banner.Fitting("Навершие", PrimitiveType.Sphere, new Vector3(0, 1.761f, 0), Vector3.one * .063f, trimMaterial);
		banner.Fitting("Верхняя перевязь", PrimitiveType.Cylinder, new Vector3(0, 1.668f, 0), new Vector3(.048f, .016f, .048f), trimMaterial);
		banner.Fitting("Нижняя перевязь", PrimitiveType.Cylinder, new Vector3(0, 1.123f, 0), new Vector3(.048f, .016f, .048f), trimMaterial);
		banner.Tick(0, 0, 0);
		return banner;
	}

	void Fitting(string label, PrimitiveType shape, Vector3 position, Vector3 scale, Material material) {
		var item = GameObject.CreatePrimitive(shape);
		item.name = label; item.transform.SetParent(transform, false); item.transform.localPosition = position; item.transform.localScale = scale;
		item.GetComponent<Renderer>().sharedMaterial = material;
		// Destroy only takes effect at the end of the frame, so the collider is disabled first to
		// keep it out of this frame.
		var handleCollider = item.GetComponent<Collider>(); handleCollider.enabled = false; Destroy(handleCollider);
	}

	void MakeCloth() {
		var front = new GameObject("Полотнище · двусторонняя печать"); front.transform.SetParent(transform, false);
		var filter = front.AddComponent<MeshFilter>(); var renderer = front.AddComponent<MeshRenderer>(); renderer.sharedMaterial = finish; renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; renderer.receiveShadows = false;
		surface = new Mesh { name = "Парусное полотнище · " + Label(rider) }; surface.MarkDynamic();
		var uvs = new Vector2[vertices.Length];
		// Each cell uses 2 triangles per face on 2 faces, which is 12 indices.
		var indices = new int[Columns * Rows * 12];
		for (int row = 0; row <= Rows; row++) {
			for (int column = 0; column <= Columns; column++) {
				int i = row * (Columns + 1) + column; float u = column / (float)Columns; float v = row / (float)Rows;
				uvs[i] = new Vector2(ReadU(u, false), v);
				// Back UVs mirror u so the art reads correctly from behind.
				uvs[i + FaceSize] = new Vector2(ReadU(u, true), v);
				if (column < Columns && row < Rows) { WriteCell(indices, (row * Columns + column) * 12, i, i + 1, i + Columns + 1, i + Columns + 2, FaceSize); }
			}
		}
		surface.vertices = vertices; surface.uv = uvs; surface.triangles = indices; filter.sharedMesh = surface;
	}

	internal void Tick(float seconds, float gait, float lift) {
		// Repeated identical inputs skip the vertex rebuild.
		if (seconds == previousTime && gait == previousGait && lift == previousLift) { return; }
		previousTime = seconds; previousGait = gait; previousLift = lift;
		// The per-rider offset keeps banners out of step; rider 2 runs 0.346 s ahead of rider 0.
		float phase = seconds + rider * .173f;
		transform.localRotation = Quaternion.Euler(1.6f * Mathf.Sin(phase * 2.8f), 4 * Mathf.Sin(phase * 3.8f) - 7 * lift, -6 * lift);
		for (int row = 0; row <= Rows; row++) {
			for (int column = 0; column <= Columns; column++) {
				int i = row * (Columns + 1) + column;
				// Both faces share the same position, but their separate indices and opposite
				// winding give them opposite normals.
				vertices[i] = vertices[i + FaceSize] = Sample(column / (float)Columns, row / (float)Rows, phase, gait);
			}
		}
		surface.vertices = vertices; surface.RecalculateNormals(); surface.RecalculateBounds();
	}

	void OnDestroy() { if (surface) { Destroy(surface); } if (finish) { Destroy(finish); } }
	static string Label(int index) { switch (index) { case 0: return "Sebero"; case 2: return "Jent"; case 4: return "Duft"; default: throw new ArgumentOutOfRangeException(nameof(index)); } }
	static float ReadU(float u, bool back) { return back ? 1 - u : u; }
	static void WriteCell(int[] indices, int at, int a, int b, int c, int d, int n) {
		// Front triangles are a,c,b and b,c,d. The back repeats them offset by n with the winding
		// reversed, so it faces the other way.
		indices[at] = a; indices[at + 1] = c; indices[at + 2] = b; indices[at + 3] = b; indices[at + 4] = c; indices[at + 5] = d;
		indices[at + 6] = a + n; indices[at + 7] = b + n; indices[at + 8] = c + n; indices[at + 9] = b + n; indices[at + 10] = d + n; indices[at + 11] = c + n;
	}
	/// <summary>
	/// u runs from the pole to the free end along -z, and v runs from bottom to top. top and bottom
	/// are piecewise curves for the edges, height adds a droop that grows with u to the fourth
	/// power, and slit and wind are travelling waves that grow with u. Example: at u = 0 every
	/// offset is 0, so the pole edge spans y 1.10 to 1.69 at z -0.013 and never moves.
	/// </summary>
	static Vector3 Sample(float u, float v, float t, float gait) {
		float top = u < .24f ? Curve(u, 0, .24f, .000f, .106f) :
			u < .53f ? Curve(u, .24f, .53f, .106f, -.011f) :
			u < .89f ? Curve(u, .53f, .89f, -.011f, .107f) : Curve(u, .89f, 1, .107f, .078f);
		float bottom = u < .25f ? Curve(u, 0, .25f, 0, .101f) : u < .55f ? Curve(u, .25f, .55f, .101f, .024f) : Curve(u, .55f, 1, .024f, .173f);
		float height = u*u*u*u*(.472f*v*(1-v) + .060f*(1-v));
		float slit = u * (.020f + .024f * u) * Mathf.Sin(7.7f * u - 4.5f * t + v * .6f);
		float wind = u*(.12f+.88f*u)*((.10f+.045f*gait)*Mathf.Sin(8.7f*u-5.2f*t+.63f*v) + .038f*Mathf.Sin(15f*u-7.1f*t-1.3f*v));
		return new Vector3(wind, 1.10f + top + v * (.59f + bottom - top) + slit, -.013f - 1.217f * u + height);
	}
	/// <summary>
	/// A smoothstep between y0 and y1. Example: u = 0.12 on the segment 0 to 0.24 gives t = 0.5,
	/// which returns 0.053 for the range 0 to 0.106.
	/// </summary>
	static float Curve(float u, float x0, float x1, float y0, float y1) { float t = (u - x0) / (x1 - x0); return y0 + (y1 - y0) * t * t * (3 - 2 * t); }
}
