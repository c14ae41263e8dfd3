/*
 * Provides a 3x3 rotation matrix in row-vector form and a family of particle forces that move
 * positions by elapsed frame count. Create reads a packed int array and float array, picks a
 * subclass from the first int, and lets Init consume the rest in order. Update takes the parent's
 * state, and Apply then changes the mutable ApplyParam in place, mainly its pos. The speed, accel
 * and shake forces rebuild m_param in every Apply, while the absorb force reads the m_param that
 * Update left behind. Because of this, Update must run before Apply for that force.
 */
namespace weltador {

/// <summary>
/// The layout is row-vector form: a vector is multiplied as v*M, so rows 0, 1 and 2 are the images
/// of the X, Y and Z axes.
/// </summary>
public struct zenderiaMatrix3x3 {
	public float m00, m01, m02;
	public float m10, m11, m12;
	public float m20, m21, m22;

	public zenderiaMatrix3x3(float m00_, float m01_, float m02_, float m10_, float m11_, float m12_, float m20_, float m21_, float m22_) {
		m00 = m00_;	m01 = m01_;	m02 = m02_;
		m10 = m10_;	m11 = m11_;	m12 = m12_;
		m20 = m20_;	m21 = m21_;	m22 = m22_;
	}

	public zenderiaMatrix3x3(ref UnityEngine.Quaternion q) : this() { FromQuaternion(ref q); }
	public zenderiaMatrix3x3(float z, float x, float y) : this() { FromZXY(z, x, y); }

	public void Identity() {
		m00 = 1.0f;	m01 = 0.0f;	m02 = 0.0f;

		m10 = 0.0f;	m11 = 1.0f;	m12 = 0.0f;

		m20 = 0.0f;	m21 = 0.0f; m22 = 1.0f;
	}

	/// <summary>
	/// Builds the transpose of the usual column-vector quaternion matrix; for example, m01 is
	/// 2(xy+zw) rather than 2(xy-zw). This matches the v*M convention used by GetRotate.
	/// </summary>
	public void FromQuaternion(ref UnityEngine.Quaternion q) {
		float xx = 2.0f * q.x * q.x;
		float xy = 2.0f * q.x * q.y;
		float xz = 2.0f * q.x * q.z;
		float xw = 2.0f * q.x * q.w;
		float yy = 2.0f * q.y * q.y;
		float yz = 2.0f * q.y * q.z;
		float yw = 2.0f * q.y * q.w;
		float zz = 2.0f * q.z * q.z;
		float zw = 2.0f * q.z * q.w;

		m00 = 1.0f - yy - zz;
		m01 = xy + zw;
		m02 = xz - yw;

		m10 = xy - zw;
		m11 = 1.0f - xx - zz;
		m12 = yz + xw;

		m20 = xz + yw;
		m21 = yz - xw;
		m22 = 1.0f - xx - yy;
	}

	public void FromAxisRad(ref UnityEngine.Vector3 axis, float rad) {
		UnityEngine.Quaternion q;
		zenderiaUtil.QuaternionInit(out q, ref axis, rad);
		FromQuaternion(ref q);
	}

	public void FromZXY(float z, float x, float y) {
		// If x and y are both within 1e-6 of zero, only the Z rotation is built, which skips four
		// trig calls.
		if(x > -1.0e-06f && x < 1.0e-06f && y > -1.0e-06f && y < 1.0e-06f) {
			FromZ(z);
		}
		else {
			float sinz, cosz;
			float sinx, cosx;
			float siny, cosy;

			sinz = UnityEngine.Mathf.Sin(z);
			cosz = UnityEngine.Mathf.Cos(z);
			sinx = UnityEngine.Mathf.Sin(x);
			cosx = UnityEngine.Mathf.Cos(x);
			siny = UnityEngine.Mathf.Sin(y);
			cosy = UnityEngine.Mathf.Cos(y);

			// Rows are the images of the axes under a Z, then X, then Y rotation in row-vector
			// form; if x = y = 0, this reduces to FromZ's matrix.
			m00 =  cosz * cosy + sinz * sinx * siny;
			m01 =  sinz * cosx;
			m02 =  cosz * -siny + sinz * sinx * cosy;

			m10 = -sinz * cosy + cosz * sinx * siny;
			m11 =  cosz * cosx;
			m12 = -sinz * -siny + cosz * sinx * cosy;

			m20 =  cosx * siny;
			m21 = -sinx;
			m22 =  cosx * cosy;
		}
	}

	public void FromZ(float z) {
		// Angles within 1e-6 of zero give an exact identity matrix instead of a sin/cos result.
		if(z > -1.0e-06f && z < 1.0e-06f) {
			Identity();
		}
		else {
			float sinz, cosz;

			sinz = UnityEngine.Mathf.Sin(z);
			cosz = UnityEngine.Mathf.Cos(z);
			m00 =  cosz;
			m01 =  sinz;
			m02 =  0.0f;

			m10 = -sinz;
			m11 =  cosz;
			m12 =  0.0f;

			m20 =  0.0f;
			m21 =  0.0f;
			m22 =  1.0f;
		}
	}

	/// <summary>
	/// Post-multiplies: this becomes this*N, where N is the matrix FromZXY would build. Each row is
	/// fully computed into temporaries before it is stored, because every new element of a row
	/// still needs that row's old values.
	/// </summary>
	public void RotateZXY(float z, float x, float y) {
		if(x > -1.0e-06f && x < 1.0e-06f && y > -1.0e-06f && y < 1.0e-06f) {
			RotateZ(z);
		}
		else {
			float sinz, cosz;
			float sinx, cosx;
			float siny, cosy;

			sinz = UnityEngine.Mathf.Sin(z);
			cosz = UnityEngine.Mathf.Cos(z);
			sinx = UnityEngine.Mathf.Sin(x);
			cosx = UnityEngine.Mathf.Cos(x);
			siny = UnityEngine.Mathf.Sin(y);
			cosy = UnityEngine.Mathf.Cos(y);
			float sxsy = sinx * siny;
			float sxcy = sinx * cosy;
			float n00 =  cosz * cosy + sinz * sxsy;
			float n01 =  sinz * cosx;
			float n02 =  cosz * -siny + sinz * sxcy;
			float n10 = -sinz * cosy + cosz * sxsy;
			float n11 =  cosz * cosx;
			float n12 = -sinz * -siny + cosz * sxcy;
			float n20 =  cosx * siny;
			float n21 = -sinx;
			float n22 =  cosx * cosy;

			float t00, t01, t02;
			float t10, t11, t12;
			float t20, t21, t22;

			t00 = m00 * n00 + m01 * n10 + m02 * n20;
			t01 = m00 * n01 + m01 * n11 + m02 * n21;
			t02 = m00 * n02 + m01 * n12 + m02 * n22;
			m00 = t00;		m01 = t01;		m02 = t02;

			t10 = m10 * n00 + m11 * n10 + m12 * n20;
			t11 = m10 * n01 + m11 * n11 + m12 * n21;
			t12 = m10 * n02 + m11 * n12 + m12 * n22;
			m10 = t10;		m11 = t11;		m12 = t12;

			t20 = m20 * n00 + m21 * n10 + m22 * n20;
			t21 = m20 * n01 + m21 * n11 + m22 * n21;
			t22 = m20 * n02 + m21 * n12 + m22 * n22;
			m20 = t20;		m21 = t21;		m22 = t22;
		}
	}

	public void RotateZ(float z) {
		// A near-zero angle leaves the matrix unchanged.
		if(z > -1.0e-06f && z < 1.0e-06f) return;

		float cosz, sinz, nsinz;
		float t00, t01, t10, t11, t20, t21;

		cosz  =  UnityEngine.Mathf.Cos(z);
		sinz  =  UnityEngine.Mathf.Sin(z);
		nsinz = -sinz;

		// Multiplies by the Z rotation on the right, which changes only columns 0 and 1; column 2
		// is left as it is.
		t00 = m00 * cosz  + m01 * nsinz;
		t01 = m00 * sinz  + m01 * cosz;
		m00 = t00;		m01 = t01;

		t10 = m10 * cosz  + m11 * nsinz;
		t11 = m10 * sinz  + m11 * cosz;
		m10 = t10;		m11 = t11;

		t20 = m20 * cosz  + m21 * nsinz;
		t21 = m20 * sinz  + m21 * cosz;
		m20 = t20;		m21 = t21;
	}

	/// <summary>
	/// Sets this to this*m, one row at a time; the temporaries keep each old row intact until all
	/// three of its new elements are known.
	/// </summary>
	public void Rotate(ref zenderiaMatrix3x3 m) {
		float t00, t01, t02;

		t00 = m00 * m.m00 + m01 * m.m10 + m02 * m.m20;
		t01 = m00 * m.m01 + m01 * m.m11 + m02 * m.m21;
		t02 = m00 * m.m02 + m01 * m.m12 + m02 * m.m22;
		m00 = t00;		m01 = t01;		m02 = t02;

		t00 = m10 * m.m00 + m11 * m.m10 + m12 * m.m20;
		t01 = m10 * m.m01 + m11 * m.m11 + m12 * m.m21;
		t02 = m10 * m.m02 + m11 * m.m12 + m12 * m.m22;
		m10 = t00;		m11 = t01;		m12 = t02;

		t00 = m20 * m.m00 + m21 * m.m10 + m22 * m.m20;
		t01 = m20 * m.m01 + m21 * m.m11 + m22 * m.m21;
		t02 = m20 * m.m02 + m21 * m.m12 + m22 * m.m22;
		m20 = t00;		m21 = t01;		m22 = t02;
	}

	/// <summary>
	/// Scales row i by component i, which equals diag(scale)*M, so in v*M form the vector is scaled
	/// before it is rotated.
	/// </summary>
	public void Scaling(ref UnityEngine.Vector3 scale) {
		m00 *= scale.x;		m01 *= scale.x;		m02 *= scale.x;

		m10 *= scale.y;		m11 *= scale.y;		m12 *= scale.y;

		m20 *= scale.z;		m21 *= scale.z;		m22 *= scale.z;
	}

	/// <summary>
	/// Computes vec*M. The fast paths expect a pure rotation, where an exact 1 on the diagonal
	/// means that axis maps to itself; they then read only the other elements. The temporaries hold
	/// the new x and y until z is computed from the old ones, so out_vec and vec may be the same
	/// variable.
	/// </summary>
	public void GetRotate(out UnityEngine.Vector3 out_vec, ref UnityEngine.Vector3 vec) {
		if(m00 == 1.0f) {
			if(m11 == 1.0f) {
				out_vec.x = vec.x;
				out_vec.y = vec.y;
				out_vec.z = vec.z;
			}
			else {
				float tv1;
				out_vec.x = vec.x;
				tv1 = vec.y * m11 + vec.z * m21;
				out_vec.z = vec.y * m12 + vec.z * m22;

				out_vec.y = tv1;
			}
		}
		else if(m11 == 1.0f) {
			float tv0;
			out_vec.y = vec.y;
			tv0 = vec.x * m00 + vec.z * m20;
			out_vec.z = vec.x * m02 + vec.z * m22;

			out_vec.x = tv0;
		}
		else if(m22 == 1.0f) {
			float tv0, tv1;
			out_vec.z = vec.z;
			tv0 = vec.x * m00 + vec.y * m10;
			tv1 = vec.x * m01 + vec.y * m11;

			out_vec.x = tv0;
			out_vec.y = tv1;
		}
		else {
			float tv0, tv1;
			tv0 = vec.x * m00 + vec.y * m10 + vec.z * m20;
			tv1 = vec.x * m01 + vec.y * m11 + vec.z * m21;
			out_vec.z = vec.x * m02 + vec.y * m12 + vec.z * m22;

			out_vec.x = tv0;
			out_vec.y = tv1;
		}
	}

	/// <summary>
	/// Same as the ref overload, but takes the components as separate values.
	/// </summary>
	public void GetRotate(out UnityEngine.Vector3 out_vec, float x, float y, float z) {
		if(m00 == 1.0f) {
			if(m11 == 1.0f) {
				out_vec.x = x;
				out_vec.y = y;
				out_vec.z = z;
			}
			else {
				float tv1;
				out_vec.x = x;
				tv1 = y * m11 + z * m21;
				out_vec.z = y * m12 + z * m22;

				out_vec.y = tv1;
			}
		}
		else if(m11 == 1.0f) {
			float tv0;
			out_vec.y = y;
			tv0 = x * m00 + z * m20;
			out_vec.z = x * m02 + z * m22;

			out_vec.x = tv0;
		}
		else if(m22 == 1.0f) {
			float tv0, tv1;
			out_vec.z = z;
			tv0 = x * m00 + y * m10;
			tv1 = x * m01 + y * m11;

			out_vec.x = tv0;
			out_vec.y = tv1;
		}
		else {
			float tv0, tv1;
			tv0 = x * m00 + y * m10 + z * m20;
			tv1 = x * m01 + y * m11 + z * m21;
			out_vec.z = x * m02 + y * m12 + z * m22;

			out_vec.x = tv0;
			out_vec.y = tv1;
		}
	}
	/// <summary>
	/// These return rows 0, 1 and 2, the transformed X, Y and Z axes.
	/// </summary>
	public void Right(out UnityEngine.Vector3 vec) {
		vec.x = m00;
		vec.y = m01;
		vec.z = m02;
	}

	public void Up(out UnityEngine.Vector3 vec) {
		vec.x = m10;
		vec.y = m11;
		vec.z = m12;
	}

	public void Forward(out UnityEngine.Vector3 vec) {
		vec.x = m20;
		vec.y = m21;
		vec.z = m22;
	}
}

////////////////////////////////////////
public abstract class zenderiaFXParticleForceBase {
	/// <summary>
	/// Passed by reference to each Apply, which changes pos and can set is_delete to ask for
	/// removal; frame is the elapsed frame count the force formulas use.
	/// </summary>
	public class ApplyParam {
		public UnityEngine.Vector3 pos;
		public UnityEngine.Vector3 base_pos;
		public zenderiaMatrix3x3  mtx;
		public UnityEngine.Vector3 scale;
		public float frame;
		public bool is_delete;
	}

	public enum FLAG {
		ENABLE		= 1 << 0,
		ENABLE_MTX	= 1 << 1,
	}

	private enum TYPE {
		SPEED	= 0,
		ACCEL,
		SHAKE,
		SCREW,
		ABSORB,
		MAX_TYPE,
	}

	public struct UpdateParam {
		public UnityEngine.Vector3 pos;
		public UnityEngine.Quaternion rot;
		public UnityEngine.Vector3 scale;
		public UnityEngine.Vector3 fx_pos;
	}

	protected uint				m_flags;
	protected float				m_start_frame;
	protected float				m_end_frame;
	protected UnityEngine.Vector3		m_data;
	protected UnityEngine.Vector3		m_param;

	/// <summary>
	/// Stream layout: the ints are type, start frame, end frame and flags, followed by subclass
	/// ints; the floats are data x, y and z, followed by subclass floats. An unknown type returns
	/// null before anything else is read.
	/// </summary>
	public static zenderiaFXParticleForceBase Create(zenderiaMemReader r) {
		int[] ia = r.popIntArray();
		float[] fa = r.popFloatArray();
		int ii = 0, fi = 0;
		zenderiaFXParticleForceBase force = null;

		switch((TYPE)ia[ii++]) {
		case TYPE.SPEED: force = new zenderiaFXSpeedForce(); break;
		case TYPE.ACCEL: force = new zenderiaFXAccelForce(); break;
		case TYPE.SHAKE: force = new zenderiaFXShakeForce(); break;
		case TYPE.SCREW: force = new zenderiaFXScrewForce(); break;
		case TYPE.ABSORB: force = new zenderiaFXAbsorbForce(); break;
		}
		if(force == null) return null;

		force.Init(ia, fa, ref ii, ref fi);

		return force;
	}

	public float GetStartFrame() { return m_start_frame; }
	public float GetEndFrame() { return m_end_frame; }
	public void SetFlags(uint flags, uint mask) {
		// Replaces only the bits selected by mask; for example, m_flags 3, flags 0 and mask
		// ENABLE_MTX give 1.
		m_flags = (m_flags & ~mask) | ((flags) & mask);
	}
	public uint GetFlags() { return m_flags; }

	/// <summary>
	/// Advances ii and fi, so a subclass that calls this first can keep reading its own values at
	/// the right positions.
	/// </summary>
	protected virtual void Init(int[] ia, float[] fa, ref int ii, ref int fi) {
		m_start_frame	= ia[ii++];
		m_end_frame		= ia[ii++];
		m_flags			= (uint)ia[ii++];
		m_data.x		= fa[fi++];
		m_data.y		= fa[fi++];
		m_data.z		= fa[fi++];
	}

	public virtual void Update(ref UpdateParam up) {
	}

	public virtual void Apply(ApplyParam ap) {
		// With ENABLE_MTX set, m_data is rotated by ap.mtx and then scaled per axis; otherwise it
		// is used as it is. The speed, accel and shake forces build m_param this way on each call.
		if((m_flags & (uint)FLAG.ENABLE_MTX) != 0) {
			ap.mtx.GetRotate(out m_param, ref m_data);
			m_param.x *= ap.scale.x;
			m_param.y *= ap.scale.y;
			m_param.z *= ap.scale.z;
		}
		else {
			m_param = m_data;
		}
	}
}

////////////////////////////////////////
// 速度
////////////////////////////////////////
class zenderiaFXSpeedForce : zenderiaFXParticleForceBase {
	protected override void Init(int[] ia, float[] fa, ref int ii, ref int fi) {
		base.Init(ia, fa, ref ii, ref fi);
	}
	public override void Apply(ApplyParam ap) {
		base.Apply(ap);
		ap.pos.x += m_param.x * ap.frame;
		ap.pos.y += m_param.y * ap.frame;
		ap.pos.z += m_param.z * ap.frame;
	}
}

////////////////////////////////////////
// 加速度
////////////////////////////////////////
class zenderiaFXAccelForce : zenderiaFXParticleForceBase {
	protected override void Init(int[] ia, float[] fa, ref int ii, ref int fi) {
		base.Init(ia, fa, ref ii, ref fi);
	}
	public override void Apply(ApplyParam ap) {
		base.Apply(ap);
		// t = frame*(frame+1)/2, the sum 1+2+...+frame, so the offset matches adding m_param once
		// per frame with a growing step; frame 4 gives 2*5 = 10.
		float t = ap.frame * 0.5f;
		t = t * (ap.frame + 1.0f);
		float tx = m_param.x * t;
		float ty = m_param.y * t;
		float tz = m_param.z * t;
		ap.pos.x += tx;
		ap.pos.y += ty;
		ap.pos.z += tz;
	}
}

////////////////////////////////////////
// 振動
////////////////////////////////////////
class zenderiaFXShakeForce : zenderiaFXParticleForceBase {
	float m_speed;
	protected override void Init(int[] ia, float[] fa, ref int ii, ref int fi) {
		base.Init(ia, fa, ref ii, ref fi);
		m_speed = fa[fi++];
	}
	public override void Apply(ApplyParam ap) {
		base.Apply(ap);
		// frame*m_speed is fed straight to zenderiaSinCos.Sin, so m_speed is in whatever angle
		// unit that function takes.
		float t = zenderiaSinCos.Sin(ap.frame * m_speed);
		// The offset swings along m_param, with amplitude |m_param|, and it is zero at frame 0.
		float tx = m_param.x * t;
		float ty = m_param.y * t;
		float tz = m_param.z * t;
		ap.pos.x += tx;
		ap.pos.y += ty;
		ap.pos.z += tz;
	}
}

////////////////////////////////////////
// 螺旋
////////////////////////////////////////
class zenderiaFXScrewForce : zenderiaFXParticleForceBase {
	float m_speed;
	float m_accel;
	UnityEngine.Vector3 m_axis;				// 回転軸
	UnityEngine.Vector3 m_base_pos;			// 中心位置
	/// <summary>
	/// Here m_data holds Z, X and Y angles rather than a vector, and the rotation axis is the
	/// Forward row of the matrix they build.
	/// </summary>
	protected override void Init(int[] ia, float[] fa, ref int ii, ref int fi) {
		base.Init(ia, fa, ref ii, ref fi);
		m_speed = fa[fi++];
		m_accel = fa[fi++];

		zenderiaMatrix3x3 mtx = new zenderiaMatrix3x3();
		mtx.FromZXY(m_data.z, m_data.x, m_data.y);
		mtx.Forward(out m_axis);
	}
	public override void Update(ref UpdateParam up) {
		m_base_pos = up.pos;		// updateの親に追従する
	}
	/// <summary>
	/// Does not call base.Apply. With ENABLE_MTX set, the axis is rotated by ap.mtx without scaling
	/// and the centre comes from Update; otherwise the unrotated axis and ap.base_pos are used.
	/// </summary>
	public override void Apply(ApplyParam ap) {
		UnityEngine.Vector3 base_pos;
		if((m_flags & (uint)FLAG.ENABLE_MTX) != 0) {
			ap.mtx.GetRotate(out m_param, ref m_axis);
			base_pos = m_base_pos;

		}
		else {
			m_param = m_axis;
			base_pos = ap.base_pos;
		}

		// Angle = speed*frame + accel*frame*(frame+1)/2; for example, speed 0.1, accel 0.02 and
		// frame 4 give 0.4 + 0.02*10 = 0.6.
		float t = m_accel * ap.frame * 0.5f;

		UnityEngine.Quaternion q;
		zenderiaUtil.QuaternionInit(out q, ref m_param, m_speed*ap.frame + t*(ap.frame+1.0f));

		// Rotates the offset from the centre and adds only the change, which is the same as
		// placing pos at centre + rotated offset.
		UnityEngine.Vector3 work0 = new UnityEngine.Vector3(ap.pos.x - base_pos.x,
															ap.pos.y - base_pos.y,
															ap.pos.z - base_pos.z);
		UnityEngine.Vector3 work1;
		zenderiaUtil.QuaternionRotate(out work1, ref work0, ref q);
		work1 = work1 - work0;
		ap.pos = ap.pos + work1;
	}
}

////////////////////////////////////////
// 中心に吸い込まれる
////////////////////////////////////////
class zenderiaFXAbsorbForce : zenderiaFXParticleForceBase {
	float m_speed;
	float m_accel;

	float m_work_speed;
	float m_work_accel;

	protected override void Init(int[] ia, float[] fa, ref int ii, ref int fi) {
		base.Init(ia, fa, ref ii, ref fi);
		m_speed = fa[fi++];
		m_accel = fa[fi++];
	}

	/// <summary>
	/// Works out the target point once per update: m_data is rotated by the parent rotation and
	/// scaled per axis. With ENABLE_MTX set, the target is placed relative to up.pos and both
	/// speeds are multiplied by the mean scale, so scale (1,2,3) gives 2. Otherwise the target is
	/// placed relative to fx_pos.
	/// </summary>
	public override void Update(ref UpdateParam up) {
		m_param = up.rot * m_data;
		m_param.x *= up.scale.x;
		m_param.y *= up.scale.y;
		m_param.z *= up.scale.z;

		m_work_speed = m_speed;
		m_work_accel = m_accel;

		if((m_flags & (uint)FLAG.ENABLE_MTX) != 0) {
			m_param = m_param + up.pos;

			float t = (up.scale.x + up.scale.y + up.scale.z) * (1.0f/3.0f);
			m_work_speed *= t;
			m_work_accel *= t;
		}
		else {
			m_param += up.fx_pos;
		}
	}
	/// <summary>
	/// Uses the target and speeds left by Update, and does not call base.Apply.
	/// </summary>
	public override void Apply(ApplyParam ap) {
		UnityEngine.Vector3 work0;
		float len;

		work0 = m_param;
		work0 -= ap.pos;
		len = work0.sqrMagnitude;
		// A point already on the target (squared distance below float.Epsilon) is snapped to it
		// and marked for deletion, which also avoids dividing by zero when normalizing.
		if(len < float.Epsilon) {
			ap.pos = m_param;
			ap.is_delete = true;
		}
		else {
			work0 *= 1.0f / UnityEngine.Mathf.Sqrt(len);

			// Distance travelled = speed*frame + accel*frame*(frame+1)/2 along the unit direction
			// to the target.
			float t = m_work_accel * ap.frame * 0.5f;
			float st = t * (ap.frame+1.0f);
			float d = m_work_speed;
			float vx = work0.x * d;
			float vy = work0.y * d;
			float vz = work0.z * d;

			UnityEngine.Vector3 ans = new UnityEngine.Vector3(vx*ap.frame + work0.x*st,
															  vy*ap.frame + work0.y*st,
															  vz*ap.frame + work0.z*st);
			// Compares squared lengths: if the travel would pass the target, the point snaps onto
			// it and is deleted. For example, speed 1, accel 0, frame 3 and distance 2 give 9 > 4.
			if(len < ans.sqrMagnitude) {
				ap.pos = m_param;
				ap.is_delete = true;
			}
			else {
				ap.pos += ans;
			}
		}
	}
}
}
