// Stand-in for SFB (gkngkc/UnityStandaloneFileBrowser), the native file dialogs: they return the paths the start queued, or none (cancelled)
using System.Collections.Generic;
namespace SFB
{
    public struct ExtensionFilter
    {
        public string Name;
        public string[] Extensions;
        public ExtensionFilter(string filterName, params string[] filterExtensions)
        {
            Name = filterName;
            Extensions = filterExtensions;
        }
    }

    public class StandaloneFileBrowser
    {
        static readonly Queue<string[]> answers = new Queue<string[]>();

        // What the next dialog returns (the start's `file <path>` command).
        public static void Enqueue(params string[] paths)
        {
            lock (answers)
            {
                answers.Enqueue(paths);
            }
        }
        public static string[] OpenFilePanel(string title, string directory, ExtensionFilter[] extensions, bool multiselect)
        {
            return Next();
        }
        public static string[] OpenFolderPanel(string title, string directory, bool multiselect)
        {
            return Next();
        }
        static string[] Next()
        {
            lock (answers)
            {
                return answers.Count > 0 ? answers.Dequeue() : new string[0];
            }
        }
    }
}
