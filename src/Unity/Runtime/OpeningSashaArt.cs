/*
 * Reads a gzip-compressed binary mesh packet from Resources and builds one child GameObject per
 * slot under root, each with its own Mesh and a Material made from the given shader. It returns an
 * empty child placed at the packet's eye position. The stream holds a header tag, the eye position
 * and a slot count, then for each slot a name, two texture names, mode, roughness, metalness,
 * vertex and index arrays and, in hybrid packets, one mounted coordinate pair per vertex. Bad
 * counts, an unknown header, missing resources or leftover bytes throw InvalidDataException. An
 * optional callback receives each slot's mesh, target positions and indices before upload.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using UnityEngine;

// Alexandra rider art loader: reads the gzip-packed mesh packet from
// Resources, mounts one mesh and material per slot under root and returns
// the eye anchor. A hybrid packet also carries mounted-pose coordinates,
// which are handed to the optional mountedBinding callback.
internal static class OpeningSashaArt {
    private const string RiderResources =
        "Opening/PresnomortFinale/Riders/";
    /// <summary>
    /// Mount passes no callback, so the mounted pairs still go into UV channel 2 but no target
    /// positions are built.
    /// </summary>
    internal static Transform Mount(Transform root) {
        return MountHybrid(root, null);
    }
    /// <summary>
    /// A null shader falls back to the one loaded from the rider folder; textures always come from
    /// that same folder.
    /// </summary>
    internal static Transform MountHybrid(Transform root,
        Action<string, Mesh, Vector3[], int[]> mountedBinding,
        Shader shader = null) {
        return MountPacket(root,
            RiderResources +
                "AlexandraHybrid",
            shader != null ? shader : Resources.Load<Shader>(
                RiderResources + "SeatedAlexandra"), RiderResources,
            mountedBinding);
    }
    private static Transform MountPacket(Transform root, string packet,
        Shader shader, string textureFolder,
        Action<string, Mesh, Vector3[], int[]> mountedBinding) {
        TextAsset source = Resources.Load<TextAsset>(packet);
        // A missing packet or shader fails before anything is created under root.
        if (source == null || shader == null) {
            throw new InvalidDataException(
                "Approved Alexandra art or shader missing");
        }
        using (BinaryReader reader = new BinaryReader(new GZipStream(
            new MemoryStream(source.bytes, false),
            CompressionMode.Decompress))) {
            int header = reader.ReadInt32();
            // Two header values are accepted: one marks a hybrid packet that has mounted pairs
            // after each slot's indices, the other a plain packet without them.
            bool hybrid = header == 0x32414853;
            if (!hybrid && header != 0x31414853) {
                throw new InvalidDataException("Alexandra mesh format");
            }
            // The eye object is created before any slot is read, so if a later slot throws, it and
            // the earlier parts remain under root.
            Transform eyes = new GameObject("Александра • глаза").transform;
            eyes.SetParent(root, false);
            eyes.localPosition = Vec(reader);
            int slots = reader.ReadInt32();
            // Slot, vertex and index limits bound the allocations below; indices must also form
            // whole triangles.
            if (slots < 1 || slots > 128) {
                throw new InvalidDataException("Alexandra slot count");
            }
            for (int row = 0; row < slots; row++) {
                string name = Text(reader);
                string first = Text(reader), second = Text(reader);
                byte mode = reader.ReadByte();
                float rough = reader.ReadSingle(), metal = reader.ReadSingle();
                int vertexCount = reader.ReadInt32(), indexCount = reader.ReadInt32();
                if (vertexCount <= 0 || vertexCount > 300000 ||
                    indexCount <= 0 || indexCount > 1300000 ||
                    indexCount % 3 != 0) {
                    throw new InvalidDataException("Alexandra mesh count");
                }
                Vector3[] vertices = new Vector3[vertexCount],
                    normals = new Vector3[vertexCount];
                Vector2[] uvs = new Vector2[vertexCount],
                    coordinates = new Vector2[vertexCount];
                Color32[] colors = new Color32[vertexCount];
                int[] indices = new int[indexCount];
                // Each vertex record is 44 bytes: position and normal as three floats each, two
                // float pairs, then four colour bytes.
                for (int v = 0; v < vertexCount; v++) {
                    vertices[v] = Vec(reader);
                    normals[v] = Vec(reader);
                    uvs[v] = UV(reader);
                    coordinates[v] = UV(reader);
                    colors[v] = new Color32(reader.ReadByte(),
                        reader.ReadByte(), reader.ReadByte(),
                        reader.ReadByte());
                }
                for (int i = 0; i < indexCount; i++) {
                    indices[i] = reader.ReadInt32();
                }
                Mesh instance = new Mesh {
                    name = "Александра • " + name,
                    indexFormat = vertexCount >= 65535 ?
                        UnityEngine.Rendering.IndexFormat.UInt32 :
                        UnityEngine.Rendering.IndexFormat.UInt16,
                };
                instance.vertices = vertices;
                instance.normals = normals;
                instance.uv = uvs;
                // The second float pair goes to uv2, which is UV channel 1.
                instance.uv2 = coordinates;
                instance.colors32 = colors;
                instance.triangles = indices;
                // targets is a new array only for a hybrid packet with a callback; in every other
                // case it is the vertices array itself.
                Vector3[] targets = hybrid && mountedBinding != null
                    ? new Vector3[vertexCount] : vertices;
                if (hybrid) {
                    List<Vector3> carried =
                        new List<Vector3>(vertexCount);
                    for (int v = 0; v < vertexCount; v++) {
                        // The mounted pairs are read for every hybrid slot, callback or not, so
                        // the stream stays aligned with the next slot.
                        float mountedU = reader.ReadSingle();
                        float mountedV = reader.ReadSingle();
                        // Stored in UV channel 2 as (u, v, 1).
                        carried.Add(new Vector3(mountedU, mountedV, 1f));
                        if (mountedBinding != null) {
                            // The pair replaces x and z while y is kept: vertex (0.1, 1.2, 0.3)
                            // with pair (0.5, 0.7) targets (0.5, 1.2, 0.7).
                            targets[v] = new Vector3(mountedU,
                                vertices[v].y, mountedV);
                        }
                    }
                    instance.SetUVs(2, carried);
                }
                if (mountedBinding != null) {
                    // The callback runs while the mesh is still readable, since
                    // UploadMeshData(true) below releases the CPU-side copy.
                    mountedBinding(name, instance, targets, indices);
                }
                instance.RecalculateBounds();
                instance.UploadMeshData(true);
                Material material = new Material(shader) {
                    name = name,
                };
                material.SetFloat("_Mode", mode);
                material.SetFloat("_Rough", rough);
                material.SetFloat("_Metal", metal);
                // Tells the shader whether a callback was supplied.
                material.SetFloat("_MountedPose",
                    mountedBinding != null ? 1f : 0f);
                // An empty texture name leaves that slot untextured; a non-empty name that fails
                // to load throws.
                if (first.Length != 0) {
                    material.SetTexture("_MainTex",
                        Texture(textureFolder + first));
                }
                if (second.Length != 0) {
                    material.SetTexture("_SecondTex",
                        Texture(textureFolder + second));
                }
                GameObject part = new GameObject(name);
                part.transform.SetParent(root, false);
                part.AddComponent<MeshFilter>().sharedMesh = instance;
                part.AddComponent<MeshRenderer>().sharedMaterial = material;
            }
            // The decompressed stream must end exactly after the last slot.
            if (reader.BaseStream.ReadByte() != -1) {
                throw new InvalidDataException(
                    "Unexpected Alexandra geometry tail");
            }
            return eyes;
        }
    }
    private static Texture Texture(string path) {
        Texture2D texture = Resources.Load<Texture2D>(path);
        if (texture == null) {
            throw new InvalidDataException("Missing Alexandra paint " + path);
        }
        return texture;
    }
    /// <summary>
    /// A 16-bit byte length followed by UTF-8 bytes, so a string holds at most 65535 bytes; length
    /// 0 gives the empty string that skips a texture.
    /// </summary>
    private static string Text(BinaryReader reader) {
        return Encoding.UTF8.GetString(
            reader.ReadBytes(reader.ReadUInt16()));
    }
    private static Vector3 Vec(BinaryReader reader) {
        return new Vector3(reader.ReadSingle(), reader.ReadSingle(),
            reader.ReadSingle());
    }
    private static Vector2 UV(BinaryReader reader) {
        return new Vector2(reader.ReadSingle(), reader.ReadSingle());
    }
}
