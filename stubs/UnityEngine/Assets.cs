// Stands in for the Unity engine's Resources, TextAsset, AudioClip, AudioSource, Debug and Random.
// Resources.Load reads Resources/<name>.<any extension> under the working directory. Sound is not
// decoded or played: a clip is a placeholder carrying its name, and AudioSource.Play marks the source
// as playing and records it in AudioSource.played for the host to read.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public class TextAsset : Object
    {
        public TextAsset(byte[] bytes)
        {
            this.bytes = bytes;
        }

        public byte[] bytes { get; private set; }
    }

    public class AudioClip : Object
    {
    }

    public class AudioSource : Component
    {
        public static readonly List<AudioSource> played = new List<AudioSource>();

        public AudioClip clip { get; set; }
        public bool loop { get; set; }
        public float volume { get; set; } = 1f;
        public bool playOnAwake { get; set; } = true;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public bool isPlaying { get; private set; }

        public void Play()
        {
            isPlaying = clip != null;
            if (isPlaying) played.Add(this);
        }
    }

    public static class Resources
    {
        public static Object Load(string path, Type system_type)
        {
            if (string.IsNullOrEmpty(path)) return null;
            string file = Path.Combine("Resources", path);
            string dir = Path.GetDirectoryName(file);
            if (!Directory.Exists(dir)) return null;
            string[] found = Directory.GetFiles(dir, Path.GetFileName(file) + ".*");
            if (found.Length == 0) return null;
            string name = Path.GetFileName(path);
            if (system_type == typeof(TextAsset)) return new TextAsset(File.ReadAllBytes(found[0])) { name = name };
            if (system_type == typeof(Texture)) return new Texture { name = name };
            if (system_type == typeof(AudioClip)) return new AudioClip { name = name };
            return null;
        }
    }

    public static class Debug
    {
        // The stand-in runs as a development build.
        public static bool isDebugBuild { get { return true; } }

        public static void Log(object message) { Console.WriteLine(message); }
        public static void LogError(object message) { Console.Error.WriteLine(message); }
    }

    public static class Random
    {
        static readonly System.Random ms_random = new System.Random();

        // Both ends included.
        public static float Range(float min, float max)
        {
            double t = ms_random.Next(0, int.MaxValue) / (double)(int.MaxValue - 1);
            return (float)(min + (max - min) * t);
        }

        // The upper end excluded.
        public static int Range(int min, int max)
        {
            return max > min ? ms_random.Next(min, max) : min;
        }
    }
}
