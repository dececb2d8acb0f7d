/*
 * Class-only attribute that tags a class with a fixed name string, read back through Name.
 */
using System;

namespace UnityEngine.UI.ProceduralImage
{
    [AttributeUsage (AttributeTargets.Class)]
    public class ModifierID : System.Attribute
    {
        private string name;

        public ModifierID (string name)
        {
            this.name = name;
        }

        public string Name { get { return name; } }
    }
}
