/*
 * Checks particle objects through zenderiaFXTestParticle, a small particle class on
 * zenderiaFXParticle2Base, played by Play on one plug fixed at (1, 0, 0). Its Update emits into
 * free slots, ages, raises and writes each particle's quad, and hands each live particle's place
 * to its child objects; Draw draws the particle mesh and then the child samples. Tests compare
 * drawn vertices, UVs, colours and materials with traced numbers, and follow child trails sharing
 * a sample's mesh as their particle lives, dies or has no room.
 */
using System.Collections.Generic;
using UnityEngine;
using weltador;
using Xunit;

namespace weltador.Tests
{
    /// <summary>
    /// A particle class as an effect script writes one: a particle every 4 frames, up to 4, each
    /// living 12 frames and rising 0.1 a frame from its plug, drawn as a camera-facing quad of
    /// half size 0.25, with its child objects run beside it.
    /// </summary>
    public class zenderiaFXTestParticle : zenderiaFXParticle2Base
    {
        /// <summary>
        /// Frames a particle lives before its slot is freed.
        /// </summary>
        const float LIFE = 12f;
        /// <summary>
        /// Frames of emitting between new particles.
        /// </summary>
        const float INTERVAL = 4f;
        /// <summary>
        /// Each slot's age in frames; -1 marks a free slot.
        /// </summary>
        float[] m_ages;
        /// <summary>
        /// Each particle's offset from its plug, in the plug's space.
        /// </summary>
        Vector3[] m_pos;
        /// <summary>
        /// Per particle, one child object per child sample, freed when the particle dies.
        /// </summary>
        zenderiaFXObjectBase[][] m_children;

        public zenderiaFXTestParticle(int res_id, params object[] child_objects) : base(res_id)
        {
            // Set before Init, which sizes the mesh and every per particle array from it.
            m_max_ptcl_num = 4;
            if (child_objects.Length > 0) {
                // Child arguments go to the base here; Init does the rest of the child setup only
                // when samples exist.
                P2ChildObject_Script_InitChildSamples(child_objects);
            }
        }

        public void UseTwoColors(Color color)
        {
            SetTwoColors(color, 1f, 2f);
        }

        public override void Init()
        {
            // One quad per particle, four vertices each, with a UV for each corner.
            InitMesh((int)m_max_ptcl_num, Color.white, new Vector2[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 1), new Vector2(1, 1) });
            m_ages = new float[m_max_ptcl_num];
            m_pos = new Vector3[m_max_ptcl_num];
            for (int i = 0; i < m_ages.Length; i++) {
                // Every slot starts free.
                m_ages[i] = -1f;
            }
            if (m_child_samples != null) {
                P2ChildObject_Script_InitChildSamples(this);
                InitSamples();
                m_children = new zenderiaFXObjectBase[m_max_ptcl_num][];
                for (int i = 0; i < m_children.Length; i++) {
                    m_children[i] = new zenderiaFXObjectBase[m_child_samples.Length];
                }
            }
        }

        public override void Update(Camera camera, float elapsed_frame)
        {
            if (m_child_samples != null) {
                UpdateSamples();
            }
            if (m_plug.enable) {
                // Leftover time carries over: at one frame a step the first particle comes on the
                // fourth frame and the next on the eighth.
                m_emit_frame += elapsed_frame;
                // The loop stops when less than one interval is left or the slots run out; with no
                // slot free the time stays stored and is spent once one frees.
                for (int i = 0; i < m_ages.Length && m_emit_frame >= INTERVAL; i++) {
                    if (m_ages[i] < 0f) {
                        m_emit_frame -= INTERVAL;
                        m_ages[i] = 0f;
                        m_pos[i] = Vector3.zero;
                    }
                }
            }
            Quaternion rot = Quaternion.identity;
            Vector3 vx, vy;
            // Side and up vectors of a quad facing the camera (the first test shows them turning
            // with it), scaled to the half size 0.25.
            Rot2VecBB(out vx, out vy, ref rot);
            vx *= 0.25f;
            vy *= 0.25f;
            Color color = m_plug.real_color;
            Vector2 uv0 = new Vector2(0, 0), uv1 = new Vector2(1, 1);
            var info = new P2ChildObject_Script_ChildProcInfo(elapsed_frame, m_child_samples);
            // Counts only the quads written this frame; with none, nothing is drawn.
            m_active_num = 0;
            for (int i = 0; i < m_ages.Length; i++) {
                int vi = i * 4;
                if (m_ages[i] < 0f) {
                    continue;
                }
                // A particle ages and rises in the same update it is born, so after its first
                // frame it is already 0.1 up.
                m_ages[i] += elapsed_frame;
                // At 12 frames the slot is freed, its quad cleared and its children freed.
                if (m_ages[i] >= LIFE) {
                    m_ages[i] = -1f;
                    ClearVtx(vi);
                    if (m_children != null) {
                        FreeChild(m_children[i]);
                    }
                    continue;
                }
                m_pos[i].y += 0.1f * elapsed_frame;
                SetVtxPos(vi, ref m_pos[i], ref vx, ref vy);
                SetVtxColor(m_colors, vi, ref color);
                SetVtxUV(m_uvs, vi, ref uv0, ref uv1);
                m_active_num++;
                if (m_children != null) {
                    info.life = LIFE;
                    // Children get the world position, plug position plus offset, and the share of
                    // life used, age over 12.
                    info.pos = m_plug.transform.position + m_pos[i];
                    info.color = color;
                    P2ChildObject_Script_Proc(ref info, m_children[i], m_ages[i] / LIFE);
                }
            }
            if (m_child_objs != null) {
                // Child objects not tied to a particle run once a frame.
                P2ChildObject_Script_Proc(m_child_objs, elapsed_frame);
            }
        }

        public override void Draw(Camera camera)
        {
            // The base draws the particle mesh; the samples draw after it, which is why child
            // strips come as a second draw.
            base.Draw(camera);
            if (m_child_samples != null) {
                DrawSamples();
            }
        }
    }

    /// <summary>A particle class that counts no particles: its child samples start with no room.</summary>
    public class zenderiaFXTestParticleNoRoom : zenderiaFXTestParticle
    {
        public zenderiaFXTestParticleNoRoom(params object[] child_objects) : base(0, child_objects) {}

        protected override uint GetMaxPtclNum() { return 0; }
    }

    public class zenderiaFXParticleTests : zenderiaFXTestBase
    {
        static void Play(zenderiaFXObject obj, float end_ratio = 1f)
        {
            // The plug stays at (1, 0, 0) and spans ratio 0 to end_ratio, so emitting stops at
            // end_ratio.
            zenderiaFXTestScript.ms_plugs = () => new zenderiaFXPlug[] {
                new zenderiaFXPlug(0f, end_ratio, false, new zenderiaFXWork[] { new zenderiaFXWorkFixPos(new float[] { 1, 0, 0 }, null) },
                    new zenderiaFXObject[] { obj }, null, null) };
            zenderiaFXManager.Create("zenderiaFXTestScript");
        }

        [Fact]
        public void ParticlesWriteCameraFacingQuadsAndDraw()
        {
            // The master colour tints the vertex colours: green comes out 0.5 below.
            zenderiaFXManager.MasterColor = new Color(1, 0.5f, 1, 1);
            Play(new zenderiaFXTestParticle(0), 0.5f);
            // Eight steps and one more: particles born at frames 4 and 8 are live, two quads.
            Step(8);
            DrawnMesh draw = Assert.Single(StepDraws());
            // Vertices are in the plug's space; the draw itself is placed at the plug.
            Near(new Vector3(1, 0, 0), draw.position);
            Assert.Equal("FX/Add", draw.material.shader.name);
            Assert.Equal(2, DrawnQuads(draw.vertices));
            // The first particle, born at frame 4, is 0.6 up: corners in SetVtxPos's order.
            Near(new Vector3(-0.25f, 0.35f, 0), draw.vertices[0]);
            Near(new Vector3(0.25f, 0.35f, 0), draw.vertices[1]);
            Near(new Vector3(-0.25f, 0.85f, 0), draw.vertices[2]);
            Near(new Vector3(0.25f, 0.85f, 0), draw.vertices[3]);
            // UVs (0, 0) and (1, 1) spread over the corners: corner 1 takes (1, 0) and corner 2
            // (0, 1).
            Assert.Equal(new Vector2(1, 0), draw.mesh.uv[1]);
            Assert.Equal(new Vector2(0, 1), draw.mesh.uv[2]);
            Near(0.5f, draw.mesh.colors[3].g);

            // The quads turn with the camera, here looking along +x.
            Quaternion cam_rot;
            zenderiaUtil.QuaternionZXY(out cam_rot, 0f, 0f, Mathf.PI * 0.5f);
            m_camera.transform.rotation = cam_rot;
            m_camera.transform.position = new Vector3(-10, 0, 0);
            draw = Assert.Single(StepDraws());
            // A frame later the first particle is 0.7 up; the camera's right now points to -z, so
            // the left corner sits at z = +0.25 and y = 0.7 - 0.25.
            Near(new Vector3(0, 0.45f, 0.25f), draw.vertices[0], 0.02f);

            // After the plug's span no more come, and the last goes after its life.
            Step(60);
            // 60 steps pass both the emitting span and every particle's 12 frame life, so no quad
            // is left to draw.
            Assert.Empty(StepDraws());
        }

        [Fact]
        public void TwoColourParticlesHaveTheirOwnMaterialTintedByThePlug()
        {
            zenderiaFXTestParticle particle = new zenderiaFXTestParticle(0);
            // Two colours give the particle a material of its own.
            particle.UseTwoColors(new Color(0.5f, 0.5f, 0.5f, 1));
            Play(particle);
            // BaseColor multiplies the particle colour: (0.5, 0.5, 0.5) by (1, 0, 1) gives (0.5,
            // 0, 0.5).
            zenderiaFXManager.FxList[0].BaseColor = new Color(1, 0, 1, 1);
            Step(4);
            Material mate = Assert.Single(StepDraws()).material;
            string key = "FX/Add:tex:3000";
            Material cached;
            // Not under the shared cache key; it is destroyed with its effect after DeleteAll and
            // a step.
            Assert.False(zenderiaFXManager.MaterialCache.TryGetValue(ref key, out cached));
            Assert.Equal(3000, mate.renderQueue);
            // _ColorMag 2 and _Mode 1 match the 2 and 1 UseTwoColors passes.
            Assert.Equal(2f, mate.properties[Shader.PropertyToID("_ColorMag")]);
            Assert.Equal(1f, mate.properties[Shader.PropertyToID("_Mode")]);
            Assert.Equal(new Color(0.5f, 0, 0.5f, 1), mate.properties[Shader.PropertyToID("_Color")]);
            zenderiaFXManager.DeleteAll();
            Step(1);
            Assert.False(mate);
        }

        [Fact]
        public void ChildTrailsShareOneMeshPassToTheRootAndGoWithTheirParentWhenTold()
        {
            var counts = new List<int>();
            // Run twice: plain children, then children deleted with their particle.
            foreach (uint flags in new uint[] { 0u, (uint)zenderiaFXParticle2ChildParam.FLAG.DELETE_WITH_PARENT })
            {
                zenderiaFXTrail sample = new zenderiaFXTrail(0, 0, 0, 0, 1f, 6f, 0f, 1f, 0.2f, 0, 0, 0f);
                zenderiaFXTestParticle particle = new zenderiaFXTestParticle(0, new zenderiaFXParticle2ChildParam(flags, 0f, 1f, 0f), sample);
                // Particles come for 4 frames only: the first and no other.
                Play(particle, 4f / 60f);
                // Seven steps and one more: the particle born at frame 4 has had five updates.
                Step(7);
                List<DrawnMesh> draws = StepDraws();
                // One draw for the particle quad, one for the sample's mesh holding the children's
                // strips.
                Assert.Equal(2, draws.Count);
                // The trail's strip rises with its particle, a point a frame, drawn at the root plug.
                Assert.Same(sample.m_mesh, draws[1].mesh);
                // The strip is drawn at the root plug, not at its particle.
                Near(new Vector3(1, 0, 0), draws[1].position);
                Assert.Equal(4, DrawnQuads(draws[1].vertices));
                Near(0.7f, draws[1].vertices[12].y);

                // The particle dies at frame 15: its trail lives on at the root for its points' life.
                Step(7);
                // Sixteen frames in, the particle has passed its 12 frame life.
                draws = StepDraws();
                counts.Add(draws.Count);
                // Without the flag the particle object stays active while its child's trail still
                // draws; with it, both are gone.
                Assert.Equal(flags == 0u, particle.IsActive());
                zenderiaFXManager.DeleteAll();
            }
            // One draw left without the flag, none with it.
            Assert.Equal(new List<int> { 1, 0 }, counts);
        }

        [Fact]
        public void ChildTrailsThatGrowTheSharedSampleDrawAsTheyDoWithRoom()
        {
            var runs = new List<List<Vector3[]>>();
            foreach (bool room in new bool[] { true, false })
            {
                zenderiaFXTrail sample = new zenderiaFXTrail(0, 0, 0, 0, 1f, 16f, 0f, 1f, 0.2f, 0, 0, 0f);
                var param = new zenderiaFXParticle2ChildParam(0u, 0f, 1f, 0f);
                // The no-room class starts the sample with no room, so it must grow for each
                // child; both runs must still draw the same strips.
                Play(room ? new zenderiaFXTestParticle(0, param, sample) : new zenderiaFXTestParticleNoRoom(param, sample));
                var frames = new List<Vector3[]>();
                for (int f = 0; f < 30; f++)
                {
                    // Each frame's strip: the vertices up to the last one written.
                    foreach (DrawnMesh draw in StepDraws())
                    {
                        if (draw.mesh != sample.m_mesh) continue;
                        // Trailing zero vertices are unused room; trimming them keeps the
                        // difference in room out of the comparison.
                        int n = draw.vertices.Length;
                        while (n > 0 && draw.vertices[n - 1].Equals(Vector3.zero)) n--;
                        frames.Add(draw.vertices[..n]);
                    }
                }
                runs.Add(frames);
                zenderiaFXManager.DeleteAll();
            }
            // Every frame's strip must match between the two runs.
            Assert.Equal(runs[0], runs[1]);
        }
    }
}
