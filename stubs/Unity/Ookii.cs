// Stand-in for the Ookii.Dialogs namespace: the app imports it and uses nothing of it.
namespace Ookii.Dialogs { internal static class Imported { } }
