/*
 * Builds a figure from a binary mesh packet and nine materials loaded from Resources, caching both
 * in static fields on the first Create, so later figures share the same mesh and material
 * instances. Load reads a header tag, vertex and section counts, an eye position, per-vertex
 * attributes and one triangle list per section, checking counts, index range and that no bytes
 * remain. Each section becomes a submesh drawn with the material at the same index, whose shader,
 * texture, mode and render queue come from three parallel tables. Create places a root at the feet
 * position turned by yaw and returns an empty child at the eye position.
 */
using System;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;

// Sergio08 marker figure. Loads the SRG8 mesh packet and its finish
// materials from Resources once, then mounts the figure with a face focus
// at the packet's eye position.
static class OpeningSergio08 {
	const string Dir = "Opening/Sergio08/";
	static Mesh figure;
	static Material[] finish;
	static Vector3 eyes;
	/// <summary>
	/// Paint, Modes and Blended are parallel per-section tables, and their length is the section
	/// count the packet must declare. A null Paint entry leaves that material untextured.
	/// </summary>
	static readonly string[] Paint = {
		null, "Skin", "Skin", "EyeL", "EyeR",
		null, null, "BrowL", "BrowR",
	};
	static readonly int[] Modes = { 0, 1, 1, 2, 2, 0, 0, 3, 3 };
	static readonly bool[] Blended = {
		false, false, true, false, false, true, true, true, true,
	};

	internal static Transform Create(Transform parent, Vector3 feet,
			float yaw) {
		// figure is assigned last in Load, so a load that throws leaves it null and the next
		// Create tries again.
		if (!figure) Load();
		Transform root = new GameObject(
			"Sergio • маркировщик").transform;
		root.SetPositionAndRotation(feet, Quaternion.Euler(0, yaw, 0));
		// Passing true keeps the world placement set just above under any parent transform.
		root.SetParent(parent, true);
		root.gameObject.AddComponent<MeshFilter>().sharedMesh = figure;
		root.gameObject.AddComponent<MeshRenderer>().sharedMaterials = finish;
		Transform look = new GameObject("Sergio • face focus").transform;
		look.SetParent(root, false);
		look.localPosition = eyes;
		return look;
	}

	/// <summary>
	/// Loads by name under the folder and throws instead of returning null.
	/// </summary>
	static T Need<T>(string key) where T : UnityEngine.Object {
		T value = Resources.Load<T>(Dir + key);
		if (!value) throw new InvalidDataException(
			"Sergio08: missing " + Dir + key);
		return value;
	}

	static Vector3 Read3(BinaryReader reader) {
		return new Vector3(reader.ReadSingle(), reader.ReadSingle(),
			reader.ReadSingle());
	}

	static void Load() {
		const uint Magic = 0x38475253u;
		Mesh rig;
		TextAsset meshData = Need<TextAsset>("SergioMesh");
		using (MemoryStream stream = new MemoryStream(meshData.bytes,
				false))
		using (BinaryReader reader = new BinaryReader(stream)) {
			if (reader.ReadUInt32() != Magic) throw new InvalidDataException(
				"Sergio08: invalid SRG8 mesh header");
			int vertexCount = reader.ReadInt32();
			int sections = reader.ReadInt32();
			// The section count must equal the table length exactly, since materials are matched
			// to sections by index.
			if (vertexCount < 1 || vertexCount > 300000 ||
					sections != Paint.Length) throw new InvalidDataException(
						"Sergio08: invalid mesh section or vertex count");
			eyes = Read3(reader);
			Vector3[] vertices = new Vector3[vertexCount];
			Vector3[] normals = new Vector3[vertexCount];
			Vector2[] uv = new Vector2[vertexCount];
			Vector3[] extra = new Vector3[vertexCount];
			Color32[] colours = new Color32[vertexCount];
			// Each vertex record is 48 bytes: position, normal, a float pair, a three-float extra
			// vector and four colour bytes.
			for (int i = 0; i < vertexCount; i++) {
				vertices[i] = Read3(reader);
				normals[i] = Read3(reader);
				uv[i] = new Vector2(reader.ReadSingle(),
					reader.ReadSingle());
				extra[i] = Read3(reader);
				colours[i] = new Color32(reader.ReadByte(),
					reader.ReadByte(), reader.ReadByte(),
					reader.ReadByte());
			}
			int[][] materialIndices = new int[sections][];
			for (int material = 0; material < sections; material++) {
				int count = reader.ReadInt32();
				// Each section needs at least one whole triangle, and the byte check rejects a
				// count larger than the remaining stream before allocating; 300 indices need 1200
				// bytes left.
				if (count < 3 || count % 3 != 0 ||
						(long)count * 4 > stream.Length - stream.Position)
					throw new InvalidDataException(
						"Sergio08: invalid section index count");
				int[] source = materialIndices[material] =
					new int[count];
				for (int i = 0; i < count; i++) {
					int vertex = reader.ReadInt32();
					if (vertex < 0 || vertex >= vertexCount)
						throw new InvalidDataException(
							"Sergio08: invalid vertex index");
					source[i] = vertex;
				}
			}
			// The stream wraps the byte array directly, so Position is exact and any trailing byte
			// is caught.
			if (stream.Position != stream.Length) throw new
				InvalidDataException(
					"Sergio08: unexpected trailing mesh data");
			rig = new Mesh {
				name = "Sergio08 — approved Sergey",
				indexFormat = IndexFormat.UInt32,
				vertices = vertices, normals = normals, uv = uv,
				colors32 = colours,
			};
			// The extra vector goes to UV channel 1 as three-component data.
			rig.SetUVs(1, extra);
			rig.subMeshCount = sections;
			for (int material = 0; material < sections; material++)
				rig.SetTriangles(materialIndices[material], material,
					false);
			rig.RecalculateBounds();
			rig.UploadMeshData(true);
		}
		Shader rgbaShader = Need<Shader>("SergioFinish");
		Shader glazeShader = Need<Shader>("SergioGlaze");
		Material[] materials = new Material[Paint.Length];
		for (int material = 0; material < materials.Length; material++) {
			Material instance = materials[material] = new Material(
				Blended[material] ? glazeShader : rgbaShader) {
				name = "Sergio08 finish " + material
			};
			if (Paint[material] != null) instance.SetTexture("_MainTex",
				Need<Texture2D>(Paint[material]));
			instance.SetFloat("_Mode", Modes[material]);
			// Blended sections use the glaze shader and queue 3000 plus their index, so among them
			// later sections draw after earlier ones.
			if (Blended[material])
				instance.renderQueue = 3000 + material;
		}
		finish = materials;
		figure = rig;
	}
}
