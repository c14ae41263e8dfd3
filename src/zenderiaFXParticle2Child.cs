/*
 * Holds the settings that spawn child effects from a 2D particle, and the per-child working data
 * built from them. A param is either read from a zenderiaMemReader or built directly. A work
 * object wraps a param, turns its Euler rotation into a quaternion once in Init, and keeps the
 * child object and the parent. The plug class holds transform, visibility and color values with
 * neutral defaults.
 */
namespace weltador {
// ---------------------------------------------------------
/*!	@brief	２DParticleの子供パーティクルパラム
*/
// ---------------------------------------------------------
public class zenderiaFXParticle2ChildParam {
	public enum FLAG {
		EXTEND_COLOR	=  1,	//!<	親の色を継承
		EXTEND_ALPHA	=  2,	//!<	親のアルファを継承
		EXTEND_ROT		=  4,	//!<	親の回転を継承
		EXTEND_SCALE	=  8,	//!<	親の拡縮値を継承
		DELETE_WITH_PARENT = 16,//!<	親のライフ終了時に消えるか
	}

	/// <summary>
	/// Bitwise OR of FLAG values, so several inheritances can be set together; for example 1|8 = 9
	/// inherits both color and scale.
	/// </summary>
	public uint			flags;	// FLAG
	public UnityEngine.Vector3	rot;
	public float		start;	// 生成開始フレーム
	public float		end;	// 生成終了フレーム
	public float		frame;	// 生成フレーム間隔

	/// <summary>
	/// The read order must match the stream: one uint, then six floats (rot x, y and z, then start,
	/// end and frame).
	/// </summary>
	public zenderiaFXParticle2ChildParam(zenderiaMemReader r) {
		flags = r.popUInt();
		rot.x = r.popFloat();
		rot.y = r.popFloat();
		rot.z = r.popFloat();
		start = r.popFloat();
		end   = r.popFloat();
		frame = r.popFloat();
	}

	public zenderiaFXParticle2ChildParam(uint flags_, float rot_x, float rot_y, float rot_z, float start_, float end_, float frame_) {
		flags = flags_;
		rot.x = rot_x;
		rot.y = rot_y;
		rot.z = rot_z;
		start = start_;
		end = end_;
		frame = frame_;
	}

	public zenderiaFXParticle2ChildParam(uint flags_, float start_, float end_, float frame_) {
		flags = flags_;
		rot.x = 0.0f;
		rot.y = 0.0f;
		rot.z = 0.0f;
		start = start_;
		end = end_;
		frame = frame_;
	}
}

// ---------------------------------------------------------
/*!	@brief	子供パーティクル
*/
// ---------------------------------------------------------
public class zenderiaFXParticle2ChildWork {
	public zenderiaFXParticle2ChildParam	param;		//!< 所有権はユーザ
	public zenderiaFXObject			sample; 		//!< この子供fxobject
	public zenderiaFXParticle2Base	root;	//!< 親

	public UnityEngine.Quaternion rot;
	public bool			is_rot_identity;

	/// <summary>
	/// Builds its own param from the stream and leaves sample null.
	/// </summary>
	public zenderiaFXParticle2ChildWork(zenderiaMemReader r, zenderiaFXParticle2Base root_) {
		Init(new zenderiaFXParticle2ChildParam(r), null, root_);
	}

	public zenderiaFXParticle2ChildWork(zenderiaFXParticle2ChildParam param_, zenderiaFXObject sample_, zenderiaFXParticle2Base root_) {
		Init(param_, sample_, root_);
	}

	public void Init(zenderiaFXParticle2ChildParam param_, zenderiaFXObject sample_, zenderiaFXParticle2Base root_) {
		param = param_;
		sample = sample_;
		root = root_;

		// Vector3.Equals compares each component exactly, so only an exactly zero rotation takes
		// the identity path, and is_rot_identity records which path was taken.
		if(param.rot.Equals(UnityEngine.Vector3.zero)) {
			is_rot_identity = true;
			rot = UnityEngine.Quaternion.identity;
		}
		else {
			is_rot_identity = false;
			// The angles are passed in z, x, y order.
			zenderiaUtil.QuaternionZXY(out rot, param.rot.z, param.rot.x, param.rot.y);
		}
	}
}


// ---------------------------------------------------------
/*!	@brief	２D子供パーティクルプラグ
*/
// ---------------------------------------------------------
public class zenderiaFXParticle2ChildPlug {
	public float				end;

	public UnityEngine.Vector3	pos			= UnityEngine.Vector3.zero;
	public UnityEngine.Quaternion rot		= UnityEngine.Quaternion.identity;
	public UnityEngine.Vector3	scale		= UnityEngine.Vector3.one;
	public bool					enable		= true;
	public UnityEngine.Color 	color		= UnityEngine.Color.white;
}
}
