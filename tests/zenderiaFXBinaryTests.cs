/*
 * Checks effects read from packed binary data: the test base serves bytes under a name or from
 * resources, zenderiaFXManager.Create builds a zenderiaFXBinary from them, and stepping the engine
 * loop moves plugs, draws trails and fires sounds. MovingTrail builds one small effect, and each
 * test varies its loop flag, loop frame and stamp. The last test covers a class name that also has
 * a binary: the stamps and EnableCheckTimestamp pick which of the two runs.
 */
using System.Collections.Generic;
using UnityEngine;
using weltador;
using Xunit;

namespace weltador.Tests
{
    public class zenderiaFXBinaryTests : zenderiaFXTestBase
    {
        // A 60 frame effect: one plug moving from (-2, 0, 0) to (2, 0, 0), a trail on it, and a
        // sound at half its span.
        static byte[] MovingTrail(bool loop = false, uint stamp = 1, float loop_top = 0f)
        {
            // Traced in the tests below: a 60 frame span, the plug over ratio 0 to 1, its position
            // keyed at ratio 0 and 1, and the sound at ratio 0.5, which falls on frame 30.
            return new zenderiaFXTestData()
                .Header(60f, loop, loop_top, 60f, stamp)
                .Names("trail", "FX/Add", "fx_trail")
                .U32(1).Sound2D(7, 0.5f, "se_whoosh")
                .U32(1).Plug(0f, 1f)
                .U32(1).LinearPos(new float[] { 0f, 1f }, new float[] { -2, 0, 0, 2, 0, 0 })
                .U32(1).Trail(2f, 20f, 0.5f)
                .U32(1).U32(0).U32(1)
                .U32(0)
                .ToArray();
        }

        [Fact]
        public void BinaryEffectPlaysItsPlugTrailAndSoundToTheEnd()
        {
            ServeBinary("moving", MovingTrail());
            var played = new List<int>();
            zenderiaFXManager.PlaySoundDelegate = (fx_, info) => played.Add(UnityEngine.Time.frameCount);

            zenderiaFX fx = zenderiaFXManager.Create("moving");
            Assert.IsType<zenderiaFXBinary>(fx);
            // One frame in, the plug has covered 1/60 of its 4 unit path: x = -2 + 4/60, about
            // -1.933.
            EngineLoop.Step(FRAME);
            int first = UnityEngine.Time.frameCount;
            Assert.False(fx.IsEnd());
            Near(new Vector3(-2f + 4f / 60f, 0, 0), fx.GetPlugs()[0].transform.position);

            List<DrawnMesh> draws = null;
            // Frames 2 to 40, keeping only the last frame's draws. A single draw means the trail
            // alone makes a mesh, placed at the plug with the shader named in the binary and queue
            // 3000.
            for (int i = 1; i < 40; i++) draws = StepDraws();
            DrawnMesh draw = Assert.Single(draws);
            Assert.True(DrawnQuads(draw.vertices) > 5);
            Assert.Equal("FX/Add", draw.material.shader.name);
            Assert.Equal(3000, draw.material.renderQueue);
            Near(fx.GetPlugs()[0].transform.position, draw.position);

            // 30 more frames make 70, past the 60 frame end: the frame holds at 60 and the plug
            // rests on its last key.
            Step(30);
            Assert.True(fx.IsEnd());
            Assert.Equal(60f, fx.GetCurFrame());
            Near(new Vector3(2, 0, 0), fx.GetPlugs()[0].transform.position);
            // The frame count after the first step was effect frame 1, so first + 29 is effect
            // frame 30, half of 60, and the sound plays just once.
            Assert.Equal(new List<int> { first + 29 }, played);
        }

        [Fact]
        public void LoopingBinaryEffectWrapsAndPlaysItsSoundAgain()
        {
            ServeBinary("moving", MovingTrail(loop: true));
            int played = 0;
            zenderiaFXManager.PlaySoundDelegate = (fx_, info) => played++;
            zenderiaFX fx = zenderiaFXManager.Create("moving");
            // 150 frames over a 60 frame loop wrap twice and land on frame 30; the sound at 30
            // plays on each lap, at steps 30, 90 and 150.
            Step(150);
            Assert.False(fx.IsEnd());
            Near(30f, fx.GetCurFrame());
            Assert.Equal(3, played);

            // Looping back to frame 30, where the sound is, plays it after each wrap.
            zenderiaFXManager.DeleteAll();
            ServeBinary("moving", MovingTrail(loop: true, loop_top: 30f));
            played = 0;
            fx = zenderiaFXManager.Create("moving");
            Step(150);
            Assert.Equal(4, played);
        }

        [Fact]
        public void BinaryFromResourcesWhenNoDelegateHasIt()
        {
            // Nothing is served by name here, so Create falls back to the resource passed below,
            // found under the same name with ".bytes" added.
            WithResources(() =>
            {
                zenderiaFX fx = zenderiaFXManager.Create("eelBinary/moving");
                Step(60);
                Assert.True(fx.IsEnd());
                Assert.NotNull(fx.GetPlugs());
            }, ("eelBinary/moving.bytes", MovingTrail()));
        }

        [Fact]
        public void WithoutDataNoEffectOrNoPlugsAndAnErrorLog()
        {
            // An unknown name gives null and adds nothing to the effect list.
            Assert.Null(zenderiaFXManager.Create("missing"));
            Assert.Empty(zenderiaFXManager.FxList);

            // Added straight to an object with no data behind its name, the component logs an
            // error on its first update and has null plugs rather than an empty array.
            GameObject go = MakeObject(Vector3.zero);
            zenderiaFXBinary fx = go.AddComponent<zenderiaFXBinary>();
            fx.BinaryName = "missing";
            string log = CaptureLog(() => EngineLoop.Step(FRAME));
            Assert.Null(fx.GetPlugs());
            Assert.Contains("zenderiaFX:Run:Binary:", log);
            Assert.Contains(":missing:Error", log);
        }

        [Fact]
        public void EffectClassRunsItsScriptUnlessTheBinaryIsNewer()
        {
            zenderiaFXTestScript.ms_check_binary = true;
            // The class's stamp is 100.
            ServeBinary("eelBinary/bin_zenderiaFXTestScript", MovingTrail(stamp: 100));
            // With equal stamps, 100 and 100, the class's own script runs: its counter goes to 1
            // and it makes no plugs.
            zenderiaFX fx = zenderiaFXManager.Create("zenderiaFXTestScript");
            EngineLoop.Step(FRAME);
            Assert.Equal(1, zenderiaFXTestScript.ms_is_count);
            Assert.Empty(fx.GetPlugs());

            // A binary stamped 101 is newer than the class, so the binary is used: one plug, and
            // the script's counter stays at 1.
            ServeBinary("eelBinary/bin_zenderiaFXTestScript", MovingTrail(stamp: 101));
            fx = zenderiaFXManager.Create("zenderiaFXTestScript");
            EngineLoop.Step(FRAME);
            Assert.Equal(1, zenderiaFXTestScript.ms_is_count);
            Assert.Single(fx.GetPlugs());

            // With the check off, even a binary older than the class, stamp 1, is used.
            zenderiaFXManager.EnableCheckTimestamp = false;
            ServeBinary("eelBinary/bin_zenderiaFXTestScript", MovingTrail(stamp: 1));
            fx = zenderiaFXManager.Create("zenderiaFXTestScript");
            EngineLoop.Step(FRAME);
            Assert.Equal(1, zenderiaFXTestScript.ms_is_count);
            Assert.Single(fx.GetPlugs());
        }
    }
}
