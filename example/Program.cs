// Does the engine's part for one effect file, on the stand-in in stubs/UnityEngine: a camera, the
// file handed to zenderiaFXManager through GetBinaryDataDelegate, and frames stepped at 60 a second,
// printing what each frame draws and which sounds it plays.
using System;
using System.IO;
using UnityEngine;
using weltador;

static class Program
{
    const int MAX_FRAMES = 600;

    static int Main(string[] args)
    {
        if (args.Length != 1)
        {
            Console.Error.WriteLine("usage: dotnet run --project example -- <effect file>");
            return 2;
        }
        string path = Path.GetFullPath(args[0]);
        string fx_name = Path.GetFileNameWithoutExtension(path);
        // Resources.Load reads the Resources folder that ships beside the program.
        Directory.SetCurrentDirectory(AppContext.BaseDirectory);

        GameObject camera_object = new GameObject();
        camera_object.transform.position = new Vector3(0f, 0f, -5f);
        camera_object.AddComponent<Camera>();

        zenderiaFXManager.GetBinaryDataDelegate = name =>
            name == fx_name && File.Exists(path) ? new TextAsset(File.ReadAllBytes(path)) : null;
        zenderiaFX fx = zenderiaFXManager.Create(fx_name);
        if (fx == null)
        {
            Console.WriteLine("no effect named " + fx_name + ": " + path + " not found");
            return 1;
        }

        int frame = 0;
        while (frame < MAX_FRAMES && fx)
        {
            EngineLoop.Step(1f / 60f);
            frame++;
            foreach (DrawnMesh draw in Graphics.drawn)
            {
                Console.WriteLine("frame " + frame + ": draw " + DrawnVertices(draw.vertices) + " vertices at " + draw.position
                    + ", shader " + draw.material.shader.name + ", texture " + (draw.material.mainTexture ? draw.material.mainTexture.name : "none"));
            }
            foreach (AudioSource source in AudioSource.played)
            {
                Console.WriteLine("frame " + frame + ": sound " + source.clip.name);
            }
            Graphics.drawn.Clear();
            AudioSource.played.Clear();
            if (fx.IsEnd()) break;
        }
        Console.WriteLine(fx && fx.IsEnd() ? "ended at frame " + frame : "still playing after " + frame + " frames");

        zenderiaFXManager.DeleteAll();
        Console.WriteLine("FxNum after DeleteAll: " + zenderiaFXManager.FxNum);
        return 0;
    }

    // Vertices of the quads that draw something; the rest collapse to one point.
    static int DrawnVertices(Vector3[] verts)
    {
        int n = 0;
        for (int i = 0; i + 3 < verts.Length; i += 4)
        {
            if (!verts[i].Equals(verts[i + 1]) || !verts[i].Equals(verts[i + 2]) || !verts[i].Equals(verts[i + 3])) n += 4;
        }
        return n;
    }
}
