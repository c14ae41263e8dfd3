/*
 * Covers how a playing effect's time, visibility, cameras and transform follow the settings on
 * zenderiaFX and the master settings on zenderiaFXManager. PlayTrails makes a 60 frame effect
 * through zenderiaFXTestScript whose one plug runs from the origin to (6, 0, 0) carrying the given
 * number of trails, so the plug's x and the trail's quad count show how far it has run. Tests step
 * the engine loop and read the frame, the plug position and the draws captured per camera.
 */
using System.Collections.Generic;
using System.Threading;
using UnityEngine;
using weltador;
using Xunit;

namespace weltador.Tests
{
    public class zenderiaFXPlaybackTests : zenderiaFXTestBase
    {
        // A 60 frame effect with a plug moving 0.1 along +x a frame and the given trails on it.
        static zenderiaFX PlayTrails(int trails = 1)
        {
            zenderiaFXTestScript.ms_plugs = () => {
                var objects = new zenderiaFXObject[trails];
                // Each trail is its own object on the one plug, so each gives its own draw.
                for (int i = 0; i < trails; i++) objects[i] = new zenderiaFXTrail(0, 0, 0, 0, 1f, 10f, 0f, 1f, 0.5f, 0, 0, 0f);
                return new zenderiaFXPlug[] { new zenderiaFXPlug(0f, 1f, false,
                    new zenderiaFXWork[] { new zenderiaFXWorkLinearPos(new float[] { 0f, 1f }, new float[] { 0, 0, 0, 6, 0, 0 }, null) },
                    objects, null, null) };
            };
            return zenderiaFXManager.Create("zenderiaFXTestScript");
        }

        [Fact]
        public void TimeFollowsWaitPlayRatesAndStopFlags()
        {
            zenderiaFX fx = PlayTrails();
            // Wait holds the effect back: through four steps the frame stays 0, and the fifth
            // brings it to frame 1.
            fx.Wait = 0.06f;
            Step(4);
            Assert.Equal(0f, fx.GetCurFrame());
            Step(1);
            Near(1f, fx.GetCurFrame());

            fx.PlayRate = 2f;
            zenderiaFXManager.MasterPlayRate = 1.5f;
            // Rates multiply: 2 × 1.5 = 3 frames a step, so two steps take frame 1 to 7.
            Step(2);
            Near(7f, fx.GetCurFrame());
            zenderiaFXManager.MasterPlayRate = 1f;
            fx.PlayRate = 1f;

            // Stopped, the effect holds its frame and still draws.
            foreach (bool master in new bool[] { false, true })
            {
                // Either flag stops it, one on the effect and one on the manager, each with its
                // own bit.
                if (master) zenderiaFXManager.MasterStopFlags = 4; else fx.StopFlags = 1;
                Assert.NotEmpty(StepDraws());
                Near(7f, fx.GetCurFrame());
                // Both are cleared before the next round, so each flag is tried alone.
                zenderiaFXManager.MasterStopFlags = fx.StopFlags = 0;
            }
            Step(1);
            // Once cleared, time goes on at one frame a step.
            Near(8f, fx.GetCurFrame());
        }

        [Fact]
        public void InvisibleEffectsUpdateButDrawNothing()
        {
            zenderiaFX fx = PlayTrails();
            Step(5);
            // Either the effect's flag or the master flag hides it.
            fx.InvisibleFlags = 2;
            Assert.Empty(StepDraws());
            fx.InvisibleFlags = 0;
            zenderiaFXManager.MasterInvisibleFlags = 1;
            Assert.Empty(StepDraws());
            // The two hidden steps still ran: 7 frames at 0.1 a frame put the plug at x = 0.7.
            Near(new Vector3(0.7f, 0, 0), fx.GetPlugs()[0].transform.position);
            zenderiaFXManager.MasterInvisibleFlags = 0;
            // The trail went on emitting while hidden: a point each frame.
            Assert.Equal(7, DrawnQuads(Assert.Single(StepDraws()).vertices));
        }

        [Fact]
        public void ResetRestartsAndLoopEndEndsALoop()
        {
            zenderiaFX fx = PlayTrails();
            Step(60);
            Assert.True(fx.IsEnd());
            // Reset restarts a finished effect: after one step it is at frame 1 and the plug at
            // 0.1.
            fx.Reset = true;
            Step(1);
            Assert.False(fx.IsEnd());
            Near(1f, fx.GetCurFrame());
            Near(new Vector3(0.1f, 0, 0), fx.GetPlugs()[0].transform.position);

            zenderiaFXTestScript.ms_loop = true;
            zenderiaFXTestScript.ms_loop_last_frame = 60f;
            fx = PlayTrails();
            // 70 frames over a 60 frame loop wrap once, to frame 10.
            Step(70);
            Near(10f, fx.GetCurFrame());
            // LoopEnd lets the current lap finish instead of wrapping: 49 steps reach frame 59,
            // the 50th reaches 60 and ends.
            fx.LoopEnd = true;
            Step(49);
            Assert.False(fx.IsEnd());
            Step(1);
            Assert.True(fx.IsEnd());
            Assert.Equal(60f, fx.GetCurFrame());
        }

        [Fact]
        public void RealTimeIgnoresTheFrameDelta()
        {
            zenderiaFX fx = PlayTrails();
            fx.UseRealTime = true;
            // Zero deltas, so only wall time can move it.
            EngineLoop.Step(0f);
            Thread.Sleep(100);
            EngineLoop.Step(0f);
            // 100 ms is about 6 frames at 60 a second; the range leaves room for sleep and step
            // timing.
            Assert.InRange(fx.GetCurFrame(), 5.5f, 30f);
            fx.UseRealTime = false;
            float frame = fx.GetCurFrame();
            Thread.Sleep(50);
            // Back on frame time, a zero delta keeps the frame however long the sleep.
            EngineLoop.Step(0f);
            Assert.Equal(frame, fx.GetCurFrame());
        }

        [Fact]
        public void EffectsDrawForTheCameraTheyChoose()
        {
            zenderiaFX fx = PlayTrails();
            // Culling is off so the view cannot hide the draws counted here.
            fx.CameraCulling = false;
            Camera target = MakeObject(Vector3.zero).AddComponent<Camera>();
            Camera parent = MakeObject(Vector3.zero).AddComponent<Camera>();
            Camera master0 = MakeObject(Vector3.zero).AddComponent<Camera>();
            Camera master1 = MakeObject(Vector3.zero).AddComponent<Camera>();
            Camera own = MakeObject(Vector3.zero).AddComponent<Camera>();
            Step(3);

            // Each setting below wins over those set before it while they stay set: the test
            // base's camera, TargetCamera, a camera on the effect's parent, MasterCameras, then
            // the effect's own Cameras.
            Assert.Same(m_camera, Assert.Single(StepDraws()).camera);
            zenderiaFXManager.TargetCamera = target;
            Assert.Same(target, Assert.Single(StepDraws()).camera);
            fx.transform.parent = parent.transform;
            Assert.Same(parent, Assert.Single(StepDraws()).camera);

            // Each listed camera draws; time moves once a frame.
            zenderiaFXManager.MasterCameras = new Camera[] { master0, null, master1 };
            float frame = fx.GetCurFrame();
            List<DrawnMesh> draws = StepDraws();
            // The null entry is skipped: two draws.
            Assert.Equal(new Camera[] { master0, master1 }, new Camera[] { draws[0].camera, draws[1].camera });
            // Two cameras drew, yet the frame went up by one.
            Near(frame + 1f, fx.GetCurFrame());
            fx.Cameras = new Camera[] { own };
            Assert.Same(own, Assert.Single(StepDraws()).camera);

            // With no camera at all, nothing updates.
            fx.Cameras = null;
            zenderiaFXManager.MasterCameras = null;
            zenderiaFXManager.TargetCamera = null;
            fx.transform.parent = null;
            // With every camera destroyed and no setting naming one, nothing draws and the plug
            // does not move.
            foreach (Camera c in new Camera[] { m_camera, target, parent, master0, master1, own }) UnityEngine.Object.DestroyImmediate(c);
            Vector3 pos = fx.GetPlugs()[0].transform.position;
            Assert.Empty(StepDraws());
            Near(pos, fx.GetPlugs()[0].transform.position);
        }

        [Fact]
        public void EffectsOutsideTheViewAreCulledButUpdated()
        {
            // Cull radius 1: from 10 away the view is about 10.3 wide either side.
            ServeBinary("small", new zenderiaFXTestData().Header(60f, cull_radius: 1f).Names("trail", "FX/Add", "tex")
                .U32(0).U32(1).Plug(0f, 1f).U32(0).U32(1).Trail(1f, 10f, 0.5f).U32(0).U32(0).ToArray());
            zenderiaFX fx = zenderiaFXManager.Create("small");
            // At x = 11 the sphere's near edge is at 10, inside the 10.3; at 13 it starts at 12,
            // outside.
            fx.transform.position = new Vector3(11f, 0, 0);
            Step(3);
            Assert.False(fx.IsCull());
            Assert.NotEmpty(StepDraws());
            fx.transform.position = new Vector3(13f, 0, 0);
            Assert.Empty(StepDraws());
            // Culled, it still updates: the plug follows the effect to x = 13.
            Assert.True(fx.IsCull());
            Near(new Vector3(13f, 0, 0), fx.GetPlugs()[0].transform.position);
            fx.CameraCulling = false;
            Assert.NotEmpty(StepDraws());
        }

        [Fact]
        public void ViewShiftMovesDrawsAlongTheLineOfSight()
        {
            zenderiaFX fx = PlayTrails(2);
            // Draws move 2 along the line of sight; DrawPrioViewShift gives the second trail a
            // further 0.5.
            fx.ViewShift = 2f;
            fx.DrawPrioViewShift = 0.5f;
            Step(3);
            List<DrawnMesh> draws = StepDraws();
            Vector3 plug_pos = fx.GetPlugs()[0].transform.position;
            // From this camera the line of sight is +z, so the shift shows in z.
            Near(plug_pos + new Vector3(0, 0, 2f), draws[0].position, 0.02f);
            Near(plug_pos + new Vector3(0, 0, 2.5f), draws[1].position, 0.02f);

            // An orthographic camera shifts along its own forward.
            m_camera.isOrthoGraphic = true;
            m_camera.transform.position = new Vector3(0, 0, -10);
            fx.transform.position = new Vector3(5f, 0, 0);
            fx.DrawPrioViewShift = 0f;
            draws = StepDraws();
            // From (0, 0, -10) the line to x = 5 leans sideways, but the orthographic shift goes
            // straight along +z.
            Near(fx.GetPlugs()[0].transform.position + new Vector3(0, 0, 2f), draws[0].position);
        }

        [Fact]
        public void EffectsKeepThePartsTheyDoNotTakeFromTheirParent()
        {
            Quaternion turn;
            zenderiaUtil.QuaternionZXY(out turn, 0f, 0f, Mathf.PI * 0.5f);
            var results = new List<zenderiaFX>();
            // -1 keeps nothing, 0 keeps position, 1 rotation and 2 scale; the rest come from the
            // parent.
            foreach (int off in new int[] { -1, 0, 1, 2 })
            {
                zenderiaFXTestScript.ms_extend_pos = off != 0;
                zenderiaFXTestScript.ms_extend_rot = off != 1;
                zenderiaFXTestScript.ms_extend_scale = off != 2;
                GameObject parent = MakeObject(Vector3.zero);
                zenderiaFX fx = zenderiaFXManager.Create("zenderiaFXTestScript");
                fx.transform.parent = parent.transform;
                fx.transform.localPosition = new Vector3(1, 0, 0);
                // This first step fixes what the effect starts with, before the parent moves,
                // turns and scales.
                Step(1);
                // Parent to x = 5, a quarter turn about y, doubled: with all taken, local (1, 0,
                // 0) turns to (0, 0, -1), doubles to (0, 0, -2) and shifts to (5, 0, -2).
                parent.transform.position = new Vector3(5, 0, 0);
                parent.transform.rotation = turn;
                parent.transform.localScale = new Vector3(2, 2, 2);
                Step(1);
                results.Add(fx);
            }
            // All taken: moved, turned and scaled with the parent.
            Near(new Vector3(5, 0, -2), results[0].transform.position, 0.02f);
            Near(new Vector3(2, 2, 2), results[0].transform.lossyScale);
            // Position kept: it stays where it was.
            Near(new Vector3(1, 0, 0), results[1].transform.position);
            // Rotation kept: it moves with the parent, its offset unturned.
            Near(new Vector3(7, 0, 0), results[2].transform.position, 0.02f);
            // The offset is doubled but not turned, (2, 0, 0), giving x = 7, and forward stays +z.
            Near(new Vector3(0, 0, 1), results[2].transform.forward);
            // Scale kept: its world scale stays 1, its offset unscaled.
            Near(new Vector3(1, 1, 1), results[3].transform.lossyScale, 0.02f);
            // Turned but not doubled, the offset is (0, 0, -1), giving (5, 0, -1).
            Near(new Vector3(5, 0, -1), results[3].transform.position, 0.02f);

            // Rotation kept from a parent turned before the start: the turn it started with stays.
            zenderiaFXTestScript.ms_extend_rot = false;
            zenderiaFXTestScript.ms_extend_scale = true;
            GameObject turned = MakeObject(Vector3.zero);
            turned.transform.rotation = turn;
            zenderiaFX kept = zenderiaFXManager.Create("zenderiaFXTestScript");
            kept.transform.parent = turned.transform;
            // The effect starts with its parent's quarter turn; undoing the parent's turn later
            // leaves that quarter turn on the effect.
            kept.transform.localRotation = Quaternion.identity;
            Step(1);
            turned.transform.rotation = Quaternion.identity;
            Step(1);
            Near(turn * new Vector3(0, 0, 1), kept.transform.forward);
        }
    }
}
