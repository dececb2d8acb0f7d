// Stand-in (compile surface, to be filled)
using System;
using System.Collections;
using System.Collections.Generic;
namespace UnityEngine
{
    public class Object
    {
        public string name { get; set; }
        public static void Destroy(Object obj) { }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object { throw null; }
    }
    public class Component : Object
    {
        public GameObject gameObject { get; }
        public Transform transform { get; }
        public T GetComponent<T>() { throw null; }
        public T GetComponentInChildren<T>() { throw null; }
        public T[] GetComponentsInChildren<T>() { throw null; }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { throw null; }
        public T GetComponentInParent<T>() { throw null; }
        public T[] GetComponentsInParent<T>(bool includeInactive) { throw null; }
        public void SendMessage(string methodName) { }
        public void SendMessage(string methodName, object value) { }
    }
    public class Behaviour : Component
    {
        public bool enabled { get; set; }
    }
    public class MonoBehaviour : Behaviour
    {
        public void Invoke(string methodName, float time) { }
        public void CancelInvoke(string methodName) { }
        public Coroutine StartCoroutine(IEnumerator routine) { throw null; }
    }
    public sealed class Coroutine { }
    public sealed class GameObject : Object
    {
        public Transform transform { get; }
        public GameObject gameObject { get; }
        public bool activeSelf { get; }
        public bool activeInHierarchy { get; }
        [Obsolete("GameObject.active is obsolete. Use GameObject.SetActive(), GameObject.activeSelf or GameObject.activeInHierarchy.")]
        public bool active { get; set; }
        public void SetActive(bool value) { }
        public T GetComponent<T>() { throw null; }
        public T GetComponentInChildren<T>() { throw null; }
        public T GetComponentInChildren<T>(bool includeInactive) { throw null; }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { throw null; }
    }
    public class Transform : Component
    {
        public Transform parent { get; set; }
        public int childCount { get; }
        public Transform GetChild(int index) { throw null; }
        public int GetSiblingIndex() { throw null; }
        public void SetParent(Transform parent, bool worldPositionStays) { }
        public Vector3 position { get; set; }
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; }
        public Vector3 localEulerAngles { get; set; }
        public Vector3 lossyScale { get; }
    }
    public sealed class RectTransform : Transform
    {
        public Rect rect { get; }
        public Vector2 sizeDelta { get; set; }
        public Vector2 anchoredPosition { get; set; }
        public void GetWorldCorners(Vector3[] fourCornersArray) { }
    }
    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }
    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { }
        public void Apply() { }
        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight) { throw null; }
        public void SetPixels(Color[] colors) { }
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors) { }
    }
    public static class ImageConversion
    {
        public static byte[] EncodeToPNG(this Texture2D tex) { throw null; }
        public static bool LoadImage(this Texture2D tex, byte[] data) { throw null; }
    }
    public sealed class WebCamTexture : Texture
    {
        public Color[] GetPixels() { throw null; }
        public void Play() { }
        public void Pause() { }
    }
    public sealed class Sprite : Object
    {
        public Texture2D texture { get; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) { throw null; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) { throw null; }
    }
    public sealed class Camera : Behaviour
    {
        public void Render() { }
    }
    public class Renderer : Component { }
    public sealed class LineRenderer : Renderer
    {
        public Color startColor { get; set; }
        public Color endColor { get; set; }
        public int positionCount { get; set; }
        public void SetPositions(Vector3[] positions) { }
    }
    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; }
    }
    public struct Color
    {
        public float r, g, b, a;   // only .a is accessed directly
        public Color(float r, float g, float b, float a) { }
        public static Color white { get; }
        public static Color clear { get; }
        public static Color red { get; }
        public static Color green { get; }
        public static Color blue { get; }
    }
    public struct Color32
    {
        public Color32(byte r, byte g, byte b, byte a) { }
        public static implicit operator Color(Color32 c) { throw null; }
    }
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { }
        public static Vector2 zero { get; }
        public static Vector2 one { get; }
        public static Vector2 Scale(Vector2 a, Vector2 b) { throw null; }
        public static Vector2 operator *(Vector2 a, float d) { throw null; }
        public static Vector2 operator /(Vector2 a, float d) { throw null; }
        public static implicit operator Vector2(Vector3 v) { throw null; }
        public static implicit operator Vector3(Vector2 v) { throw null; }
    }
    public struct Vector3
    {
        public float x, y, z;   // only .x/.y are accessed directly
        public Vector3(float x, float y, float z) { }
        public Vector3(float x, float y) { }
        public static Vector3 zero { get; }
        public static Vector3 forward { get; }
        public static Vector3 operator +(Vector3 a, Vector3 b) { throw null; }
        public static Vector3 operator -(Vector3 a, Vector3 b) { throw null; }
        public static Vector3 operator *(Vector3 a, float d) { throw null; }
    }
    public struct Quaternion
    {
        public static Quaternion identity { get; }
        public static Quaternion Euler(Vector3 euler) { throw null; }
    }
    public struct Rect
    {
        public Rect(float x, float y, float width, float height) { }
        public float width { get; set; }
        public float height { get; set; }
        public Vector2 size { get; set; }
    }
    public class RectOffset
    {
        public RectOffset(int left, int right, int top, int bottom) { }
        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
    }
    public enum TextureFormat { ARGB32 = 5, RGB24 = 3 }
    public enum TextureWrapMode { Clamp = 1 }
    public enum RuntimePlatform { WindowsEditor = 7, IPhonePlayer = 8, Android = 11 }
    public enum KeyCode { Tab = 9, Return = 13, Escape = 27, RightShift = 303, LeftShift = 304, LeftControl = 306 }   // Escape: only inside #if UNITY_ANDROID (ManagerMobile.cs:278)
    public sealed class SleepTimeout
    {
        public const int NeverSleep = -1;
        public const int SystemSetting = -2;
    }
    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction { public WaitForSeconds(float seconds) { } }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public class AsyncOperation : YieldInstruction { }
    public static class Application
    {
        public static string persistentDataPath { get; }
        public static string streamingAssetsPath { get; }
        public static string version { get; }
        public static RuntimePlatform platform { get; }
        public static bool isEditor { get; }
        public static int targetFrameRate { get; set; }
        public static void OpenURL(string url) { }
        public static void Quit() { }
    }
    public static class Debug
    {
        public static void Log(object message) { }
        public static void LogError(object message) { }
    }
    public static class JsonUtility
    {
        public static string ToJson(object obj) { throw null; }
        public static T FromJson<T>(string json) { throw null; }
    }
    public static class Time
    {
        public static float time { get; }
        public static float deltaTime { get; }
    }
    public static class PlayerPrefs
    {
        public static int GetInt(string key, int defaultValue) { throw null; }
        public static void SetInt(string key, int value) { }
        public static string GetString(string key, string defaultValue) { throw null; }
        public static void SetString(string key, string value) { }
        public static void Save() { }
    }
    public static class Input
    {
        public static bool GetKey(KeyCode key) { throw null; }
        public static bool GetKeyDown(KeyCode key) { throw null; }
        public static bool GetMouseButton(int button) { throw null; }
        public static bool GetMouseButtonDown(int button) { throw null; }
        public static Vector3 mousePosition { get; }
        public static int touchCount { get; }
    }
    public struct Mathf
    {
        public static int Abs(int value) { throw null; }
        public static int Min(int a, int b) { throw null; }
        public static int CeilToInt(float f) { throw null; }
    }
    public static class Random
    {
        public static float Range(float minInclusive, float maxInclusive) { throw null; }
        public static int Range(int minInclusive, int maxExclusive) { throw null; }
    }
    public sealed class Screen
    {
        public static int width { get; }
        public static int height { get; }
        public static bool fullScreen { get; set; }
        public static int sleepTimeout { get; set; }
    }
    public static class Resources
    {
        public static Object[] FindObjectsOfTypeAll(Type type) { throw null; }
        public static AsyncOperation UnloadUnusedAssets() { throw null; }
    }
    public static class RemoteSettings
    {
        public static event Action<bool, bool, int> Completed;
        public static float GetFloat(string key) { throw null; }
    }
    public sealed class SystemInfo
    {
        public static string deviceUniqueIdentifier { get; }
    }
    public sealed class WWWForm
    {
        public void AddField(string fieldName, string value) { }
    }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute { public RequireComponent(Type requiredComponent) { } }
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class ContextMenu : Attribute { public ContextMenu(string itemName) { } }
}
