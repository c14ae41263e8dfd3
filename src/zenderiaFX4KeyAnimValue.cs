/*
 * Evaluates animated effect values from up to four keyframes over a normalized time, with optional
 * per-key randomness. Param holds one serialized track, read field by field from a
 * zenderiaMemReader. Param.InitWork can bake the randomized keys into a WorkAccess buffer once,
 * and the WorkAccess overloads of GetValue then read them back. The zenderiaXorShift overloads
 * instead draw random numbers at every call. Each GetValue call first runs InitParam, which fixes
 * the key times and resets a cursor over the track data. Then one component after another is read
 * from that cursor and interpolated, so components must be read in the same order the data was
 * laid out or written.
 */
using UnityEngine;

namespace weltador
{
	/// <summary>
	/// <para>４つのkeyのlerpアニメーションで値取得するクラス</para>
	/// <para>参照側がrand_genのstateを書き換えていないと別の物を参照する可能性があるので注意。</para>
	/// </summary>
	internal class zenderiaFX4KeyAnimValue
	{
		/// <summary>
		/// One keyframe track: value_num components, each with key_num keys (1 to 4), plus the
		/// times and easing of the segments between keys.
		/// </summary>
		public class Param
		{
			public enum EASING_TYPE : byte
			{
				LINEAR = 0,
				STEP,	//命令と同じで補間値でカットオフ。
				POW2_IN,	//pow2ちっく
				POW2_OUT,	//so-pow2ちっく
			};
			/// <summary>
			/// Frames per cycle; when non-zero, InitParam derives the time from the frame count and
			/// ignores the caller's ratio.
			/// </summary>
			public uint loop = 0;	//ループ設定
			/// <summary>
			/// Without shared randomness, each component is key_num base keys followed by key_num
			/// random ranges. With shared randomness, all components' base keys come first, then
			/// one set of key_num ranges used by every component.
			/// </summary>
			public float[] datas = null;
			public byte value_num = 0;
			public byte key_num = 0;
			/// <summary>
			/// Non-zero enables randomness; rand_share makes one random draw per key apply to all
			/// components; rand_ratio switches from adding an offset to scaling by (1 - random).
			/// </summary>
			public byte rand = 0;	//random有効か
			public byte rand_share = 0;	//randomは共通か
			public byte rand_ratio = 0;
			/// <summary>
			/// Times of the second and third keys; the first key is at 0 and the last at 1.
			/// </summary>
			public float[] ratios = new float[2];
			/// <summary>
			/// Easing of each segment, indexed by the segment's start key, as EASING_TYPE values.
			/// </summary>
			public byte[] types = new byte[3];

			/// <summary>
			/// constructor
			/// </summary>
			public Param()
			{
			}
			public Param(zenderiaMemReader r)
			{
				Init(r);
			}
			/// <summary>
			/// Reads the binary record in this fixed order: loop, data length, two key times, three
			/// easing bytes, five count and flag bytes, then that many floats; reordering these
			/// reads would misalign everything after them.
			/// </summary>
			public void Init(zenderiaMemReader r)
			{
				loop = r.popUInt();
				uint LEN = r.popUInt();
				ratios[0] = r.popFloat(); ratios[1] = r.popFloat();
				types[0] = r.popByte(); types[1] = r.popByte(); types[2] = r.popByte();
				value_num = r.popByte(); key_num = r.popByte(); rand = r.popByte(); rand_share = r.popByte(); rand_ratio = r.popByte();
				datas = new float[LEN];
				for (uint i = 0; i < LEN; i++) {
					datas[i] = r.popFloat();
				}
			}
			/// <summary>
			/// Bakes one randomized copy of every key into wa in component-major, key-minor order,
			/// writing GetWorkCount() floats and advancing wa's cursor; it does nothing when
			/// randomness is off.
			/// </summary>
			public void InitWork(WorkAccess wa, zenderiaXorShift rand_gen)
			{
				if (0 == rand) {
					return;
				}
				int d = 0;
				// Per-component ranges sit right after that component's keys, so the data index
				// steps by two key sets per component.
				if (0 == rand_share) {
					if (0 == rand_ratio) {
						for (int i = 0; i < value_num; i++) {
							for (int j = 0; j < key_num; j++) {
								wa.Write(datas[d + j] + rand_gen.GetFloatSymmetry(datas[d + j + key_num]));
							}
							d += key_num + key_num;
						}
					} else {
						for (int i = 0; i < value_num; i++) {
							for (int j = 0; j < key_num; j++) {
								// Ratio mode scales the key down: with key 10 and range 0.2, the
								// result is 10 * (1 - GetFloat(0.2)).
								wa.Write(datas[d + j] * (1f - rand_gen.GetFloat(datas[d + j + key_num])));
							}
							d += key_num + key_num;
						}
					}
				} else {
					// The shared ranges start after all base keys; with value_num 3 and key_num 2
					// they are at indices 6 and 7.
					int off = d + key_num * value_num;
					// One draw per key, taken before the component loop, so every component gets
					// the same offset or scale at that key.
					float[] rand = new float[4];
					if (0 == rand_ratio) {
						for (int j = 0; j < key_num; j++) {
							rand[j] = rand_gen.GetFloatSymmetry(datas[off + j]);
						}
						for (int i = 0; i < value_num; i++) {
							for (int j = 0; j < key_num; j++) {
								wa.Write(datas[d + j] + rand[j]);
							}
							d += key_num;
						}
					} else {
						for (int j = 0; j < key_num; j++) {
							rand[j] = (1f - rand_gen.GetFloat(datas[off + j]));
						}
						for (int i = 0; i < value_num; i++) {
							for (int j = 0; j < key_num; j++) {
								wa.Write(datas[d + j] * rand[j]);
							}
							d += key_num;
						}
					}
				}
			}
			/// <summary>
			/// Number of floats InitWork writes and a per-particle buffer must hold; for example, 3
			/// components with 4 keys need 12, and 0 when randomness is off.
			/// </summary>
			public uint GetWorkCount()
			{
				if (0 == rand) {
					return 0;
				} else {
					return (uint)value_num * (uint)key_num;
				}
			}
			/// <summary>
			/// True only when every stored float, keys and ranges alike, is exactly 0; an empty
			/// array also counts as zero.
			/// </summary>
			public bool IsZero()
			{
				for (int i = 0, l = datas.Length; i < l; i++)
				{
					if (datas[i] != 0) {
						return false;
					}
				}
				return true;
			}
		};
		private Param m_param;
		private float m_ratio;
		private WorkAccess m_init_work;
		private WorkAccess m_rand_work;
		/// <summary>
		/// Keys of the component being evaluated, refilled from a cursor before each interpolation;
		/// four slots cover the largest key count.
		/// </summary>
		private float[] m_key_values = new float[4];	//UGUIだとhsv呼出でアドレス求め、keyで参照で最大4個呼出してる可能性がある（hueのrandは0基点0以下にマイナスが出来ないので汎用で乗せづらい
		private float[] m_key_times = new float[4];
		private byte[] m_key_types = new byte[3];
		/// <summary>
		/// The two keys bounding the current time; both point at the last key once time reaches the
		/// end.
		/// </summary>
		private int m_key_idx0, m_key_idx1;
		/// <summary>
		/// Local segment time after easing; -1 marks it as not yet computed for the current
		/// InitParam.
		/// </summary>
		private float m_key_ratio;

		/// <summary>
		/// Gets the value.
		/// ランダムの取得順序が変わると再現性がなくなるので、配分や共通情報は最初ににぶち込んでしまったほうがいいかもしれない。
		/// パーティクルごとのランダム情報をパーティクル配列共通ランダム情報を小分けに管理しちゃうと、
		/// パーティクルごとにランダムしない設定になった場合にランダムデータが凄まじいスパンで壊れていく。
		/// 共通ランダム配列を１つ容易して順番に使っていくのがどうやら正解みたいだ。
		/// </summary>
		/// <param name="out_">Out_.</param>
		/// <param name="param">Parameter.</param>
		/// <param name="ratio">Ratio.</param>
		public void GetValue(out float out_, Param param, float ratio, float frame, zenderiaXorShift rand_gen)
		{
			// A single key needs no interpolation: the value is datas[0], randomized with the
			// range at datas[1] when randomness is on.
			if (param.key_num == 1) {
				if (param.rand == 0) {
					out_ = param.datas[0];
				} else {
					float[] d = param.datas;
					float r = d[1];
					if (0 == param.rand_share) {
						if (0 == param.rand_ratio) {
							out_ = d[0] + rand_gen.GetFloatSymmetry(r);
						} else {
							out_ = d[0] * (1f - rand_gen.GetFloat(r));
						}
					} else {
						if (0 == param.rand_ratio) {
							out_ = d[0] + rand_gen.GetFloatSymmetry(r);
						} else {
							out_ = d[0] * (1f - rand_gen.GetFloat(r));
						}
					}
				}
				return;
			}
			// The keyed path reads the component's keys, and for unshared randomness its ranges
			// too, from the cursor InitParam sets at the start of datas.
			InitParam(param, ratio, frame, null);
			out_ = GetValue(rand_gen);
			// With shared randomness, the next key set after the last component holds the shared
			// ranges, so one more read interpolates the range for this time.
			if (0 != m_param.rand_share) {
				float r = GetValue(rand_gen);
				if (0 == m_param.rand_ratio) {
					out_ += rand_gen.GetFloatSymmetry(r);
				} else {
					out_ *= (1f - rand_gen.GetFloat(r));
				}
			}
		}
		public void GetValue(out Vector2 out_, Param param, float ratio, float frame, zenderiaXorShift rand_gen)
		{
			if (param.key_num == 1) {
				if (param.rand == 0) {
					out_.x = param.datas[0];
					out_.y = param.datas[1];
				} else {
					float[] d = param.datas;
					if (0 == param.rand_share) {
						if (0 == param.rand_ratio) {
							out_.x = d[0] + rand_gen.GetFloatSymmetry(d[1]);
							out_.y = d[2] + rand_gen.GetFloatSymmetry(d[3]);
						} else {
							out_.x = d[0] * (1f - rand_gen.GetFloat(d[1]));
							out_.y = d[2] * (1f - rand_gen.GetFloat(d[3]));
						}
					} else {
						// Shared single-key layout is x, y, then one range, so a single draw moves
						// or scales both components equally.
						float r = d[2];
						if (0 == param.rand_ratio) {
							r = rand_gen.GetFloatSymmetry(r);
							out_.x = d[0] + r;
							out_.y = d[1] + r;
						} else {
							r = (1f - rand_gen.GetFloat(r));
							out_.x = d[0] * r;
							out_.y = d[1] * r;
						}
					}
				}
				return;
			}
			InitParam(param, ratio, frame, null);
			out_.x = GetValue(rand_gen);
			out_.y = GetValue(rand_gen);
			if (0 != m_param.rand_share) {
				float r = GetValue(rand_gen);
				if (0 == m_param.rand_ratio) {
					r = rand_gen.GetFloatSymmetry(r);
					out_.x += r;
					out_.y += r;
				} else {
					out_ *= (1f - rand_gen.GetFloat(r));
				}
			}
		}
		public void GetValue(out Vector3 out_, Param param, float ratio, float frame, zenderiaXorShift rand_gen)
		{
			if (param.key_num == 1) {
				if (param.rand == 0) {
					out_.x = param.datas[0];
					out_.y = param.datas[1];
					out_.z = param.datas[2];
				} else {
					float[] d = param.datas;
					if (0 == param.rand_share) {
						if (0 == param.rand_ratio) {
							out_.x = d[0] + rand_gen.GetFloatSymmetry(d[1]);
							out_.y = d[2] + rand_gen.GetFloatSymmetry(d[3]);
							out_.z = d[4] + rand_gen.GetFloatSymmetry(d[5]);
						} else {
							out_.x = d[0] * (1f - rand_gen.GetFloat(d[1]));
							out_.y = d[2] * (1f - rand_gen.GetFloat(d[3]));
							out_.z = d[4] * (1f - rand_gen.GetFloat(d[5]));
						}
					} else {
						float r = d[3];
						if (0 == param.rand_ratio) {
							r = rand_gen.GetFloatSymmetry(r);
							out_.x = d[0] + r;
							out_.y = d[1] + r;
							out_.z = d[2] + r;
						} else {
							r = (1f - rand_gen.GetFloat(r));
							out_.x = d[0] * r;
							out_.y = d[1] * r;
							out_.z = d[2] * r;
						}
					}
				}
				return;
			}
			InitParam(param, ratio, frame, null);
			out_.x = GetValue(rand_gen);
			out_.y = GetValue(rand_gen);
			out_.z = GetValue(rand_gen);
			if (0 != m_param.rand_share) {
				float r = GetValue(rand_gen);
				if (0 == m_param.rand_ratio) {
					r = rand_gen.GetFloatSymmetry(r);
					out_.x += r;
					out_.y += r;
					out_.z += r;
				} else {
					out_ *= (1f - rand_gen.GetFloat(r));
				}
			}
		}
		/// <summary>
		/// out_ must hold at least value_num floats; values are written from index 0.
		/// </summary>
		public void GetValue(float[] out_, Param param, float ratio, float frame, zenderiaXorShift rand_gen)
		{
			int o = 0;
			if (param.key_num == 1) {
				float[] d = param.datas;
				if (param.rand == 0) {
					for (int i = 0; i < param.value_num; i++) {
						out_[o++] = d[i];
					}
				} else {
					if (0 == param.rand_share) {
						if (0 == param.rand_ratio) {
							for (int i = 0; i < param.value_num; i++) {
								out_[o++] = d[i<<1] + rand_gen.GetFloatSymmetry(d[(i<<1) + 1]);
							}
						} else {
							for (int i = 0; i < param.value_num; i++) {
								out_[o++] = d[i<<1] * (1f - rand_gen.GetFloat(d[(i<<1) + 1]));
							}
						}
					} else {
						// Shared single-key layout is the value_num values followed by one range
						// at index value_num.
						float r = d[param.value_num];
						if (0 == param.rand_ratio) {
							r = rand_gen.GetFloatSymmetry(r);
							for (int i = 0; i < param.value_num; i++) {
								out_[o++] = d[i] + r;
							}
						} else {
							r = (1f - rand_gen.GetFloat(r));
							for (int i = 0; i < param.value_num; i++) {
								out_[o++] = d[i] * r;
							}
						}
					}
				}
				return;
			}
			InitParam(param, ratio, frame, null);
			int ofs = 0;
			for (int i = 0; i < param.value_num; i++) {
				out_[o++] = GetValue(rand_gen);
			}
			if (0 != m_param.rand_share) {
				float r = GetValue(rand_gen);
				if (0 == m_param.rand_ratio) {
					r = rand_gen.GetFloatSymmetry(r);
					for (int i = 0; i < param.value_num; i++) {
						out_[ofs++] += r;
					}
				} else {
					r = (1f - rand_gen.GetFloat(r));
					for (int i = 0; i < param.value_num; i++) {
						out_[ofs++] *= r;
					}
				}
			}
		}

		/// <summary>
		/// These overloads use values InitWork already randomized; a null wa or disabled randomness
		/// falls back to the raw keys in datas.
		/// </summary>
		public void GetValue(out float out_, Param param, float ratio, float frame, WorkAccess wa)
		{
			if (param.key_num == 1) {
				if ((0 == param.rand) || (null == wa)) {
					out_ = param.datas[0];
				} else {
					// Each Read advances wa, so a particle's components must be read in the same
					// order InitWork wrote them.
					out_ = wa.Read();
				}
				return;
			}
			InitParam(param, ratio, frame, wa);
			out_ = GetValue();
		}
		public void GetValue(out Vector2 out_, Param param, float ratio, float frame, WorkAccess wa)
		{
			if (param.key_num == 1) {
				if ((0 == param.rand) || (null == wa)) {
					out_.x = param.datas[0];
					out_.y = param.datas[1];
				} else {
					out_.x = wa.Read();
					out_.y = wa.Read();
				}
				return;
			}
			InitParam(param, ratio, frame, wa);
			out_.x = GetValue();
			out_.y = GetValue();
		}
		public void GetValue(out Vector3 out_, Param param, float ratio, float frame, WorkAccess wa)
		{
			if (param.key_num == 1) {
				if ((0 == param.rand) || (null == wa)) {
					out_.x = param.datas[0];
					out_.y = param.datas[1];
					out_.z = param.datas[2];
				} else {
					out_.x = wa.Read();
					out_.y = wa.Read();
					out_.z = wa.Read();
				}
				return;
			}
			InitParam(param, ratio, frame, wa);
			out_.x = GetValue();
			out_.y = GetValue();
			out_.z = GetValue();
		}
		public void GetValue(float[] out_, Param param, float ratio, float frame, WorkAccess wa)
		{
			int o = 0;
			if (param.key_num == 1) {
				if ((0 == param.rand) || (null == wa)) {
					float[] d = param.datas;
					for (int i = 0; i < param.value_num; i++) {
						out_[o++] = d[i];
					}
				} else {
					for (int i = 0; i < param.value_num; i++) {
						out_[o++] = wa.Read();
					}
				}
				return;
			}
			InitParam(param, ratio, frame, wa);
			for (int i = 0; i < param.value_num; i++) {
				out_[o++] = GetValue();
			}
		}

		//worksはGetValueを順番通りに行わないといけない
		private void InitParam(Param param, float ratio, float frame, WorkAccess wa)
		{
			// Looping maps frames into 0..1: with loop 60, frame 150 gives 2.5 and then 0.5. Exact
			// multiples such as frame 120 give 0, while frame 60 stays at 1.
			if (0 < param.loop) {
				ratio = frame / param.loop;
				if (1 < ratio) {
					ratio -= (int)ratio;
				}
			}
			// Key time 0 is never assigned, so the first key stays at 0; for example, key_num 3
			// gives times 0, ratios[0], 1.
			switch (param.key_num) {
				case 2:	//線形補間ぽい
					m_key_times[1] = 1f;
					m_key_types[0] = param.types[0];
					break;
				case 3:
					m_key_times[1] = param.ratios[0];
					m_key_times[2] = 1f;
					m_key_types[0] = param.types[0];
					m_key_types[1] = param.types[1];
					break;
				case 4:
					m_key_times[1] = param.ratios[0];
					m_key_times[2] = param.ratios[1];
					m_key_times[3] = 1f;
					m_key_types[0] = param.types[0];
					m_key_types[1] = param.types[1];
					m_key_types[2] = param.types[2];
					break;
			}
			m_param = param;
			m_ratio = ratio;
			// A fresh cursor at the start of datas, so each evaluation reads the track from its
			// first key.
			m_init_work = new WorkAccess(param.datas);
			m_rand_work = wa;
			// Invalidates the cached segment so the first GetKeyValue after this call searches
			// again for the new time.
			m_key_ratio = -1f;
		}
		/// <summary>
		/// Gets the value.　別のキーアニメが参照しているデータのランダム情報を参照している可能性はある。同じのを使っているわけではないのでズレで別の物を参照することがある。
		/// </summary>
		/// <returns>The value.</returns>
		public float GetValue(zenderiaXorShift rand_gen)
		{
			// Evaluates the next component from datas and applies per-call randomness. With shared
			// randomness the caller applies the offset afterwards, so here only the keys are read.
			if ((0 == m_param.rand) || (0 != m_param.rand_share)) {
				for (int i = 0; i < m_param.key_num; i++) {
					m_key_values[i] = m_init_work.Read();
				}
				return GetKeyValue();
			}
			//ランダムは２回値とる
			for (int i = 0; i < m_param.key_num; i++) {
				m_key_values[i] = m_init_work.Read();
			}
			float v = GetKeyValue();
			for (int i = 0; i < m_param.key_num; i++) {
				m_key_values[i] = m_init_work.Read();
			}
			float r = GetKeyValue();
			if (0 == m_param.rand_ratio) {
				return v + rand_gen.GetFloatSymmetry(r);
			} else {
				return v * (1f - rand_gen.GetFloat(r));
			}
		}
		/// <summary>
		/// Evaluates the next component from the baked buffer when one exists, otherwise from
		/// datas; the randomness is already in the values read.
		/// </summary>
		public float GetValue()
		{
			if ((0 == m_param.rand) || (null == m_rand_work)) {
				for (int i = 0; i < m_param.key_num; i++) {
					m_key_values[i] = m_init_work.Read();
				}
			} else {
				for (int i = 0; i < m_param.key_num; i++) {
					m_key_values[i] = m_rand_work.Read();
				}
			}
			return GetKeyValue();
		}
		private float GetKeyValue()
		{
			// Segment search and easing run once per InitParam; later components reuse the cached
			// indices and ratio because they share the same time.
			if (m_key_ratio == -1) {
				int i, last_idx = m_param.key_num - 1;
				// Picks the first segment whose end time is past the current time; times 0, 0.4, 1
				// and time 0.7 select keys 1 and 2.
				for (i = 0; i < last_idx; i++) {
					if (m_ratio < m_key_times[i + 1]) {
						m_key_idx0 = i;
						m_key_idx1 = i + 1;
						break;
					}
				}
				// The time is at or past the last key time, so the result holds the last key.
				if (i == last_idx) {
					m_key_ratio = 0;
					m_key_idx0 = m_key_idx1 = last_idx;
				} else {
					// Continuing that example: (0.7 - 0.4) / (1 - 0.4) = 0.5 through the segment.
					m_key_ratio = (m_ratio - m_key_times[m_key_idx0]) / (m_key_times[m_key_idx1] - m_key_times[m_key_idx0]);
					if (m_key_idx0 != m_key_idx1) {
						if (m_key_idx0 < 3) {
							//easing
							switch (m_key_types[m_key_idx0]) {
								// For local time 0.5: LINEAR keeps 0.5, STEP gives 0 (holds the
								// start key), POW2_IN gives 0.25, POW2_OUT gives -0.5 * (0.5 - 2)
								// = 0.75; unlisted types behave as linear.
								case (byte)Param.EASING_TYPE.LINEAR:
									break;
								case (byte)Param.EASING_TYPE.STEP:
									m_key_ratio = 0;
									break;
								case (byte)Param.EASING_TYPE.POW2_IN:
									m_key_ratio *= m_key_ratio;
									break;
								case (byte)Param.EASING_TYPE.POW2_OUT:
									m_key_ratio = -m_key_ratio * (m_key_ratio - 2);
									break;
							}
						}
					}
				}
			}
			// Linear blend of the two bounding keys by the eased ratio; for keys 2 and 6 at 0.75
			// the result is 5.
			return m_key_values[m_key_idx0] + (m_key_values[m_key_idx1] - m_key_values[m_key_idx0]) * m_key_ratio;
		}

		/// <summary>
		/// A float array with a cursor, used both as the baked per-particle buffer and as the
		/// reader over a track's datas.
		/// </summary>
		public class WorkAccess
		{
			public float[] m_works = null;
			public int m_cur = 0;
			public WorkAccess()
			{
			}
			public WorkAccess(float[] works, int cur = 0)
			{
				SetWork(works, cur);
			}
			public void SetWork(float[] works, int cur = 0)
			{
				m_works = works;
				m_cur = cur;
			}
			/// <summary>
			/// Write and Read advance the cursor by one; the array's own bounds check is the only
			/// limit.
			/// </summary>
			public void Write(float f) { m_works[m_cur++] = f; }
			public float Read() { return m_works[m_cur++]; }
			/// <summary>
			/// Get and Set look relative to the cursor without moving it.
			/// </summary>
			public float Get() { return m_works[m_cur]; }
			public float Get(int offset) { return m_works[m_cur + offset]; }
			public void Set(int offset, float value) { m_works[m_cur + offset] = value; }
		};
	};
}
