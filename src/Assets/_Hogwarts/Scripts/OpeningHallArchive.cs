using System.IO;
using System.Text;
using UnityEngine;

/// <summary>Mesh packets of the hall figures and the world signs: named parts of plain vertex data.</summary>
/// <remarks>Little-endian: "OHA1", int parts; each part: name (length-prefixed UTF-8), int vertices, int indices,
/// then per vertex position xyz, normal xyz, wash uv, ink rgba bytes, then the int indices.</remarks>
internal static class OpeningHallArchive
{
    internal sealed class Part
    {
        public string name;
        public Vector3[] pos, norm;
        public Vector2[] wash;
        public Color32[] ink;
        public int[] tri;
    }

    internal static Part[] Decode(byte[] bytes)
    {
        using (BinaryReader r = new BinaryReader(new MemoryStream(bytes, false)))
        {
            if (Encoding.ASCII.GetString(r.ReadBytes(4)) != "OHA1") throw new InvalidDataException("Hall archive: bad signature");
            Part[] parts = new Part[r.ReadInt32()];
            for (int i = 0; i < parts.Length; i++)
            {
                Part p = parts[i] = new Part { name = r.ReadString() };
                int count = r.ReadInt32();
                p.tri = new int[r.ReadInt32()];
                p.pos = new Vector3[count]; p.norm = new Vector3[count]; p.wash = new Vector2[count]; p.ink = new Color32[count];
                for (int v = 0; v < count; v++)
                {
                    p.pos[v] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    p.norm[v] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    p.wash[v] = new Vector2(r.ReadSingle(), r.ReadSingle());
                    p.ink[v] = new Color32(r.ReadByte(), r.ReadByte(), r.ReadByte(), r.ReadByte());
                }
                for (int t = 0; t < p.tri.Length; t++) p.tri[t] = r.ReadInt32();
            }
            return parts;
        }
    }
}
