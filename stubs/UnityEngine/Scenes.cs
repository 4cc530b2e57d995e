// Stand-in for the Unity engine API (not Unity): one active scene at a time (EngineLoop.Boot makes it).
using System;

namespace UnityEngine.SceneManagement
{
    /// <summary>
    /// Scenes are equal by handle alone, and SceneManager holds a single active scene with handle
    /// 1, so sceneCount is never more than one.
    /// </summary>
    public struct Scene : IEquatable<Scene>
    {
        internal int m_Handle; string m_Name;
        internal Scene(int handle, string name) { m_Handle = handle; m_Name = name; }
        public string name => m_Name;
        public bool IsValid() => m_Handle != 0;
        public static bool operator ==(Scene a, Scene b) => a.m_Handle == b.m_Handle;
        public static bool operator !=(Scene a, Scene b) => a.m_Handle != b.m_Handle;
        public bool Equals(Scene other) => m_Handle == other.m_Handle;
        public override bool Equals(object other) => other is Scene s && Equals(s);
        public override int GetHashCode() => m_Handle;
    }

    public static class SceneManager
    {
        internal static Scene s_Active = new Scene(1, "");
        internal static Scene Of(int handle) => handle == s_Active.m_Handle ? s_Active : new Scene(handle, null);
        public static int sceneCount => s_Active.IsValid() ? 1 : 0;
        public static Scene GetActiveScene() => s_Active;
        public static void MoveGameObjectToScene(GameObject go, Scene scene) { if (go.m_Scene != scene.m_Handle) World.MoveToScene(go, scene.m_Handle); }
    }
}
