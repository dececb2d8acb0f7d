// Stand-in for UnityEngine's device and engine services: Input, Screen, SleepTimeout, SystemInfo, RemoteSettings, WWWForm, Camera, LineRenderer, CanvasGroup
using System;
using System.Collections.Generic;
using System.Text;
namespace UnityEngine
{
    public sealed class SleepTimeout
    {
        public const int NeverSleep = -1;
        public const int SystemSetting = -2;
    }

    // No keyboard, mouse or touch: only keys the start presses with PressKey, down for one frame.
    public static class Input
    {
        static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();

        public static void PressKey(KeyCode key)
        {
            Player.Post(() =>
            {
                down.Add(key);
                Player.Post(() => down.Remove(key));
            });
        }
        public static bool GetKey(KeyCode key)
        {
            return down.Contains(key);
        }
        public static bool GetKeyDown(KeyCode key)
        {
            return down.Contains(key);
        }
        public static bool GetMouseButton(int button)
        {
            return false;
        }
        public static bool GetMouseButtonDown(int button)
        {
            return false;
        }
        public static Vector3 mousePosition { get { return Vector3.zero; } }
        public static int touchCount { get { return 0; } }
    }

    public sealed class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
        public static bool fullScreen { get; set; }
        public static int sleepTimeout { get; set; } = SleepTimeout.SystemSetting;
    }

    public sealed class SystemInfo
    {
        // The stand-in player has no hardware id, so the app makes its own and keeps it in its data
        // folder; two data folders are two devices.
        public static string deviceUniqueIdentifier
        {
            get { return ""; }
        }
    }

    // No remote configuration: nothing is fetched, so Completed is never raised and every value is 0.
    public static class RemoteSettings
    {
        public static event Action<bool, bool, int> Completed;
        public static float GetFloat(string key)
        {
            return 0f;
        }
    }

    public sealed class WWWForm
    {
        internal readonly List<KeyValuePair<string, string>> fields = new List<KeyValuePair<string, string>>();
        public void AddField(string fieldName, string value)
        {
            fields.Add(new KeyValuePair<string, string>(fieldName, value ?? ""));
        }
    }

    public sealed class Camera : Behaviour
    {
        public void Render()
        {
        }
    }

    public class Renderer : Component
    {
    }

    public sealed class LineRenderer : Renderer
    {
        Vector3[] positions = new Vector3[0];
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public int positionCount
        {
            get { return positions.Length; }
            set { Array.Resize(ref positions, value); }
        }
        public void SetPositions(Vector3[] positions)
        {
            Array.Copy(positions, this.positions, Math.Min(positions.Length, this.positions.Length));
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
    }
}
