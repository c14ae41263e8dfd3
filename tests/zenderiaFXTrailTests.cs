using System.Collections.Generic;
using UnityEngine;
using weltador;
using Xunit;

namespace weltador.Tests
{
    public class zenderiaFXTrailTests : zenderiaFXTestBase
    {
        // A plug moving 0.1 along +x each frame, with the trail on it.
        static zenderiaFXPlug MovingPlug(zenderiaFXTrail trail, float end_ratio = 1f)
        {
            float distance = 0.1f * end_ratio * zenderiaFXTestScript.ms_end_frame;
            return new zenderiaFXPlug(0f, end_ratio, false,
                new zenderiaFXWork[] { new zenderiaFXWorkLinearPos(new float[] { 0f, 1f }, new float[] { 0, 0, 0, distance, 0, 0 }, null) },
                new zenderiaFXObject[] { trail }, null, null);
        }

        static void Play(zenderiaFXPlug plug)
        {
            zenderiaFXTestScript.ms_plugs = () => new zenderiaFXPlug[] { plug };
            zenderiaFXManager.Create("zenderiaFXTestScript");
        }

        [Fact]
        public void TrailFollowsItsPlugEmitsEachCycleAndAgesPointsOut()
        {
            // Cycle 2 and life 10 frames: five points, four quads, once it has run a while.
            zenderiaFXTrail trail = new zenderiaFXTrail(0, 0, 0, 0, 2f, 10f, 0f, 1f, 0.5f, 0, 0, 0f);
            zenderiaFXTestScript.ms_end_frame = 40f;
            zenderiaFXTestScript.ms_plug_end_wait = true;
            zenderiaFXPlug plug = MovingPlug(trail, 0.5f);
            Play(plug);

            // Under two points nothing draws.
            Assert.Empty(StepDraws());
            Assert.Empty(StepDraws());
            Step(1);
            Assert.Equal(1, DrawnQuads(Assert.Single(StepDraws()).vertices));
            Step(7);
            DrawnMesh draw = Assert.Single(StepDraws());
            Assert.Equal(4, DrawnQuads(draw.vertices));
            Near(plug.transform.position, draw.position);
            Near(new Vector3(1.2f, 0, 0), draw.position);
            Assert.Equal("FX/Add", draw.material.shader.name);
            // The newest edge stands at the plug, the oldest four cycles behind it; width along up.
            float min_x = 0f, max_y = 0f;
            foreach (Vector3 v in draw.vertices) { min_x = System.Math.Min(min_x, v.x); max_y = System.Math.Max(max_y, v.y); }
            Near(-0.8f, min_x);
            Near(0.5f, max_y);

            // The plug stops after frame 20; its last point goes at frame 30.
            Step(12);
            Assert.Equal(2, DrawnQuads(Assert.Single(StepDraws()).vertices));
            Step(1);
            Assert.Equal(1, DrawnQuads(Assert.Single(StepDraws()).vertices));
            Assert.Empty(StepDraws());
            Assert.True(trail.IsActive());
            Step(1);
            Assert.Empty(StepDraws());
            Assert.False(trail.IsActive());
            Step(9);
            Assert.False(zenderiaFXManager.FxList[0].IsEnd());
            Step(1);
            Assert.True(zenderiaFXManager.FxList[0].IsEnd());
        }

        [Fact]
        public void ZeroCycleEmitsNothing()
        {
            zenderiaFXTrail trail = new zenderiaFXTrail(0, 0, 0, 0, 0f, 10f, 0f, 1f, 0.5f, 0, 0, 0f);
            Play(MovingPlug(trail));
            Step(5);
            Assert.Empty(StepDraws());
            Assert.False(trail.IsActive());
        }

        [Fact]
        public void StripTakesItsWidthsColoursAndScrolledUVsFromThePointsAges()
        {
            // CENTER and BILLBOARD, width 1 to 0.2, red, green at 0.25, blue at 0.75, clear white at
            // the end; UVs by age, scrolled 3 a second.
            zenderiaFXTrail trail = new zenderiaFXTrail(0, 1, 0, 3u, 2f, 10f, 0.05f, 0.25f, 0.75f, 1f, 0, 0, 0f, 0.2f,
                1, 0, 0, 1, 0, 1, 0, 1, 0, 0, 1, 1, 1, 1, 1, 0,
                0, 0, 1, 1, 3f, 0f, 1, 1);
            Play(MovingPlug(trail));
            Step(9);
            DrawnMesh draw = Assert.Single(StepDraws());
            Vector2[] uv = draw.mesh.uv;
            Color[] colors = draw.mesh.colors;

            // Points from the oldest: x from the plug, half width, colour and u.
            float[] xs = { -0.8f, -0.6f, -0.4f, -0.2f, 0f };
            float[] ws = { 0.1f, 0.2f, 0.3f, 0.4f, 0.5f };
            Color[] cs = { new Color(1, 1, 1, 0), new Color(0, 0, 1, 1), new Color(0, 0.5f, 0.5f, 1), new Color(0, 1, 0, 1), new Color(1, 0, 0, 1) };
            float[] us = { 1.3f, 1.1f, 0.9f, 0.7f, 0.5f };
            for (int p = 0; p < 5; p++)
            {
                // A point's edge: the leading edge of the quad before it, the trailing edge of the first.
                int side = p == 0 ? 1 : (p - 1) * 4;
                int other = side + 2;
                // The side vector is the segment crossed with the view: -y here.
                Near(new Vector3(xs[p], -ws[p], 0), draw.vertices[side]);
                Near(new Vector3(xs[p], ws[p], 0), draw.vertices[other]);
                Near(us[p], uv[side].x);
                Near(1f, uv[side].y);
                Near(0f, uv[other].y);
                Color c = colors[side];
                Near(cs[p].r, c.r); Near(cs[p].g, c.g); Near(cs[p].b, c.b); Near(cs[p].a, c.a);
            }
        }

        [Fact]
        public void ComplementFillsTheCurveWithPointsInOrderOfAge()
        {
            // Two points between each pair by count, and by distance 0.06 apart on 0.2 steps.
            var counts = new List<int>();
            foreach (int complement in new int[] { 2, 1 })
            {
                zenderiaFXTrail trail = new zenderiaFXTrail(0, 0, 0, 0, 2f, 10f, 0f, 1f, 0.5f, 0, complement, complement == 2 ? 2f : 0.06f);
                Play(MovingPlug(trail));
                // Under three points nothing draws.
                Step(4);
                Assert.Empty(StepDraws());
                DrawnMesh draw = Assert.Single(StepDraws());
                counts.Add(DrawnQuads(draw.vertices));
                // Along the line, and older toward the tail: x and u both fall quad by quad.
                for (int q = 0; q + 1 < DrawnQuads(draw.vertices); q++)
                {
                    Assert.True(draw.vertices[q * 4].x < draw.vertices[q * 4 + 4].x);
                    Assert.True(draw.mesh.uv[q * 4].x > draw.mesh.uv[q * 4 + 4].x);
                    Near(0f, draw.vertices[q * 4 + 2].y);
                }
                zenderiaFXManager.DeleteAll();
            }
            // Three points and four filled in; three and six.
            Assert.Equal(new List<int> { 6, 8 }, counts);
        }
    }
}
