/*
 * Drives zenderiaFXManager through zenderiaFXTestScript, whose static ms_ fields set the end
 * frame, the looping and the plugs each new effect gets. Tests cover creating by class name,
 * one-shots that place, turn and scale their effect and destroy it at its end, the delegates that
 * watch or veto that destroy, and DeleteAll and Clear emptying the effect list, FxNum and the
 * material cache. MovingPlug gives one plug running from the origin to (3, 0, 0) over the whole
 * span.
 */
using System.Collections.Generic;
using UnityEngine;
using weltador;
using Xunit;

namespace weltador.Tests
{
    public class zenderiaFXManagerTests : zenderiaFXTestBase
    {
        static zenderiaFXPlug MovingPlug()
        {
            // Ratio 0 to 1 of the span, position keyed at ratio 0 and 1, and no objects.
            return new zenderiaFXPlug(0f, 1f, false,
                new zenderiaFXWork[] { new zenderiaFXWorkLinearPos(new float[] { 0f, 1f }, new float[] { 0, 0, 0, 3, 0, 0 }, null) },
                null, null, null);
        }

        [Fact]
        public void EffectClassFoundByNamePlaysToItsEnd()
        {
            zenderiaFXTestScript.ms_end_frame = 30f;
            zenderiaFXTestScript.ms_plugs = () => new zenderiaFXPlug[] { MovingPlug() };
            zenderiaFX fx = zenderiaFXManager.Create("zenderiaFXTestScript");
            Assert.IsType<zenderiaFXTestScript>(fx);
            // The object's name joins a fixed prefix and FxID as read after Create.
            Assert.Equal("_EeL_#" + zenderiaFXManager.FxID, fx.gameObject.name);
            Assert.Same(fx, Assert.Single(zenderiaFXManager.FxList));

            // 15 of 30 frames: half of the 3 unit path, x = 1.5.
            Step(15);
            Assert.Equal(1, zenderiaFXManager.FxNum);
            Assert.False(fx.IsEnd());
            Near(new Vector3(1.5f, 0, 0), fx.GetPlugs()[0].transform.position);
            // 35 frames in all: the frame holds at 30, and an effect made by Create is still alive
            // after its end.
            Step(20);
            Assert.True(fx.IsEnd());
            Assert.Equal(30f, fx.GetCurFrame());
            Assert.True(fx);
        }

        [Fact]
        public void OneShotPlaysWhereItIsToldAndDeletesItselfAtTheEnd()
        {
            zenderiaFXTestScript.ms_end_frame = 30f;
            zenderiaFXTestScript.ms_plugs = () => new zenderiaFXPlug[] { MovingPlug() };
            var destroyed = new List<zenderiaFX>();
            zenderiaFXManager.DestroyFxDelegate = f => destroyed.Add(f);
            Quaternion rot;
            zenderiaUtil.QuaternionZXY(out rot, 0f, 0f, Mathf.PI * 0.5f);
            // Placed at (0, 1, 0), turned a quarter about y and doubled.
            zenderiaFX fx = zenderiaFXManager.OneShot("zenderiaFXTestScript", new Vector3(0, 1, 0), rot, new Vector3(2, 2, 2));

            // The plug's local (1.5, 0, 0) turned about y is (0, 0, -1.5), doubled (0, 0, -3), and
            // the one-shot's place (0, 1, 0) lifts it to (0, 1, -3).
            Step(15);
            // Half way, 1.5 along x, turned to -z and doubled.
            Near(new Vector3(0, 1, -3), fx.GetPlugs()[0].transform.position, 0.02f);
            Step(15);
            // By frame 30 the one-shot is gone, and the destroy delegate has seen it once.
            Assert.False(fx);
            Assert.Empty(zenderiaFXManager.FxList);
            Assert.Equal(0, zenderiaFXManager.FxNum);
            Assert.Same(fx, Assert.Single(destroyed));
        }

        [Fact]
        public void QueryDestroyFxDelegateVetoesTheOneShotsEnd()
        {
            zenderiaFXTestScript.ms_end_frame = 10f;
            bool allow = false;
            zenderiaFXManager.QueryDestroyFxDelegate = f => allow;
            zenderiaFX fx = zenderiaFXManager.OneShot("zenderiaFXTestScript", Vector3.zero, Quaternion.identity, Vector3.one);
            // The effect ended at frame 10, but while the delegate answers false the object lives
            // on.
            Step(20);
            Assert.True(fx);
            Assert.True(fx.IsEnd());
            allow = true;
            // Once it answers true, the next step destroys it.
            Step(1);
            Assert.False(fx);
        }

        [Fact]
        public void OneShotEndsALoopingEffect()
        {
            zenderiaFXTestScript.ms_loop = true;
            zenderiaFXTestScript.ms_loop_last_frame = 10f;
            zenderiaFXTestScript.ms_end_frame = 10f;
            zenderiaFX fx = zenderiaFXManager.OneShot("zenderiaFXTestScript", Vector3.zero, Quaternion.identity, Vector3.one);
            // A looping effect would wrap at frame 10; as a one-shot it is destroyed within 11
            // steps instead.
            Step(11);
            Assert.False(fx);
        }

        [Fact]
        public void DeleteAllAndClearEmptyTheListAndFxNum()
        {
            zenderiaFX a = zenderiaFXManager.Create("zenderiaFXTestScript");
            zenderiaFX b = zenderiaFXManager.Create("zenderiaFXTestScript");
            Step(1);
            // FxNum counts both once a step has run.
            Assert.Equal(2, zenderiaFXManager.FxNum);
            // DeleteAll destroys at once: no step is needed before both objects test false.
            zenderiaFXManager.DeleteAll();
            Assert.False(a);
            Assert.False(b);
            Assert.Empty(zenderiaFXManager.FxList);
            Assert.Equal(0, zenderiaFXManager.FxNum);

            // A trail's material is cached; Clear forgets the cache and destroys it all the same.
            zenderiaFXTestScript.ms_plugs = () => new zenderiaFXPlug[] {
                new zenderiaFXPlug(0f, 1f, false, null, new zenderiaFXObject[] { new zenderiaFXTrail(0, 0, 0, 0, 1f, 10f, 0f, 1f, 0.5f, 0, 0, 0f) }, null, null) };
            zenderiaFX c = zenderiaFXManager.Create("zenderiaFXTestScript");
            Step(1);
            // The key this trail's material is cached under: shader name, a name from the trail
            // and render queue 3000.
            string key = "FX/Add:tex:3000";
            Material cached;
            Assert.True(zenderiaFXManager.MaterialCache.TryGetValue(ref key, out cached));
            zenderiaFXManager.Clear();
            // After Clear and a step, the effect, the cached material and its cache entry are all
            // gone.
            Step(1);
            Assert.False(c);
            Assert.False(cached);
            Assert.Empty(zenderiaFXManager.FxList);
            Assert.Equal(0, zenderiaFXManager.FxNum);
            Assert.False(zenderiaFXManager.MaterialCache.TryGetValue(ref key, out cached));
        }
    }
}
