/*
 * Plain value rectangle holding float x, y, w and h, set together by the constructor.
 */
using UnityEngine;

namespace weltador
{
public struct zenderiaRectF
{
    public zenderiaRectF(float x_, float y_, float w_, float h_)
    {
        x = x_;
        y = y_;
        w = w_;
        h = h_;
    }

    public float x;
    public float y;
    public float w;
    public float h;
}
}
