/*
 * Generates pseudo-random numbers with a four-word xorshift state in which every getter advances
 * the state one step and then shapes the new word into an unsigned integer, a bounded integer or a
 * float. Two objects seeded alike produce identical sequences.
 */
using UnityEngine;
using System;

namespace weltador {
public class zenderiaXorShift {
    // 32ビットシフト用
    private UInt32 m_x;
    private UInt32 m_y;
    private UInt32 m_z;
    private UInt32 m_w;

    // 初期化
    public zenderiaXorShift()
    {
        SetSeed(88675123);
    }
    public zenderiaXorShift(UInt32 seed)
    {
        SetSeed(seed);
    }
    public void SetSeed(UInt32 seed)
    {
        // Each state word is derived from the previous one by a multiply, xor and shift plus a
        // distinct constant. In the default unchecked context the UInt32 multiply wraps modulo
        // 2^32.
        m_x = seed = 1812433253 * (seed ^ (seed >> 30)) + 1;
        m_y = seed = 1812433253 * (seed ^ (seed >> 30)) + 2;
        m_z = seed = 1812433253 * (seed ^ (seed >> 30)) + 3;
        m_w = seed = 1812433253 * (seed ^ (seed >> 30)) + 4;
    }

    // 乱数取得
    public UInt32 GetUIntMax() {
        UInt32 t = m_x ^ (m_x << 11);
        m_x = m_y; m_y = m_z; m_z = m_w;
        return m_w = (m_w ^ (m_w >> 19)) ^ (t ^ (t >> 8));
    }
    public UInt32 GetUInt(UInt32 n) {
        // All getters share the same state, so the numbers a caller sees depend on every earlier
        // call of any getter.
        UInt32 t = m_x ^ (m_x << 11);
        m_x = m_y; m_y = m_z; m_z = m_w;
        m_w = (m_w ^ (m_w >> 19)) ^ (t ^ (t >> 8));
        // The result lies in 0..n-1. An n of 0 throws DivideByZeroException.
        return m_w % n;
    }
    public float GetFloat() {
        UInt32 t = m_x ^ (m_x << 11);
        m_x = m_y; m_y = m_z; m_z = m_w;
        m_w = (m_w ^ (m_w >> 19)) ^ (t ^ (t >> 8));
        // Only the low 23 bits of the new word vary the float result. The value passes through the
        // shared zenderiaBitKeep.instance, which is written and then read.
        zenderiaBitKeep.instance.ui = (m_w & 0x007fffff) | 0x3f800000;
        return zenderiaBitKeep.instance.f - 1.0f;
    }
    public float GetFloat(float n) {
        UInt32 t = m_x ^ (m_x << 11);
        m_x = m_y; m_y = m_z; m_z = m_w;
        m_w = (m_w ^ (m_w >> 19)) ^ (t ^ (t >> 8));
        zenderiaBitKeep.instance.ui = (m_w & 0x007fffff) | 0x3f800000;
        return (zenderiaBitKeep.instance.f - 1.0f) * n;
    }
    public float GetFloatSymmetry() {
        UInt32 t = m_x ^ (m_x << 11);
        m_x = m_y; m_y = m_z; m_z = m_w;
        m_w = (m_w ^ (m_w >> 19)) ^ (t ^ (t >> 8));
        // Uses the same 23 bits as GetFloat but with different fixed high bits and a different
        // offset.
        zenderiaBitKeep.instance.ui = (m_w & 0x007fffff) | 0x40000000;
        return zenderiaBitKeep.instance.f - 3.0f;
    }
    public float GetFloatSymmetry(float n) {
        UInt32 t = m_x ^ (m_x << 11);
        m_x = m_y; m_y = m_z; m_z = m_w;
        m_w = (m_w ^ (m_w >> 19)) ^ (t ^ (t >> 8));
        zenderiaBitKeep.instance.ui = (m_w & 0x007fffff) | 0x40000000;
        return (zenderiaBitKeep.instance.f - 3.0f) * n;
    }
}

} // namespace
