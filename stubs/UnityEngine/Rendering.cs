// Stands in for the Unity engine's rendering: Camera, Material, Mesh, Shader, Texture, Bounds,
// Plane, GeometryUtility and Graphics. Nothing is rendered: Graphics.DrawMesh records each call in
// Graphics.drawn for the host to read, with a copy of the mesh's vertices at the time of the call.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Camera : Component
    {
        static readonly List<Camera> ms_cameras = new List<Camera>();

        public bool isOrthoGraphic;
        public float fieldOfView = 60f;
        /// <summary>
        /// The aspect is fixed here, while in Unity it follows the screen or target texture unless
        /// a value is set.
        /// </summary>
        public float aspect = 16f / 9f;
        public float nearClipPlane = 0.3f;
        public float farClipPlane = 1000f;
        public float orthographicSize = 5f;

        public Camera()
        {
            ms_cameras.Add(this);
        }

        // The stand-in has no tags: the main camera is the first live camera made.
        public static Camera main
        {
            get
            {
                ms_cameras.RemoveAll(c => !c);
                return ms_cameras.Count > 0 ? ms_cameras[0] : null;
            }
        }
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, int> ms_property_ids = new Dictionary<string, int>();

        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            // Any name that is not empty gives a new shader here, while Unity's Shader.Find
            // returns null for a shader it cannot find.
            return new Shader { name = name };
        }

        public static int PropertyToID(string name)
        {
            int id;
            if (!ms_property_ids.TryGetValue(name, out id))
            {
                id = ms_property_ids.Count + 1;
                ms_property_ids.Add(name, id);
            }
            return id;
        }
    }

    // Art is not decoded: a texture is a blank placeholder carrying its name.
    public class Texture : Object
    {
    }

    public class Material : Object
    {
        // The values handed to SetFloat and SetColor, by property id.
        public readonly Dictionary<int, object> properties = new Dictionary<int, object>();

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader != null ? shader.name : "";
        }

        public Shader shader { get; private set; }
        public Texture mainTexture { get; set; }
        // Geometry, the engine's default queue for a shader that names none.
        public int renderQueue { get; set; } = 2000;

        public void SetFloat(int name_id, float value) { properties[name_id] = value; }
        public void SetColor(int name_id, Color value) { properties[name_id] = value; }
    }

    public class Mesh : Object
    {
        /// <summary>
        /// The getter returns the array that was set, not a copy as Unity's Mesh.vertices does, so
        /// later writes to that array show through the mesh.
        /// </summary>
        public Vector3[] vertices { get; set; }
        public Vector2[] uv { get; set; }
        public Color[] colors { get; set; }
        public int[] triangles { get; set; }
        public Bounds bounds { get; set; }
    }

    public struct Bounds
    {
        public Vector3 center;
        public Vector3 size;

        public Bounds(Vector3 center, Vector3 size)
        {
            this.center = center;
            this.size = size;
        }
    }

    public struct Plane
    {
        public Vector3 normal;
        public float distance;

        internal Plane(Vector3 normal, Vector3 point)
        {
            this.normal = normal.normalized;
            distance = -Vector3.Dot(this.normal, point);
        }

        public float GetDistanceToPoint(Vector3 point)
        {
            return Vector3.Dot(normal, point) + distance;
        }
    }

    public static class GeometryUtility
    {
        // Six planes with their normals into the frustum: left, right, bottom, top, near, far.
        public static Plane[] CalculateFrustumPlanes(Camera camera)
        {
            Transform t = camera.transform;
            Vector3 p = t.position;
            Vector3 f = t.forward;
            Vector3 u = t.up;
            Vector3 r = t.rotation * new Vector3(1f, 0f, 0f);
            Plane[] planes = new Plane[6];
            if (!camera.isOrthoGraphic)
            {
                float tan_v = (float)Math.Tan(camera.fieldOfView * 0.5f * Math.PI / 180.0);
                float tan_h = tan_v * camera.aspect;
                planes[0] = new Plane(r + f * tan_h, p);
                planes[1] = new Plane(-r + f * tan_h, p);
                planes[2] = new Plane(u + f * tan_v, p);
                planes[3] = new Plane(-u + f * tan_v, p);
            }
            else
            {
                float half_h = camera.orthographicSize;
                float half_w = half_h * camera.aspect;
                planes[0] = new Plane(r, p - r * half_w);
                planes[1] = new Plane(-r, p + r * half_w);
                planes[2] = new Plane(u, p - u * half_h);
                planes[3] = new Plane(-u, p + u * half_h);
            }
            planes[4] = new Plane(f, p + f * camera.nearClipPlane);
            planes[5] = new Plane(-f, p + f * camera.farClipPlane);
            return planes;
        }
    }

    public class DrawnMesh
    {
        public Mesh mesh;
        public Vector3[] vertices;
        public Vector3 position;
        public Quaternion rotation;
        public Material material;
        public int layer;
        public Camera camera;
    }

    public static class Graphics
    {
        public static readonly List<DrawnMesh> drawn = new List<DrawnMesh>();

        public static void DrawMesh(Mesh mesh, Vector3 position, Quaternion rotation, Material material, int layer, Camera camera)
        {
            drawn.Add(new DrawnMesh
            {
                mesh = mesh,
                vertices = mesh.vertices == null ? null : (Vector3[])mesh.vertices.Clone(),
                position = position,
                rotation = rotation,
                material = material,
                layer = layer,
                camera = camera,
            });
        }
    }
}
