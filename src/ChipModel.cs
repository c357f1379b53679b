/*
 * Reads two binary formats: a skinned mesh with its bone list, per-vertex attributes and submesh
 * index lists, and a file of animation clips that store a root position and quantised bone
 * rotations for each frame. Each loader wraps the stream in a BinaryReader that is disposed, and
 * so closes the stream, when loading ends. Both throw InvalidDataException on a wrong header, an
 * out-of-range count or an index that points past its array. A loaded clip is then queried through
 * Sample, which turns a time into an interpolated pose.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using UnityEngine;

namespace ChipDouglas
{
    // CHIP-Douglas' own compact skeletal-mesh format ("CHM1"), read from a binary file.
    internal sealed class ChipMeshData
    {
        /// <summary>
        /// BoneNames, Parents and Rest are parallel arrays indexed by bone; Parents values are
        /// stored as read.
        /// </summary>
        public string[]   BoneNames;
        public int[]      Parents;
        public Vector3[]  Rest;
        /// <summary>
        /// Positions, Normals, Uvs and Weights are parallel arrays indexed by vertex.
        /// </summary>
        public Vector3[]  Positions;
        public Vector3[]  Normals;
        public Vector2[]  Uvs;
        public BoneWeight[] Weights;
        /// <summary>
        /// One index array per submesh, each index already checked to be below the vertex count.
        /// </summary>
        public List<int[]> Submeshes = new List<int[]>();

        private static string ReadStr(BinaryReader r)
        {
            // The length prefix is one byte, so a name holds at most 255 bytes of UTF-8.
            int n = r.ReadByte();
            return Encoding.UTF8.GetString(r.ReadBytes(n));
        }

        public static ChipMeshData Load(Stream s)
        {
            using (BinaryReader r = new BinaryReader(s))
            {
                var magic = Encoding.ASCII.GetString(r.ReadBytes(4));
                if (magic != "CHM1") throw new InvalidDataException("bad mesh header");
                ChipMeshData m = new ChipMeshData();

                int bones = r.ReadInt32();
                // Bone counts outside 1..64 are rejected before any array is allocated.
                if (bones <= 0 || bones > 64) throw new InvalidDataException("bad bone count");
                m.BoneNames = new string[bones];
                m.Parents   = new int[bones];
                m.Rest      = new Vector3[bones];
                for (int i = 0; i < bones; i++)
                {
                    m.BoneNames[i] = ReadStr(r);
                    m.Parents[i]   = r.ReadInt32();
                    m.Rest[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                }

                int verts = r.ReadInt32();
                if (verts <= 0 || verts > 2000000) throw new InvalidDataException("bad vertex count");
                m.Positions = new Vector3[verts];
                m.Normals   = new Vector3[verts];
                m.Uvs       = new Vector2[verts];
                m.Weights   = new BoneWeight[verts];
                for (int i = 0; i < verts; i++)
                {
                    m.Positions[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    m.Normals[i]   = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    m.Uvs[i]       = new Vector2(r.ReadSingle(), r.ReadSingle());
                    // Each vertex stores four bone index bytes followed by four weight bytes, in
                    // that order.
                    byte b0 = r.ReadByte(), b1 = r.ReadByte(), b2 = r.ReadByte(), b3 = r.ReadByte();
                    byte w0 = r.ReadByte(), w1 = r.ReadByte(), w2 = r.ReadByte(), w3 = r.ReadByte();
                    // Checking every index against the bone count keeps each BoneWeight pointing
                    // at an existing bone.
                    if (b0 >= bones || b1 >= bones || b2 >= bones || b3 >= bones)
                        throw new InvalidDataException("bad bone index");
                    // Each weight byte maps onto 0..1, so 255 gives 1.0 and 128 gives about 0.502.
                    m.Weights[i] = new BoneWeight
                    {
                        boneIndex0 = b0, boneIndex1 = b1, boneIndex2 = b2, boneIndex3 = b3,
                        weight0 = w0 / 255f, weight1 = w1 / 255f, weight2 = w2 / 255f, weight3 = w3 / 255f
                    };
                }

                int subs = r.ReadInt32();
                for (int s2 = 0; s2 < subs; s2++)
                {
                    int n = r.ReadInt32();
                    // A non-zero flag selects 32-bit indices for this submesh; otherwise they are
                    // 16-bit.
                    bool big = r.ReadByte() != 0;
                    var idx = new int[n];
                    for (int i = 0; i < n; i++)
                    {
                        idx[i] = big ? (int)r.ReadUInt32() : r.ReadUInt16();
                        if (idx[i] >= verts) throw new InvalidDataException("bad index");
                    }
                    m.Submeshes.Add(idx);
                }
                return m;
            }
        }

        /// <summary>
        /// Returns -1 when no bone has this name, and the first match when names repeat.
        /// </summary>
        public int Bone(string name) { return Array.IndexOf(BoneNames, name); }
    }

    // One animation clip: per frame a root world position and one local rotation per bone.
    internal sealed class ChipClip
    {
        public string Name;
        public int    Index;
        public float  Fps;
        public int    Frames;
        public bool   Loop;
        public uint   Mask;
        public float  Stride;
        public int    BoneCount;
        /// <summary>
        /// Frame f's root position sits at f * 3, f * 3 + 1 and f * 3 + 2.
        /// </summary>
        private float[] hips;   // frames * 3
        /// <summary>
        /// A rotation starts at (frame * BoneCount + bone) * 4 and holds x, y, z, w.
        /// </summary>
        private short []  rot;  // frames * bones * 4   quantized quaternion components

        /// <summary>
        /// Frames - 1 intervals span the clip, so 31 frames at 30 fps last exactly 1 second.
        /// </summary>
        public float Length { get { return (Frames - 1) / Fps; } }
        /// <summary>
        /// Bit n of Mask stands for bone n; bones from 32 on have no bit.
        /// </summary>
        public bool Affects(int bone) { return bone < 32 && (Mask & (1u << bone)) != 0; }

        /// <summary>
        /// A later clip with the same name replaces an earlier one in the dictionary, while Index
        /// keeps each clip's position in the file.
        /// </summary>
        public static Dictionary<string, ChipClip> LoadAll(Stream s)
        {
            var clips = new Dictionary<string, ChipClip>();
            using (BinaryReader r = new BinaryReader(s))
            {
                if (Encoding.ASCII.GetString(r.ReadBytes(4)) != "CHA1")
                    throw new InvalidDataException("bad anim header");
                // A single bone count in the header applies to every clip in the file.
                int bones = r.ReadInt32();
                int count = r.ReadInt32();
                for (int k = 0; k < count; k++)
                {
                    ChipClip c = new ChipClip();
                    c.BoneCount = bones;
                    c.Index = k;
                    int n = r.ReadByte();
                    c.Name = Encoding.UTF8.GetString(r.ReadBytes(n));
                    c.Fps = r.ReadSingle();
                    c.Frames = r.ReadInt32();
                    c.Loop = r.ReadByte() != 0;
                    c.Mask = r.ReadUInt32();
                    c.Stride = r.ReadSingle();
                    // At least two frames are required, so Length spans at least one interval.
                    if (c.Frames < 2 || c.Frames > 100000) throw new InvalidDataException("bad frame count");
                    c.hips = new float[c.Frames * 3];
                    c.rot  = new short[c.Frames * bones * 4];
                    for (int f = 0; f < c.Frames; f++)
                    {
                        c.hips[f * 3 + 0] = r.ReadSingle();
                        c.hips[f * 3 + 1] = r.ReadSingle();
                        c.hips[f * 3 + 2] = r.ReadSingle();
                        int o = f * bones * 4;
                        for (int i = 0; i < bones * 4; i++) c.rot[o + i] = r.ReadInt16();
                    }
                    clips[c.Name] = c;
                }
            }
            return clips;
        }

        private Quaternion Q(int frame, int bone)
        {
            // For example, with BoneCount 20, frame 2 and bone 3 start at (2 * 20 + 3) * 4 = 172.
            int o = (frame * BoneCount + bone) * 4;
            // Scaling by 1/32767 maps the stored shorts back to roughly -1..1.
            float inv = 1f / 32767f;
            return new Quaternion(rot[o] * inv, rot[o + 1] * inv, rot[o + 2] * inv, rot[o + 3] * inv);
        }

        // Sample the local rotation of every bone and the root translation at time t.
        // `outRot` must be BoneCount long. Loops wrap, clamped clips hold their final pose.
        public void Sample(float t, Quaternion[] outRot, out Vector3 outHips)
        {
            float len = Length;
            if (Loop)
            {
                // A looping 1-second clip sampled at t = 1.25 wraps to 0.25; a negative remainder
                // is shifted up by one length.
                t %= len;
                if (t < 0) t += len;
            }
            else
            {
                t = Mathf.Clamp(t, 0f, len);
            }
            // At 30 fps, t = 0.25 gives f = 7.5, so frames 7 and 8 are blended half and half; a
            // clamped clip at its end gives i0 = i1 = Frames - 1 and lerp 0.
            float f = t * Fps;
            int i0 = Mathf.Clamp((int)f, 0, Frames - 1);
            int i1 = Mathf.Min(i0 + 1, Frames - 1);
            float lerp = f - i0;
            // Only as many bones as both the clip and the output array hold are written.
            int nb = Mathf.Min(BoneCount, outRot.Length);
            for (int b = 0; b < nb; b++)
                outRot[b] = Quaternion.Slerp(Norm(Q(i0, b)), Norm(Q(i1, b)), lerp);
            outHips = new Vector3(Mathf.Lerp(hips[i0 * 3], hips[i1 * 3], lerp),
                                  Mathf.Lerp(hips[i0 * 3 + 1], hips[i1 * 3 + 1], lerp),
                                  Mathf.Lerp(hips[i0 * 3 + 2], hips[i1 * 3 + 2], lerp));
        }

        private static Quaternion Norm(Quaternion q)
        {
            float m = Mathf.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            // A near-zero quaternion cannot be normalised, so identity is used instead.
            return m < 1e-6f ? Quaternion.identity : new Quaternion(q.x / m, q.y / m, q.z / m, q.w / m);
        }
    }
}
