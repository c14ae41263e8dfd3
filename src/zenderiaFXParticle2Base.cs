/*
 * Draws particles as quads in one mesh and lets each particle spawn nested child effects. InitMesh
 * builds the material and mesh. The object[] overload of P2ChildObject_Script_InitChildSamples
 * turns (param, object) pairs into child samples, and the root overload then points every sample
 * in the tree at the root. Each frame the caller fills a P2ChildObject_Script_ChildProcInfo per
 * particle, and the ref overload of P2ChildObject_Script_Proc spawns, poses and updates that
 * particle's children, handing some over to the root's m_child_objs list. The list overload runs
 * those until they finish, while InitSamples, UpdateSamples and DrawSamples recurse the sample
 * tree that holds the shared meshes.
 */
using UnityEngine;
using System.Collections.Generic;

namespace weltador
{
	public abstract class zenderiaFXParticle2Base : zenderiaFXObject
	{
		// _script
		protected float m_emit_frame;
		/// <summary>
		/// Returned by GetMaxPtclNum, which InitSamples multiplies down the sample tree to size
		/// nested samples.
		/// </summary>
		protected uint m_max_ptcl_num;

		/// <summary>
		/// Set by InitMesh to the particle count after it is raised to at least 1.
		/// </summary>
		protected uint m_poly_max;
		protected int m_find_x;
		protected int m_find_y;
		/// <summary>
		/// Any value above zero makes both IsActive and IsDraw true.
		/// </summary>
		protected int m_active_num;
		protected bool m_looped;
		/// <summary>
		/// Frames run so far by a child instance; CUI stops it at param.frame.
		/// </summary>
		protected float m_fx_cur_frame;
		protected int m_emit_count;
		protected bool m_is_skip_calc_now;

		// two-color
		protected bool m_enable_twocolor;
		/// <summary>
		/// When two-color is on, multiplied by the plug's real_color and set as _Color at each
		/// draw.
		/// </summary>
		protected Color m_color2 = new Color(0f, 0f, 0f, 0f);
		protected float m_color_mag;
		protected float m_color_mode;

		/// <summary>
		/// Shared by all instances; a value of zero means the IDs have not been looked up yet.
		/// </summary>
		protected static int ms_propid_color;
		protected static int ms_propid_color_mag;
		protected static int ms_propid_mode;

		/// <summary>
		/// Seeded per instance, and reseeded by Reset and OnLooped so each run and loop gets a new
		/// random sequence.
		/// </summary>
		protected zenderiaXorShift m_rand = new zenderiaXorShift();

		// parameter for child object.
		public zenderiaFXObject[] m_child_samples;
		/// <summary>
		/// Created only on the root. It holds detached children that the list overload of
		/// P2ChildObject_Script_Proc keeps running until they end.
		/// </summary>
		public LinkedList<zenderiaFXObject> m_child_objs;

		public zenderiaFXParticle2Base()
		{
			// Casting a float drawn from 0 to uint.MaxValue gives a seed spread over the full uint
			// range.
			m_rand.SetSeed((uint)Random.Range(0.0f, uint.MaxValue));
		}

		public zenderiaFXParticle2Base(int res_id) : base(res_id)
		{
			m_rand.SetSeed((uint)Random.Range(0.0f, uint.MaxValue));
		}

		/// <summary>
		/// Must be called before InitMesh, which reads m_enable_twocolor to choose how to build the
		/// material.
		/// </summary>
		protected void SetTwoColors(Color color, float mode, float mag)
		{
			m_enable_twocolor = true;
			m_color2 = color;
			m_color_mode = mode;
			m_color_mag = mag;
		}

		protected void InitMesh(int ptcl_max, Color color, Vector2[] uvs)
		{
			if (!m_enable_twocolor) {
				InitMaterial();
			} else {
				m_mate = new Material(zenderiaFXManager.GetShader(m_fx.GetShaderNames()[m_res_id]));

				Texture texture = null;
				zenderiaFX.ResourceLoadWork res;

				// A child instance resolves its load work through the root's plug.
				if (m_p2child_work == null) {
					res = m_plug.GetFx().GetResourceLoadWork();
				} else {
					res = m_p2child_work.root.m_plug.GetFx().GetResourceLoadWork();
				}
				if (res != null) {
					texture = res.textures[m_res_id];
				}
				// With no loaded texture for m_res_id, the texture is looked up by name instead.
				if (texture == null) {
					m_mate.mainTexture = zenderiaFXManager.GetTexture(m_fx.GetTextureNames()[m_res_id]);
				} else {
					m_mate.mainTexture = texture;
				}

				// 描画順指定.
				int render_queue = m_fx.GetRenderQueue();
				// A value of -1 or below keeps the shader's own render queue.
				if (render_queue > -1) {
					m_mate.renderQueue = render_queue;
				}

				if (ms_propid_color == 0) {
					ms_propid_color = Shader.PropertyToID("_Color");
					ms_propid_color_mag = Shader.PropertyToID("_ColorMag");
					ms_propid_mode = Shader.PropertyToID("_Mode");
				}
				m_mate.SetFloat(ms_propid_color_mag, m_color_mag);
				m_mate.SetFloat(ms_propid_mode, m_color_mode);
			}

			// とりあえず 1以上に.
			if (ptcl_max < 1) {
				ptcl_max = 1;
			}

			CreateMesh(ptcl_max, color, uvs);
			m_poly_max = (uint)ptcl_max;
		}

		// ---- public inline function ----
		public override bool IsActive()
		{
			// The effect stays alive while it has live particles of its own, or while any child in
			// m_child_objs reports active, which recurses into that child's own state.
			if (m_active_num > 0) {
				return true;
			}

			if (m_child_objs != null) {
				for (var node = m_child_objs.First; node != null; node = node.Next) {
					if (node.Value.IsActive()) {
						return true;
					}
				}
			}
			return false;
		}

		public override void Reset()
		{
			m_emit_frame = 0.0f;
			m_emit_count = 0;
			m_looped = false;
			m_rand.SetSeed((uint)Random.Range(0, int.MaxValue));
		}

		public override void OnLooped()
		{
			m_looped = true;
			m_rand.SetSeed((uint)Random.Range(0, int.MaxValue));
			m_emit_count = 0;
		}

		protected override bool IsDraw()
		{
			return m_active_num > 0;
		}

		public override void Draw(Camera camera)
		{
			if (IsDraw()) {
				base.Draw(camera);

				// 二色に対応.
				if (m_enable_twocolor) {
					// Set at every draw so changes to the plug's real_color show at once.
					m_mate.SetColor(ms_propid_color, m_color2 * m_plug.real_color);
				}

				// Drawn at the plug position with identity rotation, so any rotation must already
				// be in the vertex positions.
				Graphics.DrawMesh(m_mesh, m_plug.transform.position + m_fx.draw_view_shift, Quaternion.identity, m_mate,
					m_fx.gameObject.layer, camera);

				// Each draw advances the shared shift, so successive meshes of one fx step apart:
				// starting from a shift s with add a, three draws use s, s+a and s+2a.
				m_fx.draw_view_shift += m_fx.add_view_shift;
			}
		}

		public override void OnDestroy()
		{
			if (m_child_samples != null) {
				int num = m_child_samples.Length;
				for (int i = 0; i < num; i++) {
					zenderiaFXObject obj = m_child_samples[i];
					if (obj != null) {
						obj.OnDestroy();
					}
				}
			}
			base.OnDestroy();
		}

		protected virtual uint GetMaxPtclNum()
		{
			return m_max_ptcl_num;
		}

		// 自身描画の前に子供描画を確定させるかどうか
		protected virtual bool GetDrawChildBeforeFlag()
		{
			return false;
		}

		// 子のみが生存している時にあえて自分自身は描画させないようにするかどうか
		protected virtual bool GetNoDrawForChildFlag()
		{
			return false;
		}

		public bool IsSkipCalcNow()
		{
			return m_is_skip_calc_now;
		}

		/// <summary>
		/// Empties a particle's child slots. Null and INVALID slots are only cleared, since INVALID
		/// marks a child already handed to the root. A non-root adds kept children to the root's
		/// list, and the root adds them to its own.
		/// </summary>
		protected void FreeChild(zenderiaFXObjectBase[] child_objects)
		{
			int num = child_objects.Length;
			for (int i = 0; i < num; i++) {
				zenderiaFXObjectBase child_obj = child_objects[i];
				if (child_obj != null && child_obj != zenderiaFXObjectBase.INVALID) {
					zenderiaFXObject child_fx_obj = (zenderiaFXObject)child_obj;
					// DELETE_WITH_PARENT drops the child here. Any other child that is still alive
					// moves to the root's list, so it can finish on its own after this particle
					// frees its slot.
					if ((child_fx_obj.m_p2child_work.param.flags & (uint)zenderiaFXParticle2ChildParam.FLAG.DELETE_WITH_PARENT) == 0) {
						if (m_p2child_work != null) {
							m_p2child_work.root.m_child_objs.AddLast(child_fx_obj);
						} else {
							m_child_objs.AddLast(child_fx_obj);
						}
					}
				}
				// Clearing the slot lets the next particle that reuses it spawn fresh children.
				child_objects[i] = null;
			}
		}

		// 子供のサンプルの initializer
		protected void P2ChildObject_Script_InitChildSamples(object[] child_objects)
		{
			// The array alternates param and object, so 6 entries give 3 samples. A pair with the
			// wrong types leaves its sample slot null.
			int num = child_objects.Length;
			m_child_samples = new zenderiaFXObject[num >> 1];

			for (int i = 0; i < num; i += 2) {
				zenderiaFXParticle2ChildParam param = child_objects[i] as zenderiaFXParticle2ChildParam;
				zenderiaFXObject script_obj = child_objects[i + 1] as zenderiaFXObject;
				if (param != null && script_obj != null) {
					script_obj.m_p2child_work = new zenderiaFXParticle2ChildWork(param, script_obj, null);
					m_child_samples[i >> 1] = script_obj;
				}
			}
		}

		// 子供の script をもつサンプルの initializer
		protected void P2ChildObject_Script_InitChildSamples(zenderiaFXParticle2Base root)
		{
			// Walks the sample tree depth-first and sets the same root on every sample, so spawned
			// children anywhere in the tree can reach the root's list.
			if (m_child_samples == null) {
				return;
			}

			if (root == this) {
				m_child_objs = new LinkedList<zenderiaFXObject>();
			}

			int num = m_child_samples.Length;
			for (int i = 0; i < num; i++) {
				zenderiaFXObject obj = m_child_samples[i];
				obj.m_p2child_work.root = root;

				zenderiaFXParticle2Base obj_ptcl = obj as zenderiaFXParticle2Base;
				if (obj_ptcl != null) {
					obj_ptcl.P2ChildObject_Script_InitChildSamples(root);
				}
			}
		}

		protected static void P2ChildObject_Script_Proc(LinkedList<zenderiaFXObject> child_objects, float elapsed_frame)
		{
			// next is read before any removal so the walk survives unlinking the current node. A
			// child whose CUI returns false is dropped; otherwise CA is called on it.
			var node = child_objects.First;
			if (node != null) {
				while (node != null) {
					var next_node = node.Next;
					zenderiaFXObject obj = node.Value;
					if (!obj.CUI(elapsed_frame)) {
						child_objects.Remove(node);
						node = next_node;
					} else {
						obj.CA();

						node = next_node;
					}
				}
			}
		}

		/// <summary>
		/// Per-frame values (elapsed_frame, child_samples) stay fixed across particles. The caller
		/// sets life, pose and color for each particle before each Proc call, and Proc sets
		/// child_objects and ratio.
		/// </summary>
		protected struct P2ChildObject_Script_ChildProcInfo
		{
			public float elapsed_frame;
			public zenderiaFXObject[] child_samples;
			public float ratio;

			public float life;
			public zenderiaFXObjectBase[] child_objects;
			public Vector3 pos;
			public Quaternion rot;
			public Vector3 scale;
			public Color color; // 色に関する情報も共通で持たせる.

			/// <summary>
			/// Defaults are an identity pose and white, so unset fields pass nothing odd to
			/// children.
			/// </summary>
			public P2ChildObject_Script_ChildProcInfo(float elapsed_frame_, zenderiaFXObject[] child_samples_)
			{
				elapsed_frame = elapsed_frame_;
				child_samples = child_samples_;
				ratio = 0.0f;

				life = 0.0f;
				child_objects = null;
				pos = Vector3.zero;
				rot = Quaternion.identity;
				scale = Vector3.one;
				color = Color.white;
			}
		}

		/// <summary>
		/// A slot is null when not yet spawned, INVALID when handed to the root, and otherwise
		/// holds a live attached child. A slot spawns once ratio reaches param.start: with start
		/// 0.5, a ratio of 0.3 does nothing and 0.6 calls CI. A child with frame &lt;= 0 stays in
		/// the slot and follows the particle, while frame &gt; 0 detaches it into the root's list
		/// at once.
		/// </summary>
		protected static void P2ChildObject_Script_Proc(ref P2ChildObject_Script_ChildProcInfo info, zenderiaFXObjectBase[] child_objects, float ratio)
		{
			info.child_objects = child_objects;
			info.ratio = ratio;
			if (info.elapsed_frame > 0.0f) {
				int num = info.child_objects.Length;
				for (int i = 0; i < num; i++) {
					zenderiaFXObjectBase obj = info.child_objects[i];
					if (obj == null) {
						zenderiaFXObject child_obj = info.child_samples[i];
						zenderiaFXParticle2ChildWork child_work = child_obj.m_p2child_work;
						zenderiaFXParticle2ChildParam param = child_work.param;
						if (param.start <= info.ratio) {
							obj = child_obj.CI(info.life);
							if (obj != null) {
								if (param.frame <= 0.0f) {
									info.child_objects[i] = obj;
								} else {
									child_work.root.m_child_objs.AddLast((zenderiaFXObject)obj);
									info.child_objects[i] = INVALID;
								}
							}
						}
					}

					// A child detached in this same pass still gets its pose copied here, because
					// the local obj is not INVALID.
					if (obj != null && obj != INVALID) {
						zenderiaFXObject child_obj = (zenderiaFXObject)obj;
						zenderiaFXParticle2ChildPlug plug = child_obj.m_p2child_plug;
						zenderiaFXParticle2ChildWork child_work = child_obj.m_p2child_work;
						uint child_flags = child_work.param.flags;

						// An inherited rotation is pre-multiplied with the child's own rotation.
						// Position is always inherited.
						if ((child_flags & (uint)zenderiaFXParticle2ChildParam.FLAG.EXTEND_ALPHA) != 0) {
							plug.color.a = info.color.a;
						}

						if ((child_flags & (uint)zenderiaFXParticle2ChildParam.FLAG.EXTEND_COLOR) != 0) {
							plug.color.r = info.color.r;
							plug.color.g = info.color.g;
							plug.color.b = info.color.b;
						}

						if ((child_flags & (uint)zenderiaFXParticle2ChildParam.FLAG.EXTEND_ROT) != 0) {
							if (child_work.is_rot_identity) {
								plug.rot = info.rot;
							} else {
								plug.rot = info.rot * child_work.rot;
							}
						} else if (!child_work.is_rot_identity) {
							plug.rot = child_work.rot;
						}

						if ((child_flags & (uint)zenderiaFXParticle2ChildParam.FLAG.EXTEND_SCALE) != 0) {
							plug.scale = info.scale;
						}

						plug.pos = info.pos;

						// Detached children are updated by the root's list, not here.
						if (info.child_objects[i] != INVALID) {
							// When CUD returns false, the child is handed to the root so it can
							// finish on its own.
							if (!child_obj.CUD(info.elapsed_frame)) {
								child_work.root.m_child_objs.AddLast(child_obj);
								info.child_objects[i] = INVALID;
							} else {
								// The child is still updated after ratio passes param.end but is
								// disabled: with end 0.8, a ratio of 0.9 sets enable to false.
								plug.enable = info.ratio <= child_work.param.end;
								child_obj.CA();
							}
						}
					}
				}
			} else {
				// With elapsed_frame <= 0, nothing spawns and no pose is copied; live attached
				// children are only given CA.
				int num = info.child_objects.Length;
				for (int i = 0; i < num; i++) {
					zenderiaFXObjectBase obj = info.child_objects[i];
					if (obj != null && obj != INVALID) {
						obj.CA();
					}
				}
			}
		}

		// 子供サンプル用の script での instantiate
		public zenderiaFXObject P2ChildObject_Script_Instantiate_Init(zenderiaFXParticle2Base p, float ptcl_life)
		{
			// p shares the root's fx, this sample's child work, its child samples and its material
			// with every other instance made from this sample. Only the plug is new, with end set
			// to the particle's life.
			if (p == null) {
				return null;
			}

			p.m_fx = m_p2child_work.root.m_fx;

			p.m_p2child_work = m_p2child_work;
			p.m_child_samples = m_child_samples;
			p.m_p2child_plug = new zenderiaFXParticle2ChildPlug();

			p.m_p2child_plug.end = ptcl_life;

			p.m_mate = m_mate;

			p.Init();
			return p;
		}

		// 2-Child では Draw() ではなく Update CA の組み合わせになる.
		public override bool CUD(float elapsed_frame)
		{
			m_fx_cur_frame += elapsed_frame;
			Update(zenderiaFXObject._camera, elapsed_frame);
			return true;
		}

		public override bool CUI(float elapsed_frame)
		{
			// Runs up to param.frame and clamps the last step. With frame 30, cur 28 and elapsed
			// 5, cur would reach 33, so elapsed becomes 2 and cur 30. After that the plug is
			// disabled, and the child keeps updating until IsActive is false; false then removes
			// it from the list.
			if (m_fx_cur_frame < m_p2child_work.param.frame) {
				m_fx_cur_frame += elapsed_frame;
				if (m_fx_cur_frame > m_p2child_work.param.frame) {
					elapsed_frame -= m_fx_cur_frame - m_p2child_work.param.frame;
					m_fx_cur_frame = m_p2child_work.param.frame;
				}
			} else {
				m_p2child_plug.enable = false;
				if (!IsActive()) {
					return false;
				}
			}
			Update(zenderiaFXObject._camera, elapsed_frame);
			return true;
		}

		protected void InitSamples()
		{
			InitSamples(m_child_samples, (int)GetMaxPtclNum());
		}

		/// <summary>
		/// Each sample gets capacity for num particles, and nested samples multiply it. With a root
		/// max of 10 and a child sample max of 5, the child sample gets CSI(10) and its own samples
		/// get CSI(50).
		/// </summary>
		protected void InitSamples(zenderiaFXObject[] samples, int num)
		{
			var num_samples = samples.Length;
			for (int i = 0; i < num_samples; i++) {
				zenderiaFXObject sample = samples[i];

				sample.m_fx = m_fx;
				sample.CSI(num);

				zenderiaFXParticle2Base ptcl_sample = sample as zenderiaFXParticle2Base;
				if (ptcl_sample != null) {
					if (ptcl_sample.m_child_samples != null) {
						InitSamples(ptcl_sample.m_child_samples, num * (int)ptcl_sample.GetMaxPtclNum());
					}
				}
			}
		}

		protected void UpdateSamples()
		{
			UpdateSamples(m_child_samples);
		}

		/// <summary>
		/// CSU runs depth-first, each sample before its own child samples.
		/// </summary>
		protected void UpdateSamples(zenderiaFXObject[] samples)
		{
			var num_samples = samples.Length;
			for (int i = 0; i < num_samples; i++) {
				zenderiaFXObject sample = samples[i];

				sample.CSU();

				zenderiaFXParticle2Base ptcl_sample = sample as zenderiaFXParticle2Base;
				if (ptcl_sample != null) {
					if (ptcl_sample.m_child_samples != null) {
						UpdateSamples(ptcl_sample.m_child_samples);
					}
				}
			}
		}

		protected void DrawSamples()
		{
			DrawSamples(m_child_samples);
		}

		/// <summary>
		/// Each sample is drawn once. Its children come first only when GetDrawChildBeforeFlag is
		/// true; otherwise they follow.
		/// </summary>
		protected void DrawSamples(zenderiaFXObject[] samples)
		{
			var num_samples = samples.Length;
			for (int i = 0; i < num_samples; i++) {
				zenderiaFXObject sample = samples[i];
				// Reassigned before every draw so samples use this effect's fx and its view shift.
				sample.m_fx = m_fx;

				zenderiaFXParticle2Base ptcl_sample = sample as zenderiaFXParticle2Base;
				if (ptcl_sample == null) {
					sample.CSA();
				} else if (ptcl_sample.m_child_samples == null) {
					sample.CSA();
				} else if (ptcl_sample.GetDrawChildBeforeFlag()) {
					DrawSamples(ptcl_sample.m_child_samples);
					sample.CSA();
				} else {
					sample.CSA();
					DrawSamples(ptcl_sample.m_child_samples);
				}
			}
		}

		public override void CSA()
		{
			// m_child_pi of zero means no quads were written this frame, so nothing is uploaded or
			// drawn.
			if (m_child_pi == 0) {
				return;
			}

			SetLastUsePolyIdx(m_child_pi);

			m_mesh.colors = m_colors; // 色含め必要なものをセット.
			m_mesh.vertices = m_verts;
			m_mesh.uv = m_uvs;

			if (m_enable_twocolor) {
				// Color and position come from the root's plug, since a sample has no placement of
				// its own.
				m_mate.SetColor(ms_propid_color, m_color2 * m_p2child_work.root.m_plug.real_color);
			}

			Graphics.DrawMesh(m_mesh, m_p2child_work.root.m_plug.transform.position + m_fx.draw_view_shift, Quaternion.identity, m_mate,
				m_fx.gameObject.layer, zenderiaFXObject._camera);

			m_fx.draw_view_shift += m_fx.add_view_shift;
		}

		// スケールが 1 以外なら true を返す. _pos, _vx, _vy は零で初期化される.
		public bool GetTRS(out Vector3 pos, out Quaternion rot, out Vector3 scale, out zenderiaMatrix3x3 mrot,
			out Vector3 _pos, out Vector3 _vx, out Vector3 _vy)
		{
			pos = m_plug.transform.position;
			rot = m_plug.transform.rotation;
			scale = m_plug.transform.lossyScale;
			mrot = new zenderiaMatrix3x3(ref rot);

			_pos = _vx = _vy = Vector3.zero; // 0 で初期化しないと単位行列でスキップする場合に正常に動作しない.

			return scale.x != 1.0f || scale.y != 1.0f || scale.z != 1.0f;
		}

		/// <summary>
		/// Child pose comes from the child plug with its inherited scale, and the draw origin is
		/// the root position that CSA draws at. GetTRS_C below differs only in taking the root's
		/// lossyScale.
		/// </summary>
		public bool GetTRS_C_ExendScale(out Vector3 pos, out Vector3 draw_pos, out Quaternion rot, out Vector3 scale, out zenderiaMatrix3x3 mrot,
			out Vector3 _pos, out Vector3 _vx, out Vector3 _vy)
		{
			pos = m_p2child_plug.pos;
			draw_pos = m_p2child_work.root.m_plug.transform.position;
			rot = m_p2child_plug.rot;
			scale = m_p2child_plug.scale;
			mrot = new zenderiaMatrix3x3(ref rot);

			_pos = _vx = _vy = Vector3.zero; // 0 で初期化しないと単位行列でスキップする場合に正常に動作しない.

			return scale.x != 1.0f || scale.y != 1.0f || scale.z != 1.0f;
		}

		public bool GetTRS_C(out Vector3 pos, out Vector3 draw_pos, out Quaternion rot, out Vector3 scale, out zenderiaMatrix3x3 mrot,
			out Vector3 _pos, out Vector3 _vx, out Vector3 _vy)
		{
			pos = m_p2child_plug.pos;
			draw_pos = m_p2child_work.root.m_plug.transform.position;
			rot = m_p2child_plug.rot;
			scale = m_p2child_work.root.m_plug.transform.lossyScale;
			mrot = new zenderiaMatrix3x3(ref rot);

			_pos = _vx = _vy = Vector3.zero; // 0 で初期化しないと単位行列でスキップする場合に正常に動作しない.

			return scale.x != 1.0f || scale.y != 1.0f || scale.z != 1.0f;
		}

		/// <summary>
		/// Corners are pos ± vx ± vy, so vx and vy are half-extents. With pos 0, vx (1,0,0) and vy
		/// (0,1,0), vi is (-1,-1), vi+1 (1,-1), vi+2 (-1,1) and vi+3 (1,1); the UV helpers below
		/// follow the same corner order.
		/// </summary>
		public void SetVtxPos(int vi, ref Vector3 pos, ref Vector3 vx, ref Vector3 vy)
		{
			Vector3 wk;

			wk.x = pos.x - vx.x - vy.x;
			wk.y = pos.y - vx.y - vy.y;
			wk.z = pos.z - vx.z - vy.z;
			m_verts[vi    ] = wk;

			wk.x = pos.x - vx.x + vy.x;
			wk.y = pos.y - vx.y + vy.y;
			wk.z = pos.z - vx.z + vy.z;
			m_verts[vi + 2] = wk;

			wk.x = pos.x + vx.x + vy.x;
			wk.y = pos.y + vx.y + vy.y;
			wk.z = pos.z + vx.z + vy.z;
			m_verts[vi + 3] = wk;

			wk.x = pos.x + vx.x - vy.x;
			wk.y = pos.y + vx.y - vy.y;
			wk.z = pos.z + vx.z - vy.z;
			m_verts[vi + 1] = wk;
		}

		public void SetVtxPos_C(int vi, ref Vector3 pos, ref Vector3 vx, ref Vector3 vy,
			ref Vector2[] _uvs, ref Color[] _colors)
		{
			zenderiaFXObject sample = m_p2child_work.sample;
			// When vi reaches the sample's capacity, the sample grows its mesh, and the caller's
			// uv and color refs are refreshed to the arrays the sample now holds.
			if (vi >= sample.m_max_poly_idx) {
				sample.ExtendMesh(); // sample 側のデータ拡張を行う.
				_uvs = sample.m_uvs;
				_colors = sample.m_colors;
			}

			Vector3[] _verts = sample.m_verts;
			Vector3 wk;

			wk.x = pos.x - vx.x - vy.x;
			wk.y = pos.y - vx.y - vy.y;
			wk.z = pos.z - vx.z - vy.z;
			_verts[vi    ] = wk;

			wk.x = pos.x - vx.x + vy.x;
			wk.y = pos.y - vx.y + vy.y;
			wk.z = pos.z - vx.z + vy.z;
			_verts[vi + 2] = wk;

			wk.x = pos.x + vx.x + vy.x;
			wk.y = pos.y + vx.y + vy.y;
			wk.z = pos.z + vx.z + vy.z;
			_verts[vi + 3] = wk;

			wk.x = pos.x + vx.x - vy.x;
			wk.y = pos.y + vx.y - vy.y;
			wk.z = pos.z + vx.z - vy.z;
			_verts[vi + 1] = wk;
		}

		public void ClearVtx(int vi)
		{
			Vector3 zero = Vector3.zero;
			// Collapses the quad to a point so it has no area.
			m_verts[vi    ] = m_verts[vi + 1] = m_verts[vi + 2] = m_verts[vi + 3] = zero;
		}

		public static void SetVtxColor(Color[] _colors, int vi, ref Color color)
		{
			_colors[vi    ] = color;
			_colors[vi + 1] = color;
			_colors[vi + 2] = color;
			_colors[vi + 3] = color;
		}


		/// <summary>
		/// Changes only alpha and keeps each corner's rgb.
		/// </summary>
		public static void SetVtxAlpha(Color[] _colors, int vi, ref Color color)
		{
			float a = color.a;
			_colors[vi    ].a =
			_colors[vi + 1].a =
			_colors[vi + 2].a =
			_colors[vi + 3].a = a;
		}

		public static void SetVtxUV(Vector2[] _uvs, int vi, ref Vector2 uv0, ref Vector2 uv1)
		{
			// uv0 goes to the corner at -vx-vy and uv1 to the corner at +vx+vy.
			_uvs[vi  ]     = uv0;
			_uvs[vi + 1].x = uv1.x;
			_uvs[vi + 1].y = uv0.y;
			_uvs[vi + 2].x = uv0.x;
			_uvs[vi + 2].y = uv1.y;
			_uvs[vi + 3]   = uv1;
		}

		public static void SetVtxUVRot90(Vector2[] _uvs, int vi, ref Vector2 uv0, ref Vector2 uv1)
		{
			_uvs[vi    ].x = uv0.x;
			_uvs[vi    ].y = uv1.y;
			_uvs[vi + 1] = uv0;
			_uvs[vi + 2] = uv1;
			_uvs[vi + 3].x = uv1.x;
			_uvs[vi + 3].y = uv0.y;
		}

		public static void SetVtxUVRot180(Vector2[] _uvs, int vi, ref Vector2 uv0, ref Vector2 uv1)
		{
			// Same corners as SetVtxUV with uv0 and uv1 swapped.
			_uvs[vi  ] = uv1;
			_uvs[vi + 1].x = uv0.x;
			_uvs[vi + 1].y = uv1.y;
			_uvs[vi + 2].x = uv1.x;
			_uvs[vi + 2].y = uv0.y;
			_uvs[vi + 3]   = uv0;
		}

		public static void SetVtxUVRot270(Vector2[] _uvs, int vi, ref Vector2 uv0, ref Vector2 uv1)
		{
			_uvs[vi    ].x = uv1.x;
			_uvs[vi    ].y = uv0.y;
			_uvs[vi + 1] = uv1;
			_uvs[vi + 2] = uv0;
			_uvs[vi + 3].x = uv0.x;
			_uvs[vi + 3].y = uv1.y;
		}

		public static void SetVtxUVRot(Vector2[] _uvs, int vi, float rad, ref Vector2 uv0, ref Vector2 uv1)
		{
			float cs, sn;
			// The output order is sine first, then cosine.
			zenderiaSinCos.Get(rad, out sn, out cs);

			float ofs_x, ofs_y, sx, sy;
			ofs_x = (uv0.x + uv1.x) * 0.5f;
			ofs_y = (uv0.y + uv1.y) * 0.5f;
			sx = uv0.x - ofs_x;
			sy = uv0.y - ofs_y;

			float wk_x, wk_y;
			// The quad is rotated about the centre of the uv rectangle. At rad 0, cs is 1 and sn
			// is 0, so both factors are 1: vi gets uv0 and vi+1 gets (uv1.x, uv0.y), matching
			// SetVtxUV.
			wk_x = cs - sn;
			wk_y = cs + sn;
			float cx, cy, sxcy, cysx;
			cx = wk_x * sx;
			cy = wk_y * sy;
			sxcy = wk_x * sy;
			cysx = wk_y * sx;

			_uvs[vi    ].x =  cx + ofs_x; _uvs[vi    ].y =  cy + ofs_y;
			_uvs[vi + 1].x = -cysx + ofs_x; _uvs[vi + 1].y = sxcy + ofs_y;
			_uvs[vi + 2].x =  cysx + ofs_x; _uvs[vi + 2].y = -sxcy + ofs_y;
			_uvs[vi + 3].x = -cx + ofs_x; _uvs[vi + 3].y = -cy + ofs_y;
		}

		/// <summary>
		/// The caller supplies the two factors that the rad overload derives as cos-sin and
		/// cos+sin, so no trigonometry runs here.
		/// </summary>
		public static void SetVtxUVRot(Vector2[] _uvs, int vi, float _rx, float _ry, ref Vector2 uv0, ref Vector2 uv1)
		{
			float ofs_x, ofs_y, sx, sy;
			ofs_x = (uv0.x + uv1.x) * 0.5f;
			ofs_y = (uv0.y + uv1.y) * 0.5f;
			sx = uv0.x - ofs_x;
			sy = uv0.y - ofs_y;

			float cx, cy, sxcy, cysx;
			cx = _rx * sx;
			cy = _ry * sy;
			sxcy = _rx * sy;
			cysx = _ry * sx;
			_uvs[vi    ].x =  cx + ofs_x; _uvs[vi    ].y =  cy + ofs_y;
			_uvs[vi + 1].x = -cysx + ofs_x; _uvs[vi + 1].y = sxcy + ofs_y;
			_uvs[vi + 2].x =  cysx + ofs_x; _uvs[vi + 2].y = -sxcy + ofs_y;
			_uvs[vi + 3].x = -cx + ofs_x; _uvs[vi + 3].y = -cy + ofs_y;
		}

		public void Rot2Vec(out Vector3 vx, out Vector3 vy, ref Quaternion qrot)
		{
			// vx and vy are qrot's right and up axes; callers scale them to set the quad size.
			zenderiaUtil.QuaternionRight(out vx, ref qrot);
			zenderiaUtil.QuaternionUp(out vy, ref qrot);
		}

		public void Rot2Vec(ref Vector3 vx, ref Vector3 vy, ref zenderiaMatrix3x3 wrot)
		{
			// 行列要因では方向にスケールが必要ない.
			wrot.GetRotate(out vx, ref vx);
			wrot.GetRotate(out vy, ref vy);
		}

		public void Rot2VecBB(out Vector3 vx, out Vector3 vy, ref Quaternion qrot)
		{
			// qrot is combined with the camera rotation before its axes are taken, so the quad
			// turns with the camera.
			zenderiaUtil.QuaternionMul(ref qrot, ref zenderiaFXObject._cam_rot);
			zenderiaUtil.QuaternionRight(out vx, ref qrot);
			zenderiaUtil.QuaternionUp(out vy, ref qrot);
		}

		public void Rot2VecBBY(out Vector3 vx, out Vector3 vy, ref Quaternion qrot, ref Vector3 pos)
		{
			zenderiaUtil.QuaternionUp(out vy, ref qrot);
			// vy stays on qrot's up axis and vx is perpendicular to both vy and the direction to
			// the camera, so the quad turns only about vy. When that direction is parallel to vy,
			// the cross product is zero and normalized yields a zero vx.
			vx = Vector3.Cross(zenderiaFXObject._cam_pos - pos, vy).normalized;
		}
	}
}
