/*
 * Math helpers for effects: a rough square root, Z-X-Y Euler rotation of vectors and conversion to
 * quaternions using the zenderiaSinCos tables, quaternion products and axes, a small LCG, color
 * fades, quadratic spline evaluation, recursive child deletion and masked flag writes. Helpers
 * that go through zenderiaSinCos need its Init to have run.
 */
using UnityEngine;

namespace weltador
{
public class zenderiaUtil
{

    // 平方根 速い。
	public static float FastSqrt(float f)
	{
		// 精度はラフ。
        // C#の変換がわからないので
        // Union処理を代替処理。
        zenderiaBitKeep.instance.f = f;
		// Adds a fixed constant to the float's bit pattern and shifts right once, which roughly
		// halves the exponent; the result is only an approximation.
		zenderiaBitKeep.instance.ui = (zenderiaBitKeep.instance.ui + 0x3f800000) >> 1;
		return zenderiaBitKeep.instance.f;
	}

    // ベクトル回転。
	public static void RotateZXY(ref Vector3 vec, float z, float x, float y)
	{
		float sin_z,cos_z;
		// Angles are in radians and go through the lookup table, so zenderiaSinCos.Init must have run
		// first.
		zenderiaSinCos.Get(z,out sin_z,out cos_z);

		float sin_x,cos_x;
		zenderiaSinCos.Get(x,out sin_x,out cos_x);

		float sin_y,cos_y;
		zenderiaSinCos.Get(y,out sin_y,out cos_y);
        
		// The rows use the same matrix terms that QuaternionZXY names m00 to m22, so both
		// functions describe one rotation.
		vec.Set(
			 vec.x * ( cos_z*cos_y + sin_z*sin_x*sin_y ) + vec.y * (-sin_z*cos_y + cos_z*sin_x*sin_y) + vec.z * (cos_x*sin_y),
			 vec.x * (sin_z*cos_x)                       + vec.y * (cos_z*cos_x)                       + vec.z * (-sin_x),
			 vec.x * (cos_z*-sin_y + sin_z*sin_x*cos_y)  + vec.y * (-sin_z*-sin_y + cos_z*sin_x*cos_y) + vec.z * (cos_x*cos_y) );
	}

    // Z軸中心にX,Y,Z行列と同じ回転のquaternion。
	public static void QuaternionZXY(out Quaternion q, float z, float x, float y)
	{
		float sin_z,cos_z;
		zenderiaSinCos.Get(z,out sin_z,out cos_z);

		float sin_x,cos_x;
		zenderiaSinCos.Get(x,out sin_x,out cos_x);

		float sin_y,cos_y;
		zenderiaSinCos.Get(y,out sin_y,out cos_y);

		float m00 = cos_z*cos_y + sin_z*sin_x*sin_y;
		float m10 = sin_z*cos_x;
		float m20 = cos_z*-sin_y + sin_z*sin_x*cos_y;

		float m01 = -sin_z*cos_y + cos_z*sin_x*sin_y;
		float m11 = cos_z*cos_x;
		float m21 = -sin_z*-sin_y + cos_z*sin_x*cos_y;

		float m02 = cos_x*sin_y;
		float m12 = -sin_x;
		float m22 = cos_x*cos_y;

		// before reading the code
		//////////////////////////////////
		// |x y z|     |m00 m10 m20|
		// |0 0 0| x M=|m01 m11 m21|
		// |0 0 0|    |m02 m12 m22|
		//
		// quat
		// |x y z w|
		// 
		
		float t = m00 + m11 + m22 + 1f;
		// t is the matrix trace plus one, so this branch runs when the trace is at least 0 and w
		// is large enough to divide by; otherwise the branch for the largest diagonal term is used
		// so the square root stays well away from zero.
		if ( t >= 1f )
		{
		    t = Mathf.Sqrt( t );
		    q.w = t*0.5f;
		    t = 0.5f / t;
		    q.x = (m21 - m12) * t;
		    q.y = (m02 - m20) * t;
		    q.z = (m10 - m01) * t;
		}
		else if( m00 > m11 && m00 > m22 )
		{
		    t = Mathf.Sqrt( m00 - m11 - m22 + 1f );
		    q.x = t*0.5f;
		    t = 0.5f / t;
		    q.y = (m01 + m10) * t;
		    q.z = (m02 + m20) * t;
		    q.w = (m21 - m12) * t;
		}
		else if( m11 > m00 && m11 > m22 )
		{
		    t = Mathf.Sqrt( m11 - m22 - m00 + 1f );
		    q.y = t*0.5f;
		    t = 0.5f / t;
		    q.z = (m12 + m21) * t;
		    q.x = (m10 + m01) * t;
		    q.w = (m02 - m20) * t;
		}
		else
		{
		    t = Mathf.Sqrt( m22 - m00 - m11 + 1f );
		    q.z = t*0.5f;
		    t = 0.5f / t;
		    q.x = (m20 + m02) * t;
		    q.y = (m12 + m21) * t;
		    q.w = (m10 - m01) * t;
		}
	}

    // Z軸中心 回転のquaternion。
	public static void QuaternionZ(out Quaternion q, float z)
	{
	    float sin_z = Mathf.Sin(z);
	    float cos_z = Mathf.Cos(z);

		// temp is 2 + 2cos z, so w = sqrt(temp)/2 = |cos(z/2)| and z = sin z / sqrt(temp) =
		// sin(z/2), the half-angle form. The else branch handles angles near π, where temp falls
		// below 1.
		float temp = cos_z + cos_z + 2.0f;

		if( temp >= 1f )
		{
            // theta = 0 。
		    temp = Mathf.Sqrt( temp );
		    q.w = temp*0.5f;
		    temp = 0.5f / temp;
		    q.z = (sin_z + sin_z) * temp;
		}
		else
		{
            // theta = PI 。
		    temp = Mathf.Sqrt( 2.0f - cos_z - cos_z );
		    q.z = temp*0.5f;
		    temp = 0.5f / temp;
		    q.w = (sin_z + sin_z) * temp;
		}
		q.x = 0f;
		q.y = 0f;
	}

	public static void QuaternionInit(out Quaternion q, ref Vector3 axis, float rad)
	{
	    float sin_rad,cos_rad;
	    // Half the angle goes through the table, as unit quaternions need; the axis is used as
	    // given, so it should already be unit length.
	    zenderiaSinCos.Get(rad*0.5f,out sin_rad,out cos_rad);
		q.x = axis.x * sin_rad;
		q.y = axis.y * sin_rad;
		q.z = axis.z * sin_rad;
		q.w = cos_rad;
	}
	
	public static void QuaternionRotate(out Vector3 out_vec, ref Vector3 vec, ref Quaternion q)
	{
		// 答えからたどった式
		// 手計算を式の検算に使うと不安だったので、
		// .NETの計算式からMATHMATICAで本当に合致するか計算している。
		// 合ってた。
		
		float tx = q.w * vec.x + q.y * vec.z - q.z * vec.y;
		// Expands q·v·conj(q) in two steps, first q times the pure vector, then times the
		// conjugate, which gives a rotation only when q is unit length.
		float ty = q.w * vec.y - q.x * vec.z + q.z * vec.x;
		float tz = q.w * vec.z + q.x * vec.y - q.y * vec.x;
		float tw = -q.x * vec.x - q.y * vec.y - q.z * vec.z;
		out_vec.x = tw * -q.x + tx * q.w + ty * -q.z - tz * -q.y;
		out_vec.y = tw * -q.y - tx * -q.z + ty * q.w + tz * -q.x;
		out_vec.z = tw * -q.z + tx * -q.y - ty * -q.x + tz * q.w;
	}
	
	// Quaternionの掛け算。

	public static void QuaternionMul(ref Quaternion q0, ref Quaternion q1)
	{
		// .NETの計算式からMATHMATICAで本当に合致するか計算している。
		// 合ってた。

		float tx = q1.w * q0.x + q1.x * q0.w + q1.y * q0.z - q1.z * q0.y;
		// The result is q1·q0 in Hamilton order, stored in q0. The new w is assigned before x, y
		// and z because it still needs the old q0 components, which tx, ty and tz also hold.
		float ty = q1.w * q0.y - q1.x * q0.z + q1.y * q0.w + q1.z * q0.x;
		float tz = q1.w * q0.z + q1.x * q0.y - q1.y * q0.x + q1.z * q0.w;
		q0.w = q1.w * q0.w - q1.x * q0.x - q1.y * q0.y - q1.z * q0.z;
		q0.x = tx;
		q0.y = ty;
		q0.z = tz;
	}

	public static void QuaternionRight(out Vector3 vec, ref Quaternion q)
	{
		// Each of these axis helpers returns one column of q's rotation matrix: the image of unit
		// X here, then Y and Z below, assuming q is unit length.
		vec.x = 1 - 2 * (q.y * q.y + q.z * q.z);
		vec.y = 2 * (q.x * q.y + q.z * q.w);
		vec.z = 2 * (q.x * q.z - q.y * q.w);

	}

	public static void QuaternionUp(out Vector3 vec, ref Quaternion q)
	{
		vec.x = 2 * (q.x * q.y - q.z * q.w);
		vec.y = 1 - 2 * (q.x * q.x + q.z * q.z);
		vec.z = 2 * (q.y * q.z + q.x * q.w);
	}

	public static void QuaternionForward(out Vector3 vec, ref Quaternion q)
	{
		vec.x = 2 * (q.x * q.z + q.y * q.w);
		vec.y = 2 * (q.y * q.z - q.x * q.w);
		vec.z = 1 - 2 * (q.x * q.x + q.y * q.y);
	}

	public static uint GetLCG(uint value)
	{
	    // uint arithmetic wraps modulo 2^32 in C#'s default unchecked context; the return swaps
	    // the 16-bit halves so the faster-changing low bits move to the top.
	    uint value_ = value * 1103515245 + 12345;
	    return ((value_>>16) | (value_<<16));
	}
	
	public static void ColorLerp(out Color out_color, ref Color begin_color, ref Color end_color, float ratio)
	{
	    out_color.r = (end_color.r - begin_color.r) * ratio + begin_color.r;
	    out_color.g = (end_color.g - begin_color.g) * ratio + begin_color.g;
	    out_color.b = (end_color.b - begin_color.b) * ratio + begin_color.b;
	    out_color.a = (end_color.a - begin_color.a) * ratio + begin_color.a;
	}

	public static void ColorFade(out Color out_color, ref Color begin, ref Color end, float begin_ratio, float end_ratio, float ratio)
	{
	    if( begin_ratio > ratio )
	    {
	        // Before begin_ratio the color fades from end to begin, e.g. begin_ratio 0.2 and ratio
	        // 0.1 give the midpoint; between the ratios it holds begin, and after end_ratio it
	        // fades from begin to end.
	        ratio /= begin_ratio;
	        ColorLerp(out out_color, ref end, ref begin, ratio);
	    }
	    else if( end_ratio < ratio )
	    {
	        ratio = (ratio - end_ratio) / (1f-end_ratio);
	        ColorLerp(out out_color, ref begin, ref end, ratio);
	    }
	    else
	    {
	        out_color = begin;
	    }
	}

	public static bool NearEqual(ref Vector3 v0, ref Vector3 v1, float r)
	{
	        float x = v0.x - v1.x;
	        float y = v0.y - v1.y;
	        float z = v0.z - v1.z;
	        // Squared distances are compared, so no square root is taken; a distance exactly r
	        // counts as equal.
	        if( x*x + y*y + z*z <= r*r) return true;
	        return false;
	}
	
	public static void CalcSpline(out Vector3 out_vec, ref Vector3 begin, ref Vector3 middle, ref Vector3 end, float t)
	{
        float t_ = 1f - t;
        float ff = t_* t_;
        float g  = t * 2f;
        float ss = t * t;
        // Quadratic Bézier with middle as the control point: (1-t)²·begin + 2t(1-t)·middle +
        // t²·end.
        out_vec.x = ff * begin.x + g * t_ * middle.x + ss * end.x;
        out_vec.y = ff * begin.y + g * t_ * middle.y + ss * end.y;
        out_vec.z = ff * begin.z + g * t_ * middle.z + ss * end.z;
	}

	public static void CalcWayOfSpline(out Vector3 out_vec, ref Vector3 begin, ref Vector3 middle, ref Vector3 end)
	{
	    // Finds the control point that makes CalcSpline pass through middle at t = 0.5, i.e.
	    // 2·middle minus the begin/end midpoint. E.g. begin (0,0,0), end (2,0,0), middle (1,1,0)
	    // give (1,2,0).
	    out_vec = begin;
	    out_vec += (end - begin) * 0.5f;
	    out_vec += (middle - out_vec) * 2f;
	}

    public static void DeleteChildren(GameObject game_object)
    {
        // Runs from the last child backwards because DestroyImmediate removes a child at once,
        // which would shift later indices.
        for( int i = game_object.transform.childCount -1; i >= 0; i-- )
        {
            DeleteObjects(game_object.transform.GetChild(i).gameObject);
        }
    }

    public static void DeleteObjects( GameObject game_object )
    {
        // Children are destroyed before their parent, so the whole subtree goes depth-first.
        DeleteChildren(game_object);
        GameObject.DestroyImmediate(game_object);
    }

    public static void SetFlags( ref int flags_var, int flags, int mask )
    {
        // Clears the masked bits, then copies only masked bits from flags, e.g. var 1010, flags
        // 0101, mask 0011 give 1001.
        flags_var &= ~mask;
        flags_var |= flags & mask;
    }
    
    public static void SetFlags( ref uint flags_var, uint flags, uint mask )
    {
        flags_var &= ~mask;
        flags_var |= flags & mask;
    }
}
}
