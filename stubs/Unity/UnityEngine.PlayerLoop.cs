// Stand-in for Unity's UnityEngine.PlayerLoop namespace: the app imports it and uses nothing of it.
namespace UnityEngine.PlayerLoop { internal static class Imported { } }
