/*
 * Applies effect parameters to a zenderiaFXPlug: its local position, rotation, scale or color.
 * Fixed variants compute one value, randomized per key by plug.rand when ranges are given, and
 * apply it once in Init, or in InitDown for color. Linear variants build their key table in Init
 * and, on each Update, interpolate it at a life ratio from 0 to 1. Init must run before Update
 * because Update reads the key table Init fills in.
 */
using UnityEngine;

namespace weltador
{
	/// <summary>
	/// <para>[T]の時は処理前にOFFLOADで1回行うようにする。</para>
	/// </summary>
	public abstract class zenderiaFXWork
	{
		/// <summary>
		/// Flat component array: three floats per key for position, rotation and scale, four for
		/// color.
		/// </summary>
		protected float[] m_values;
		/// <summary>
		/// Ranges parallel to m_values, or null for no randomness.
		/// </summary>
		protected float[] m_rands;
		/// <summary>
		/// Initializes a new instance of the <see cref="weltador.zenderiaFXWork"/> class.
		/// </summary>
		/// <param name="values">Values.</param>
		/// <param name="rands">値±を付与するか。渡された場合は100%デフォルト保持値に1次元avgのでランダムが付与される。</param>
		public zenderiaFXWork(float[] values, float[] rands)
		{
			m_values = values;
			m_rands = rands;
		}
		public virtual void InitDown(zenderiaFXPlug plug) { }
		public virtual void Init(zenderiaFXPlug plug) { }
		/// <summary>
		/// Update the specified ratio. [T]を無視する
		/// </summary>
		/// <param name="ratio">Ratio.寿命の何%1が最大0.5が中間0.（ループは存在しないので）</param>
		public virtual void Update(zenderiaFXPlug plug, float ratio) { }
	};
	/// <summary>
	/// [T]
	/// </summary>
	public class zenderiaFXWorkFixPos : zenderiaFXWork
	{
		private Vector3 m_value = new Vector3();
		/// <summary>
		/// constructor
		/// </summary>
		/// <param name="values">Values.位置</param>
		/// <param name="rands">Rands.スケールランダム</param>
		public zenderiaFXWorkFixPos(float[] values, float[] rands) : base(values, rands) { }
		/// <summary>
		/// Each component gets its own draw, so x, y and z vary independently.
		/// </summary>
		public override void Init(zenderiaFXPlug plug)
		{
			if (null == m_rands) {
				m_value.Set(m_values[0], m_values[1], m_values[2]);
			} else {
				m_value.Set(m_values[0] + plug.rand.GetFloatSymmetry(m_rands[0]), m_values[1] + plug.rand.GetFloatSymmetry(m_rands[1]), m_values[2] + plug.rand.GetFloatSymmetry(m_rands[2]));
			}
			plug.transform.localPosition = m_value;
		}
	};
	/// <summary>
	/// [T]
	/// </summary>
	public class zenderiaFXWorkFixRot : zenderiaFXWork
	{
		private Quaternion m_value = new Quaternion();
		/// <summary>
		/// Initializes a new instance of the <see cref="weltador.zenderiaFXWorkFixRot"/> class.
		/// </summary>
		/// <param name="values">回転、内部でQuaternion化するのをさけたいのでeuler向きがないかV4が良いか</param>
		/// <param name="rands">回転ランダム.</param>
		public zenderiaFXWorkFixRot(float[] values, float[] rands) : base(values, rands) { }
		/// <summary>
		/// Values are x, y, z angles passed to QuaternionZXY as z, x, y; the result goes through
		/// plug.SetWorkRot rather than the transform directly.
		/// </summary>
		public override void Init(zenderiaFXPlug plug)
		{
			if (null == m_rands) {
				zenderiaUtil.QuaternionZXY(out m_value, m_values[2], m_values[0], m_values[1]);
			} else {
				zenderiaUtil.QuaternionZXY(out m_value, m_values[2] + plug.rand.GetFloatSymmetry(m_rands[2]), m_values[0] + plug.rand.GetFloatSymmetry(m_rands[0]), m_values[1] + plug.rand.GetFloatSymmetry(m_rands[1]));
			}
			plug.SetWorkRot(ref m_value);
		}
	};
	/// <summary>
	/// [T]
	/// </summary>
	public class zenderiaFXWorkFixScale : zenderiaFXWork
	{
		private Vector3 m_value = new Vector3();
		/// <summary>
		/// constructor
		/// </summary>
		/// <param name="values">Values.スケール</param>
		/// <param name="rands">Rands.スケールランダム</param>
		public zenderiaFXWorkFixScale(float[] values, float[] rands) : base(values, rands) { }
		/// <summary>
		/// Same scheme as the fixed position, written to localScale instead.
		/// </summary>
		public override void Init(zenderiaFXPlug plug)
		{
			if (null == m_rands) {
				m_value.Set(m_values[0], m_values[1], m_values[2]);
			} else {
				m_value.Set(m_values[0] + plug.rand.GetFloatSymmetry(m_rands[0]), m_values[1] + plug.rand.GetFloatSymmetry(m_rands[1]), m_values[2] + plug.rand.GetFloatSymmetry(m_rands[2]));
			}
			plug.transform.localScale = m_value;
		}
	};
	/// <summary>
	/// [T]
	/// </summary>
	public class zenderiaFXWorkFixColor : zenderiaFXWork
	{
		private Color m_value = new Color();
		/// <summary>
		/// constructor。ライフ開始前にOFFLOADされている必要がある。
		/// </summary>
		/// <param name="values">Values.カラー</param>
		public zenderiaFXWorkFixColor(float[] values) : base(values, null) { }
		/// <summary>
		/// Copies r, g, b, a straight from the values, with no randomness.
		/// </summary>
		public override void InitDown(zenderiaFXPlug plug)
		{
			m_value.r = m_values[0];
			m_value.g = m_values[1];
			m_value.b = m_values[2];
			m_value.a = m_values[3];
			plug.color = m_value;
		}
	};
	/// <summary>
	/// linear
	/// </summary>
	public class zenderiaFXWorkLinear : zenderiaFXWork
	{
		/// <summary>
		/// Ascending key times; m_values holds one key of three or four floats per entry.
		/// </summary>
		protected float[] m_ratios;
		/// <summary>
		/// Keys actually interpolated: m_values itself, or a randomized copy made in Init; null
		/// until Init runs.
		/// </summary>
		protected float[] m_keys = null;
		public zenderiaFXWorkLinear(float[] ratios, float[] values, float[] rands) : base(values, rands)
		{
			m_ratios = ratios;
		}
		/// <summary>
		/// Clamps to the first key at or before the first time and to the last key at or after the
		/// last time, and otherwise interpolates linearly inside the segment that contains ratio.
		/// </summary>
		protected void GetValue3(out float x, out float y, out float z, float ratio)
		{
			if (ratio <= m_ratios[0]) {
				x = m_keys[0]; y = m_keys[1]; z = m_keys[2];
			} else {
				int num = m_ratios.Length;
				int key_num = m_values.Length;
				if (ratio >= m_ratios[num - 1]) {
					x = m_keys[key_num - 3]; y = m_keys[key_num - 2]; z = m_keys[key_num - 1];
				} else {
					// Only segments between adjacent times are searched; the clamps above
					// guarantee one of them contains ratio.
					num--;
					int i = 0;
					for (; i < num; i++) {
						if (ratio >= m_ratios[i] && ratio < m_ratios[i + 1]) {
							break;
						}
					}
					// With times 0, 0.5, 1 and ratio 0.75: segment 1, local 0.5, so keys at
					// indices 3 to 5 and 6 to 8 are blended halfway.
					ratio = (ratio - m_ratios[i]) / (m_ratios[i + 1] - m_ratios[i]);
					i *= 3;
					x = (m_keys[i + 3] - m_keys[i]) * ratio + m_keys[i];
					y = (m_keys[i + 4] - m_keys[i + 1]) * ratio + m_keys[i + 1];
					z = (m_keys[i + 5] - m_keys[i + 2]) * ratio + m_keys[i + 2];
				}
			}
		}
		/// <summary>
		/// Same search as GetValue3 with four floats per key, so the segment index is multiplied by
		/// 4.
		/// </summary>
		protected void GetValue4(out float x, out float y, out float z, out float w, float ratio)
		{
			if (ratio <= m_ratios[0]) {
				x = m_keys[0]; y = m_keys[1]; z = m_keys[2]; w = m_keys[3];
			} else {
				int num = m_ratios.Length;
				int key_num = m_values.Length;
				if (ratio >= m_ratios[num - 1]) {
					x = m_keys[key_num - 4]; y = m_keys[key_num - 3]; z = m_keys[key_num - 2]; w = m_keys[key_num - 1];
				} else {
					num--;
					int i = 0;
					for (; i < num; i++) {
						if (ratio >= m_ratios[i] && ratio < m_ratios[i + 1]) {
							break;
						}
					}
					ratio = (ratio - m_ratios[i]) / (m_ratios[i + 1] - m_ratios[i]);
					i <<= 2;
					x = (m_keys[i + 4] - m_keys[i]) * ratio + m_keys[i];
					y = (m_keys[i + 5] - m_keys[i + 1]) * ratio + m_keys[i + 1];
					z = (m_keys[i + 6] - m_keys[i + 2]) * ratio + m_keys[i + 2];
					w = (m_keys[i + 7] - m_keys[i + 3]) * ratio + m_keys[i + 3];
				}
			}
		}
		/// <summary>
		/// Without ranges the keys share m_values itself; with ranges each Init builds a new array
		/// with one draw per component, so every call varies.
		/// </summary>
		public override void Init(zenderiaFXPlug plug)
		{
			if (null != m_values) {
				if (null == m_rands) {
					m_keys = m_values;
				} else {
					int sz = m_values.Length;
					m_keys = new float[sz];
					// Steps three components per key, matching the position, rotation and scale
					// layout.
					for (int i = 0; i < sz; i += 3) {
						m_keys[i] = m_values[i] + plug.rand.GetFloatSymmetry(m_rands[i]);
						m_keys[i + 1] = m_values[i + 1] + plug.rand.GetFloatSymmetry(m_rands[i + 1]);
						m_keys[i + 2] = m_values[i + 2] + plug.rand.GetFloatSymmetry(m_rands[i + 2]);
					}
				}
			}
		}
	};
	public class zenderiaFXWorkLinearPos : zenderiaFXWorkLinear
	{
		private Vector3 m_value = new Vector3();
		public zenderiaFXWorkLinearPos(float[] ratios, float[] values, float[] rands) : base(ratios, values, rands) { }
		/// <summary>
		/// Recomputed every Update and written straight to localPosition.
		/// </summary>
		public override void Update(zenderiaFXPlug plug, float ratio)
		{
			GetValue3(out m_value.x, out m_value.y, out m_value.z, ratio);
			plug.transform.localPosition = m_value;
		}
	};
	public class zenderiaFXWorkLinearRot : zenderiaFXWorkLinear
	{
		private Vector3 m_value_v = new Vector3();
		private Quaternion m_value_q = new Quaternion();
		public zenderiaFXWorkLinearRot(float[] ratios, float[] values, float[] rands) : base(ratios, values, rands) { }
		public override void Update(zenderiaFXPlug plug, float ratio)
		{
			GetValue3(out m_value_v.x, out m_value_v.y, out m_value_v.z, ratio);
			// Angles are interpolated first and turned into a quaternion afterwards, so rotation
			// blends per axis, not spherically.
			zenderiaUtil.QuaternionZXY(out m_value_q, m_value_v.z, m_value_v.x, m_value_v.y);
			plug.SetWorkRot(ref m_value_q);
		}
	};
	public class zenderiaFXWorkLinearScale : zenderiaFXWorkLinear
	{
		private Vector3 m_value = new Vector3();
		public zenderiaFXWorkLinearScale(float[] ratios, float[] values, float[] rands) : base(ratios, values, rands) { }
		public override void Update(zenderiaFXPlug plug, float ratio)
		{
			GetValue3(out m_value.x, out m_value.y, out m_value.z, ratio);
			plug.transform.localScale = m_value;
		}
	};
	public class zenderiaFXWorkLinearColor : zenderiaFXWorkLinear
	{
		private Color m_value = new Color();
		public zenderiaFXWorkLinearColor(float[] ratios, float[] values) : base(ratios, values, null) { }
		/// <summary>
		/// Color uses the raw values and no randomness, because the base Init's loop steps three
		/// components per key.
		/// </summary>
		public override void Init(zenderiaFXPlug plug)
		{
			m_keys = m_values;// 特殊。
		}
		/// <summary>
		/// Interpolates four components per key and writes the result to plug.color.
		/// </summary>
		public override void Update(zenderiaFXPlug plug, float ratio)
		{
			GetValue4(out m_value.r, out m_value.g, out m_value.b, out m_value.a, ratio);
			plug.color = m_value;// 特殊。
		}
	};
}
