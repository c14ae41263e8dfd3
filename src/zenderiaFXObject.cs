using UnityEngine;

namespace weltador
{
	/// <summary>
	/// Base of every object a plug updates and draws: it owns the material and a mesh of quads,
	/// and shares the current camera with all objects through static fields.
	/// </summary>
	public class zenderiaFXObject : zenderiaFXObjectBase
	{
		// Camera of the plugs being updated; set by zenderiaFX before its plugs update and
		// cleared after.
		public static Camera _camera;
		public static Vector3 _cam_pos;
		public static Vector3 _cam_forward;
		public static Vector3 _cam_up;
		public static Quaternion _cam_rot;

		public zenderiaFX m_fx;
		public zenderiaFXPlug m_plug;
		// Set only on a child object of a particle, together with its own plug.
		public zenderiaFXParticle2ChildWork m_p2child_work;
		public zenderiaFXParticle2ChildPlug m_p2child_plug;

		public Material m_mate;
		public Mesh m_mesh;
		public Vector3[] m_verts;
		public Vector2[] m_uvs;
		public Color[] m_colors;
		// Vertex capacity of the buffers.
		public int m_max_poly_idx;
		// Vertices written so far this frame into a child sample's shared buffers.
		public int m_child_pi;

		// Index into the effect's object, shader and texture names.
		protected int m_res_id;

		private Color m_init_color;
		private Vector2[] m_init_uvs;
		private int m_last_poly_idx;

		public zenderiaFXObject() {}

		public zenderiaFXObject(int res_id)
		{
			m_res_id = res_id;
		}

		public void SetResID(int res_id)
		{
			m_res_id = res_id;
		}

		public static void SetCamInfo(Camera camera)
		{
			_camera = camera;
			if (camera != null) {
				Transform tr = camera.transform;
				_cam_pos = tr.position;
				_cam_rot = tr.rotation;
				_cam_forward = tr.forward;
				_cam_up = tr.up;
			}
		}

		public void Init(zenderiaFX fx, zenderiaFXPlug plug)
		{
			m_fx = fx;
			m_plug = plug;
			Reset();
			Init();
		}

		public virtual void Init() {}
		public virtual void Update(Camera camera, float elapsed_frame) {}

		/// <summary>
		/// Hands the buffers to the mesh; the subclass draws it.
		/// </summary>
		public virtual void Draw(Camera camera)
		{
			m_mesh.vertices = m_verts;
			m_mesh.uv = m_uvs;
			m_mesh.colors = m_colors;
		}

		protected virtual bool IsDraw()
		{
			return true;
		}

		public virtual bool IsActive()
		{
			return false;
		}

		public virtual void Reset() {}
		public virtual void OnLooped() {}

		public virtual void OnDestroy()
		{
			if (m_mate != null) {
				if (zenderiaFXManager.MaterialCache != null) {
					zenderiaFXManager.MaterialCache.Release(m_mate);
				} else {
					Object.Destroy(m_mate);
				}
				m_mate = null;
			}
			if (m_mesh != null) {
				Object.Destroy(m_mesh);
				m_mesh = null;
			}
		}

		/// <summary>
		/// A child emits while its own plug is enabled, any other object while its plug is.
		/// </summary>
		public bool CanEmit()
		{
			if (m_p2child_plug != null) {
				return m_p2child_plug.enable;
			}
			return m_plug.enable;
		}

		public void InitMaterial()
		{
			Texture texture = null;
			zenderiaFX.ResourceLoadWork res = m_fx.GetResourceLoadWork();
			if (res != null) {
				texture = res.textures[m_res_id];
			}
			m_mate = zenderiaFXManager.GetMaterial(m_fx.GetShaderNames()[m_res_id], m_fx.GetTextureNames()[m_res_id], texture, m_fx.GetRenderQueue());
		}

		public void SetRenderQueue(int render_queue)
		{
			if (m_mate != null) {
				m_mate.renderQueue = render_queue;
			}
		}

		/// <summary>
		/// Buffers for max quads of 4 vertices, in the order SetVtxPos writes them, each with the
		/// given colour and 4 uvs.
		/// </summary>
		public void CreateMesh(int max, Color color, Vector2[] uvs)
		{
			m_init_color = color;
			m_init_uvs = uvs;
			m_max_poly_idx = 0;
			m_last_poly_idx = 0;
			m_verts = new Vector3[0];
			m_uvs = new Vector2[0];
			m_colors = new Color[0];
			m_mesh = new Mesh();
			m_mesh.bounds = zenderiaFXManager.MeshBounds;
			Resize(max * 4);
		}

		/// <summary>
		/// Doubles the capacity; what was written stays.
		/// </summary>
		public void ExtendMesh()
		{
			Resize(m_max_poly_idx > 0 ? m_max_poly_idx * 2 : 4);
		}

		/// <summary>
		/// The vertices from poly_idx up to the last ones written collapse to a point, so they draw
		/// nothing.
		/// </summary>
		public void SetLastUsePolyIdx(int poly_idx)
		{
			for (int i = poly_idx; i < m_last_poly_idx; i++) {
				m_verts[i] = Vector3.zero;
			}
			m_last_poly_idx = poly_idx;
		}

		/// <summary>
		/// A child sample's shared buffers are filled again from the start each frame.
		/// </summary>
		public override void CSU()
		{
			m_child_pi = 0;
		}

		private void Resize(int vert_num)
		{
			int old_num = m_max_poly_idx;
			System.Array.Resize(ref m_verts, vert_num);
			System.Array.Resize(ref m_uvs, vert_num);
			System.Array.Resize(ref m_colors, vert_num);
			int[] tris = new int[vert_num / 4 * 6];
			for (int q = 0; q < vert_num / 4; q++) {
				int vi = q * 4;
				if (vi >= old_num) {
					for (int j = 0; j < 4; j++) {
						m_uvs[vi + j] = m_init_uvs[j];
						m_colors[vi + j] = m_init_color;
					}
				}
				// (-x,-y) (-x,+y) (+x,-y), then (-x,+y) (+x,+y) (+x,-y).
				int ti = q * 6;
				tris[ti] = vi;
				tris[ti + 1] = vi + 2;
				tris[ti + 2] = vi + 1;
				tris[ti + 3] = vi + 2;
				tris[ti + 4] = vi + 3;
				tris[ti + 5] = vi + 1;
			}
			m_max_poly_idx = vert_num;
			m_mesh.vertices = m_verts;
			m_mesh.uv = m_uvs;
			m_mesh.colors = m_colors;
			m_mesh.triangles = tris;
		}
	}
}
