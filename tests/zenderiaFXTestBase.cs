using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;
using weltador;
using Xunit;

// zenderiaFXManager and the engine keep their state in statics, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace weltador.Tests
{
    /// <summary>
    /// Puts the manager back to its defaults, makes a main camera at (0, 0, -10) looking along +Z,
    /// and deletes every effect and object a test made.
    /// </summary>
    public abstract class zenderiaFXTestBase : IDisposable
    {
        protected const float FRAME = 1f / 60f;
        protected Camera m_camera;
        readonly List<GameObject> m_objects = new List<GameObject>();

        protected zenderiaFXTestBase()
        {
            zenderiaFXManager.MasterPlayRate = 1f;
            zenderiaFXManager.MasterStopFlags = 0;
            zenderiaFXManager.MasterInvisibleFlags = 0;
            zenderiaFXManager.MasterCameras = null;
            zenderiaFXManager.MasterColor = new Color(1, 1, 1, 1);
            zenderiaFXManager.TargetCamera = null;
            zenderiaFXManager.FxList = new List<zenderiaFX>();
            zenderiaFXManager.FxNum = 0;
            zenderiaFXManager.MaterialCache = new zenderiaFXMaterialCache();
            zenderiaFXManager.EnableMaterialCache = true;
            zenderiaFXManager.EnableCheckTimestamp = true;
            zenderiaFXManager.InitFxDelegate = null;
            zenderiaFXManager.DestroyFxDelegate = null;
            zenderiaFXManager.QueryDestroyFxDelegate = null;
            zenderiaFXManager.GetBinaryDataDelegate = null;
            zenderiaFXManager.GetShaderDelegate = null;
            zenderiaFXManager.GetTextureDelegate = null;
            zenderiaFXManager.GetMaterialDelegate = null;
            zenderiaFXManager.GetAudioClipDelegate = null;
            zenderiaFXManager.PlaySoundDelegate = null;
            zenderiaFXManager.InitSoundDelegate = null;
            zenderiaFXManager.ResourceLoadDelegate = null;
            zenderiaFXTrail.ComplementMode = 3;
            // The rotation helpers read the sin/cos table, which an effect builds when it starts.
            zenderiaSinCos.Init();
            zenderiaFXTestScript.Defaults();
            Graphics.drawn.Clear();
            AudioSource.played.Clear();
            m_camera = MakeObject(new Vector3(0, 0, -10)).AddComponent<Camera>();
        }

        public virtual void Dispose()
        {
            zenderiaFXManager.DeleteAll();
            foreach (GameObject go in m_objects) UnityEngine.Object.DestroyImmediate(go);
            EngineLoop.Step(0f);
        }

        protected GameObject MakeObject(Vector3 position)
        {
            GameObject go = new GameObject();
            go.transform.position = position;
            m_objects.Add(go);
            return go;
        }

        /// <summary>Hands data to the manager under a name, as a host's delegate does.</summary>
        protected static void ServeBinary(string name, byte[] bytes)
        {
            zenderiaFXManager.GetBinaryDataDelegate = n => n == name ? new TextAsset(bytes) : null;
        }

        protected static void Step(int frames)
        {
            for (int i = 0; i < frames; i++) EngineLoop.Step(FRAME);
        }

        /// <summary>Runs one frame and returns the draws it made.</summary>
        protected static List<DrawnMesh> StepDraws()
        {
            Graphics.drawn.Clear();
            EngineLoop.Step(FRAME);
            return new List<DrawnMesh>(Graphics.drawn);
        }

        /// <summary>Quads that draw something: not all four vertices at one point.</summary>
        protected static int DrawnQuads(Vector3[] verts)
        {
            int n = 0;
            for (int i = 0; i + 3 < verts.Length; i += 4)
            {
                if (!verts[i].Equals(verts[i + 1]) || !verts[i].Equals(verts[i + 2]) || !verts[i].Equals(verts[i + 3])) n++;
            }
            return n;
        }

        /// <summary>Runs the action in a working directory whose Resources folder holds the files.</summary>
        protected static void WithResources(Action action, params (string name, byte[] bytes)[] files)
        {
            string dir = Directory.GetCurrentDirectory();
            string tmp = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            foreach (var file in files)
            {
                string path = Path.Combine(tmp, "Resources", file.name);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllBytes(path, file.bytes);
            }
            Directory.CreateDirectory(tmp);
            Directory.SetCurrentDirectory(tmp);
            try { action(); }
            finally { Directory.SetCurrentDirectory(dir); Directory.Delete(tmp, true); }
        }

        /// <summary>Everything the code logs while the action runs.</summary>
        protected static string CaptureLog(Action action)
        {
            TextWriter out_ = Console.Out, err = Console.Error;
            StringWriter sw = new StringWriter();
            Console.SetOut(sw);
            Console.SetError(sw);
            try { action(); }
            finally { Console.SetOut(out_); Console.SetError(err); }
            return sw.ToString();
        }

        protected static void Near(float expected, float actual, float eps = 1e-3f)
        {
            Assert.True(Math.Abs(expected - actual) <= eps, "expected " + expected + " got " + actual);
        }

        protected static void Near(Vector3 expected, Vector3 actual, float eps = 1e-3f)
        {
            Assert.True((expected - actual).magnitude <= eps, "expected " + expected + " got " + actual);
        }
    }

    /// <summary>
    /// Writes effect data in the layout zenderiaFXBinary reads (README.md), little-endian.
    /// </summary>
    public class zenderiaFXTestData
    {
        readonly MemoryStream m_stream = new MemoryStream();
        readonly BinaryWriter m_w;

        public zenderiaFXTestData() { m_w = new BinaryWriter(m_stream); }

        public byte[] ToArray() { m_w.Flush(); return m_stream.ToArray(); }

        public zenderiaFXTestData U8(int v) { m_w.Write((byte)v); return this; }
        public zenderiaFXTestData U32(uint v) { m_w.Write(v); return this; }
        public zenderiaFXTestData I32(int v) { m_w.Write(v); return this; }
        public zenderiaFXTestData F32(params float[] v) { foreach (float f in v) m_w.Write(f); return this; }
        public zenderiaFXTestData Floats(params float[] v) { U32((uint)v.Length); return F32(v); }

        public zenderiaFXTestData Str(string s)
        {
            m_w.Write((ushort)(4 + s.Length));
            m_w.Write((ushort)s.Length);
            m_w.Write(Encoding.ASCII.GetBytes(s));
            return this;
        }

        /// <summary>Stamp, frames, flags, render queue, culling and extend flags.</summary>
        public zenderiaFXTestData Header(float end_frame, bool loop = false, float loop_top = 0, float loop_last = 0, uint stamp = 1, float cull_radius = 100f)
        {
            return U32(stamp).F32(end_frame).U8(loop ? 1 : 0).F32(loop_top, loop_last).U8(0)
                .I32(3000).F32(0, 0, 0, cull_radius).U8(1).U8(1).U8(1);
        }

        /// <summary>One object with its shader and texture names.</summary>
        public zenderiaFXTestData Names(string object_name, string shader_name, string texture_name)
        {
            return U32(1).Str(object_name).Str(shader_name).Str(texture_name);
        }

        public zenderiaFXTestData Sound2D(int id, float ratio, string clip_name)
        {
            return I32(id).F32(ratio).U8(1).U8(0).F32(1f).Str(clip_name);
        }

        /// <summary>Start of a plug, not looping and no billboard; its works, objects, triggers and
        /// children follow, each counted.</summary>
        public zenderiaFXTestData Plug(float start_ratio, float end_ratio)
        {
            return F32(start_ratio, end_ratio).U8(0).U8(0);
        }

        public zenderiaFXTestData LinearPos(float[] ratios, float[] values)
        {
            return U8(4).Floats(ratios).Floats(values).Floats();
        }

        /// <summary>A trail as zenderiaFXTrail's reader reads it: no flags or complement, white, full
        /// UVs, no scroll.</summary>
        public zenderiaFXTestData Trail(float cycle, float life, float width)
        {
            U32(0).U8(0).U8(0).U8(0).U8(0).U8(1).U8(1).U8(0).U8(0).U32(0);
            F32(cycle, life, 0.05f, 0.2f, 0.8f, 0f, width, width);
            for (int i = 0; i < 4; i++) F32(1, 1, 1, 1);
            return F32(0, 0, 1, 1).F32(0, 0);
        }
    }

    /// <summary>
    /// An effect class as an exported effect script is: it builds its plugs in IS(). Each test sets
    /// what it builds through the statics.
    /// </summary>
    public class zenderiaFXTestScript : zenderiaFXBinary
    {
        public static float ms_end_frame;
        public static bool ms_loop;
        public static float ms_loop_last_frame;
        public static bool ms_plug_end_wait;
        public static bool ms_check_binary;
        public static bool ms_extend_pos, ms_extend_rot, ms_extend_scale;
        public static Func<zenderiaFXPlug[]> ms_plugs;
        public static zenderiaFXSoundInfo[] ms_sounds;
        public static int ms_is_count;

        public static void Defaults()
        {
            ms_end_frame = 60f;
            ms_loop = false;
            ms_loop_last_frame = 0f;
            ms_plug_end_wait = false;
            ms_check_binary = false;
            ms_extend_pos = ms_extend_rot = ms_extend_scale = true;
            ms_plugs = () => new zenderiaFXPlug[0];
            ms_sounds = null;
            ms_is_count = 0;
        }

        public zenderiaFXTestScript()
        {
            m_script = !ms_check_binary;
            m_check_binary = ms_check_binary;
        }

        public override string GetName() { return "zenderiaFXTestScript"; }
        public override uint GetStamp() { return 100; }

        protected override void IS()
        {
            ms_is_count++;
            m_end_frame = ms_end_frame;
            m_loop = ms_loop;
            m_loop_last_frame = ms_loop_last_frame;
            m_plug_end_wait = ms_plug_end_wait;
            m_extend_pos = ms_extend_pos;
            m_extend_rot = ms_extend_rot;
            m_extend_scale = ms_extend_scale;
            m_render_queue = 3000;
            m_object_names = new string[] { "obj" };
            m_shader_names = new string[] { "FX/Add" };
            m_texture_names = new string[] { "tex" };
            m_sound_infos = ms_sounds;
            m_plugs = ms_plugs();
            m_play_end = false;
            base.IS();
        }
    }
}
