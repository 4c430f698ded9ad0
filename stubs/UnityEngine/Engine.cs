// Stand-in for UnityEngine's Debug, Time, Application and the player loop. Frame.Step is the
// stand-in's own call: one frame of Update and LateUpdate on every active behaviour, then
// Canvas.willRenderCanvases; the host or a test calls it where the engine would run a frame.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class Debug
    {
        /// <summary>Stand-in only: every line logged, in order, as "[Level] text".</summary>
        public static readonly List<string> Lines = new List<string>();
        public static void Write(string level, object msg)
        {
            string line = "[" + level + "] " + msg;
            lock (Lines) Lines.Add(line);
            Console.WriteLine(line);
        }
        public static void Log(object msg) => Write("Info", msg);
        public static void LogWarning(object msg) => Write("Warning", msg);
        public static void LogError(object msg) => Write("Error", msg);
        public static void LogException(Exception e) => Write("Error", e);
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; } = 1f / 60f;
        public static float unscaledDeltaTime => deltaTime;
        public static float time { get; internal set; }
        public static float unscaledTime => time;
        public static float realtimeSinceStartup => time;
        public static double timeAsDouble => time;
        public static double unscaledTimeAsDouble => time;
        public static int frameCount { get; internal set; }
        public static float timeScale { get; set; } = 1f;
    }

    public static class Application
    {
        public static bool isBatchMode => true;
        public static string version => "stand-in";
        public static int targetFrameRate { get; set; } = 60;
    }

    /// <summary>Stand-in only: the engine's player loop, one frame a call.</summary>
    public static class Frame
    {
        public static event Action BeforeUpdate;
        public static void Step(float dt = 1f / 60f)
        {
            Time.deltaTime = dt;
            Time.time += dt;
            Time.frameCount++;
            BeforeUpdate?.Invoke();
            var behaviours = Object.All<MonoBehaviour>();
            foreach (var b in behaviours) if (b && b.isActiveAndEnabled) b.RunUpdate();
            foreach (var b in behaviours) if (b && b.isActiveAndEnabled) b.RunLateUpdate();
            Canvas.RaiseWillRender();
            Input.EndFrame();
        }
        public static void Steps(int n) { for (int i = 0; i < n; i++) Step(); }
    }
}
