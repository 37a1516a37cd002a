// Stand-in for the Unity engine (UnityEngine), the host engine the middleware was first written for.
// It holds only what src/ uses: Debug.Log / Debug.LogError write to standard error, and Vector3 / Vector4
// are plain float structs, as Tracking.cs marshals them to the native tracking library.
using System;

namespace UnityEngine
{
    public static class Debug
    {
        public static void Log(object message)
        {
            Console.Error.WriteLine(message);
        }

        public static void LogError(object message)
        {
            Console.Error.WriteLine(message);
        }
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }
    }

    public struct Vector4
    {
        public float x;
        public float y;
        public float z;
        public float w;
    }
}
