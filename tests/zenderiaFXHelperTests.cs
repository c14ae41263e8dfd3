/*
 * Exercises the helpers effects rest on: particle forces built from packed bytes, the sin/cos
 * table, ZXY rotations in quaternion, matrix and vector form, the xorshift generator and
 * zenderiaMemReader. Each case traces known numbers through a helper and compares them within a
 * tolerance. Force and Apply hold the byte packing and the ApplyParam setup that the force checks
 * share.
 */
using System;
using UnityEngine;
using weltador;
using Xunit;

namespace weltador.Tests
{
    public class zenderiaFXHelperTests : zenderiaFXTestBase
    {
        // Packed as zenderiaFXParticleForceBase.Create reads it: type, start, end, flags; data x y z
        // and the extra floats.
        static zenderiaFXParticleForceBase Force(int type, uint flags, params float[] fa)
        {
            // Start frame 0 and end frame 10 are fixed here, which is why the speed force below
            // reports an end frame of 10.
            byte[] data = new zenderiaFXTestData().U32(4).I32(type).I32(0).I32(10).I32((int)flags).Floats(fa).ToArray();
            return zenderiaFXParticleForceBase.Create(new zenderiaMemReader(data));
        }

        static zenderiaFXParticleForceBase.ApplyParam Apply(zenderiaFXParticleForceBase force, Vector3 pos, float frame)
        {
            // An identity matrix and unit scale leave the force's data as packed, so the result
            // comes from the force's own rule.
            var ap = new zenderiaFXParticleForceBase.ApplyParam { pos = pos, frame = frame, scale = Vector3.one };
            ap.mtx.Identity();
            force.Apply(ap);
            return ap;
        }

        [Fact]
        public void ForcesFromPackedDataMoveAPoint()
        {
            // Speed (1, 2, 3) over 4 frames moves four times as far: (4, 8, 12).
            zenderiaFXParticleForceBase speed = Force(0, 1u, 1, 2, 3);
            Assert.Equal(10f, speed.GetEndFrame());
            Near(new Vector3(4, 8, 12), Apply(speed, Vector3.zero, 4f).pos);
            // In the parent's frame: turned a quarter about y and doubled.
            speed = Force(0, 3u, 1, 2, 3);
            var ap = new zenderiaFXParticleForceBase.ApplyParam { frame = 1f, scale = new Vector3(2, 2, 2) };
            ap.mtx.FromZXY(0f, 0f, Mathf.PI * 0.5f);
            speed.Apply(ap);
            // (1, 2, 3) turned a quarter about y becomes (3, 2, -1); the scale of 2 doubles it to
            // (6, 4, -2).
            Near(new Vector3(6, 4, -2), ap.pos);

            // Acceleration sums over frames 1..4: ten times.
            Near(new Vector3(10, 0, 0), Apply(Force(1, 1u, 1, 0, 0), Vector3.zero, 4f).pos);
            // Shake: sin(4 * pi/8) of the data.
            Near(new Vector3(0, 2, 0), Apply(Force(2, 1u, 0, 2, 0, Mathf.PI / 8f), Vector3.zero, 4f).pos, 0.01f);
            // Screw about z (the data's angles are zero) at a quarter turn a frame, around the base.
            ap = new zenderiaFXParticleForceBase.ApplyParam { pos = new Vector3(2, 0, 0), base_pos = new Vector3(1, 0, 0), frame = 1f };
            // The point sits 1 along x from the base; a quarter turn about z takes that offset to
            // (0, 1, 0), and adding the base gives (1, 1, 0).
            Force(3, 1u, 0, 0, 0, Mathf.PI * 0.5f, 0f).Apply(ap);
            Near(new Vector3(1, 1, 0), ap.pos, 0.01f);

            // Absorb toward the effect, speed 1: two frames move 2, and an overshoot lands and deletes.
            zenderiaFXParticleForceBase absorb = Force(4, 1u, 0, 0, 0, 1f, 0f);
            var up = new zenderiaFXParticleForceBase.UpdateParam { rot = Quaternion.identity, scale = Vector3.one, fx_pos = new Vector3(1, 0, 0) };
            // Update takes the effect's position, fx_pos (1, 0, 0), which is the target the Apply
            // calls below move toward.
            absorb.Update(ref up);
            // From x = 5, two frames at speed 1 move 2 toward x = 1, giving x = 3; the point is
            // still short of the target, so it is kept.
            ap = Apply(absorb, new Vector3(5, 0, 0), 2f);
            Near(new Vector3(3, 0, 0), ap.pos);
            Assert.False(ap.is_delete);
            // From x = 1.5 one frame would carry it past x = 1 to 0.5, so it stops on the target
            // and is marked for deletion.
            ap = Apply(absorb, new Vector3(1.5f, 0, 0), 1f);
            Near(new Vector3(1, 0, 0), ap.pos);
            Assert.True(ap.is_delete);

            // Type 9 is no force Create knows, so it returns null.
            Assert.Null(Force(9, 1u, 0, 0, 0));
        }

        [Fact]
        public void SinCosTableFollowsMath()
        {
            // The range runs past plus and minus 2π, so the table's handling of negative and large
            // angles is checked too, within 2e-3.
            for (float r = -7f; r < 7f; r += 0.37f)
            {
                float sin, cos;
                zenderiaSinCos.Get(r, out sin, out cos);
                Near((float)Math.Sin(r), sin, 2e-3f);
                Near((float)Math.Cos(r), cos, 2e-3f);
                Near((float)Math.Sin(r), zenderiaSinCos.Sin(r), 2e-3f);
                Near((float)Math.Cos(r), zenderiaSinCos.Cos(r), 2e-3f);
            }
        }

        [Fact]
        public void RotationsAgreeBetweenQuaternionMatrixAndVector()
        {
            Vector3 v = new Vector3(0.3f, -1.2f, 2f);
            // Each set is passed to the ZXY helpers in z, x, y order; the angles go past π/2 and
            // π, so several quadrants are covered.
            foreach (Vector3 a in new Vector3[] { new Vector3(0.4f, 1.1f, -0.7f), new Vector3(3f, 0.2f, 0f), new Vector3(0f, 2.8f, 0.1f), new Vector3(1.6f, 0f, 3f) })
            {
                Quaternion q;
                zenderiaUtil.QuaternionZXY(out q, a.z, a.x, a.y);
                Vector3 rotated = v;
                zenderiaUtil.RotateZXY(ref rotated, a.z, a.x, a.y);
                Near(rotated, q * v, 0.01f);
                // A unit quaternion: x² + y² + z² + w² is 1.
                Near(1f, new Vector3(q.x, q.y, q.z).sqrMagnitude + q.w * q.w, 0.01f);

                Vector3 out_vec;
                // The matrix built from the quaternion, QuaternionRotate and the matrix built
                // straight from the angles must all turn v the same way.
                zenderiaMatrix3x3 m = new zenderiaMatrix3x3(ref q);
                m.GetRotate(out out_vec, ref v);
                Near(q * v, out_vec, 0.01f);
                zenderiaUtil.QuaternionRotate(out out_vec, ref v, ref q);
                Near(q * v, out_vec, 0.01f);
                m = new zenderiaMatrix3x3(a.z, a.x, a.y);
                m.GetRotate(out out_vec, ref v);
                Near(rotated, out_vec, 0.01f);
            }
            // RotateZXY turns after what the matrix already holds.
            zenderiaMatrix3x3 turn = new zenderiaMatrix3x3(0.5f, 0f, 0f);
            turn.RotateZXY(0.3f, 0.2f, 0.1f);
            Vector3 mid, both, direct;
            // Turning by 0.5 and then by (0.3, 0.2, 0.1) in two steps gives the result the
            // combined matrix must match.
            new zenderiaMatrix3x3(0.5f, 0f, 0f).GetRotate(out mid, ref v);
            new zenderiaMatrix3x3(0.3f, 0.2f, 0.1f).GetRotate(out both, ref mid);
            turn.GetRotate(out direct, ref v);
            Near(both, direct);
            // A turn about Z alone, either side of the half turn.
            foreach (float z in new float[] { 0.7f, 2.5f, -2.8f })
            {
                Quaternion qz, qzxy;
                zenderiaUtil.QuaternionZ(out qz, z);
                zenderiaUtil.QuaternionZXY(out qzxy, z, 0f, 0f);
                Near(qzxy * v, qz * v, 0.01f);
            }
        }

        [Fact]
        public void XorShiftStaysInItsRanges()
        {
            // Both start from seed 7; b is not drawn from until SetSeed, which must put it back
            // where a fresh seed 7 generator starts.
            zenderiaXorShift a = new zenderiaXorShift(7), b = new zenderiaXorShift(7);
            for (int i = 0; i < 1000; i++)
            {
                // The bounds are checked over 1000 draws from one running sequence.
                Assert.InRange(a.GetFloat(), 0f, 0.9999999f);
                Assert.InRange(a.GetFloat(3f), 0f, 3f);
                Assert.InRange(a.GetFloatSymmetry(), -1f, 0.9999999f);
                Assert.InRange(a.GetFloatSymmetry(2f), -2f, 2f);
                Assert.InRange(a.GetUInt(5), 0u, 4u);
            }
            b.SetSeed(7);
            Assert.Equal(new zenderiaXorShift(7).GetUIntMax(), b.GetUIntMax());
        }

        [Fact]
        public void MemReaderReadsStringsJumpsAndZerosPastTheEnd()
        {
            // "x" with an offset of 8: three bytes of padding after it are jumped.
            byte[] bytes = new zenderiaFXTestData().Str("abc").Str("").U8(8).U8(0).U8(1).U8(0).U8('x').U8(1).U8(2).U8(3).F32(2.5f).ToArray();
            zenderiaMemReader r = new zenderiaMemReader(bytes);
            // "abc" and "" come first; the third string then jumps its padding, so the float after
            // it is read from the right place.
            Assert.Equal("abc", r.popString());
            Assert.Equal("", r.popString());
            Assert.Equal("x", r.popString());
            Assert.Equal(2.5f, r.popFloat());
            // Past the end, reads give zero values instead of failing: 0, an array of zeros, an
            // empty string.
            Assert.True(r.IsEnd());
            Assert.Equal(0u, r.popUInt());
            Assert.Equal(new float[] { 0f, 0f }, r.popFloatArray(2));
            Assert.Equal("", r.popString());
            // Four zero bytes read as an empty int array.
            Assert.Empty(new zenderiaMemReader(new byte[] { 0, 0, 0, 0 }).popIntArray());
        }
    }
}
