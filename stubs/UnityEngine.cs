// Stand-in for UnityEngine (the game engine), which cannot be had here: only the Mathf and Time
// members the mod calls.
using System;
using System.Diagnostics;

namespace UnityEngine
{
    public static class Mathf
    {
        public static int Clamp(int value, int min, int max)
        {
            return value < min ? min : value > max ? max : value;
        }

        public static float Clamp(float value, float min, float max)
        {
            return value < min ? min : value > max ? max : value;
        }

        public static int Max(int a, int b)
        {
            return a > b ? a : b;
        }

        public static float Max(float a, float b)
        {
            return a > b ? a : b;
        }

        /// <summary>A half rounds to the even number, as in Unity.</summary>
        public static int RoundToInt(float f)
        {
            return (int)Math.Round(f);
        }
    }

    public static class Time
    {
        private static readonly DateTime Startup = Process.GetCurrentProcess().StartTime.ToUniversalTime();

        /// <summary>Seconds of real time since the process started.</summary>
        public static float realtimeSinceStartup
        {
            get { return (float)(DateTime.UtcNow - Startup).TotalSeconds; }
        }
    }
}
