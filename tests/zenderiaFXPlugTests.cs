/*
 * Drives whole effects frame by frame through zenderiaFXManager and checks what plugs do with
 * their works: spans are ratios of the parent's span, transforms and colours stack down the plug
 * tree, linear keys interpolate with random spread, and billboards turn. Each test hands its plug
 * tree to zenderiaFXTestScript.ms_plugs and then reads those same plug objects after stepping.
 */
using UnityEngine;
using weltador;
using Xunit;

namespace weltador.Tests
{
    public class zenderiaFXPlugTests : zenderiaFXTestBase
    {
        /// <summary>
        /// Builds a plug with no objects or triggers, so only its works and children matter.
        /// </summary>
        static zenderiaFXPlug Plug(float start, float end, int bb_type, zenderiaFXWork[] works, params zenderiaFXPlug[] children)
        {
            return new zenderiaFXPlug(start, end, false, bb_type, works, null, null, children);
        }

        [Fact]
        public void PlugsAnimateOverSpansRelativeToTheirParentAndMultiplyColourDownTheTree()
        {
            // Covers the second half of the root's span, one unit along the root's local x, with
            // alpha keyed from 1 down to 0 over that half.
            zenderiaFXPlug child = Plug(0.5f, 1f, 0, new zenderiaFXWork[] {
                new zenderiaFXWorkFixPos(new float[] { 1, 0, 0 }, null),
                new zenderiaFXWorkLinearColor(new float[] { 0f, 1f }, new float[] { 1, 1, 1, 1, 1, 1, 1, 0 }) });
            // Halves red, slides from x 0 to 6 over all 60 frames, turns a quarter about y and
            // doubles scale; the child inherits all of it.
            zenderiaFXPlug root = Plug(0f, 1f, 0, new zenderiaFXWork[] {
                new zenderiaFXWorkFixColor(new float[] { 0.5f, 1, 1, 1 }),
                new zenderiaFXWorkLinearPos(new float[] { 0f, 1f }, new float[] { 0, 0, 0, 6, 0, 0 }, null),
                new zenderiaFXWorkFixRot(new float[] { 0, Mathf.PI * 0.5f, 0 }, null),
                new zenderiaFXWorkFixScale(new float[] { 2, 2, 2 }, null) }, child);
            zenderiaFXTestScript.ms_plugs = () => new zenderiaFXPlug[] { root };
            zenderiaFXManager.MasterColor = new Color(1, 1, 0.5f, 1);
            zenderiaFX fx = zenderiaFXManager.Create("zenderiaFXTestScript");
            fx.BaseColor = new Color(1, 0.5f, 1, 1);

            // Ratios become frames of the 60 frame effect: 0.5 and 1 give 30 and 60, so at frame
            // 20 the child is still off.
            Step(20);
            Assert.Equal(30f, child.start);
            Assert.Equal(60f, child.end);
            Assert.False(child.enable);
            Step(25);
            Assert.True(child.enable);
            // At frame 45 the root is 45/60 of the way to 6, which is 4.5.
            Near(new Vector3(4.5f, 0, 0), root.transform.position);
            // Turned a quarter about y and doubled: local +x lands at -2 z.
            Near(new Vector3(4.5f, 0, -2), child.transform.position);
            Near(new Vector3(2, 2, 2), child.transform.lossyScale);
            // Colours multiply: master (1,1,0.5,1) × base (1,0.5,1,1) × root (0.5,1,1,1) × child
            // at half its span (1,1,1,0.5) gives 0.5 in every channel.
            Color c = child.real_color;
            Near(0.5f, c.r); Near(0.5f, c.g); Near(0.5f, c.b); Near(0.5f, c.a);
        }

        [Fact]
        public void LinearWorksInterpolateBetweenKeysAndSpreadRandomly()
        {
            // The third array spreads x by up to 0.5 either way around 1.
            zenderiaFXPlug spread = Plug(0f, 1f, 0, new zenderiaFXWork[] {
                new zenderiaFXWorkFixPos(new float[] { 1, 2, 3 }, new float[] { 0.5f, 0, 0 }) });
            // Scale keys at ratios 0, 0.5 and 1 run 1, 3, 1, so frames 15, 30 and 45 give 2, 3 and
            // 2.
            zenderiaFXPlug keys = Plug(0f, 1f, 0, new zenderiaFXWork[] {
                new zenderiaFXWorkLinearScale(new float[] { 0f, 0.5f, 1f }, new float[] { 1, 1, 1, 3, 3, 3, 1, 1, 1 }, null),
                new zenderiaFXWorkLinearRot(new float[] { 0f, 1f }, new float[] { 0, 0, 0, 0, Mathf.PI, 0 }, null),
                new zenderiaFXWorkLinearPos(new float[] { 0f, 1f }, new float[] { 0, 0, 0, 0, 4, 0 }, new float[] { 0, 0, 0, 0, 1, 0 }) });
            zenderiaFXTestScript.ms_plugs = () => new zenderiaFXPlug[] { spread, keys };
            zenderiaFXManager.Create("zenderiaFXTestScript");

            Step(15);
            Vector3 p = spread.transform.position;
            Assert.InRange(p.x, 0.5f, 1.5f);
            Assert.NotEqual(1f, p.x);
            Near(new Vector3(0, 2, 3), new Vector3(0, p.y, p.z));
            Near(new Vector3(2, 2, 2), keys.transform.localScale);
            Step(15);
            Near(new Vector3(3, 3, 3), keys.transform.localScale);
            // Half of π about y turns forward from +z to +x.
            Near(new Vector3(1, 0, 0), keys.transform.forward, 0.02f);
            // The end key 4 spread by up to 1 either way, reached half way.
            Assert.InRange(keys.transform.position.y, 1.5f, 2.5f);
            Step(15);
            Near(new Vector3(2, 2, 2), keys.transform.localScale);
        }

        [Fact]
        public void BillboardsTurnTowardTheCameraOrTheMotion()
        {
            zenderiaFXPlug normal = Plug(0f, 1f, (int)zenderiaFXPlug.BBYPE.NORMAL, null);
            zenderiaFXPlug turned = Plug(0f, 1f, (int)zenderiaFXPlug.BBYPE.NORMAL, new zenderiaFXWork[] {
                new zenderiaFXWorkFixRot(new float[] { 0, Mathf.PI * 0.5f, 0 }, null) });
            zenderiaFXPlug look = Plug(0f, 1f, (int)zenderiaFXPlug.BBYPE.LOOK_AT_CAMERA, new zenderiaFXWork[] {
                new zenderiaFXWorkFixPos(new float[] { 3, 0, 0 }, null) });
            zenderiaFXPlug move = Plug(0f, 1f, (int)zenderiaFXPlug.BBYPE.MOVEDIR, new zenderiaFXWork[] {
                new zenderiaFXWorkLinearPos(new float[] { 0f, 1f }, new float[] { 0, 0, 0, 0, 6, 0 }, null) });
            zenderiaFXTestScript.ms_plugs = () => new zenderiaFXPlug[] { normal, turned, look, move };
            zenderiaFXManager.Create("zenderiaFXTestScript");

            Step(1);
            // Facing back along the camera's view, and toward the camera from where it stands.
            Near(new Vector3(0, 0, -1), normal.transform.forward);
            Near(new Vector3(-1, 0, 0), turned.transform.forward, 0.02f);
            // Points from (3,0,0) toward the camera at (0,0,-10).
            Near(new Vector3(-3, 0, -10).normalized, look.transform.forward);
            // No motion seen yet: the forward stays.
            Near(new Vector3(0, 0, 1), move.transform.forward);
            Step(1);
            // By the second frame the plug has risen in y, so it faces +y.
            Near(new Vector3(0, 1, 0), move.transform.forward);

            Quaternion cam_rot;
            // A quarter turn of the camera swings the plain billboard's forward from -z to -x one
            // frame later.
            zenderiaUtil.QuaternionZXY(out cam_rot, 0f, 0f, Mathf.PI * 0.5f);
            m_camera.transform.rotation = cam_rot;
            Step(1);
            Near(new Vector3(-1, 0, 0), normal.transform.forward, 0.02f);
        }
    }
}
