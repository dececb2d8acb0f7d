using System;

namespace Ivy
{
    /// <summary>
    /// Marks a scene object's class as the one instance ManagerMobile hands out, and the public fields
    /// that ManagerMobile fills with it (ManagerMobile.InitSingletons).
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Field, Inherited = true)]
    public class SingletonAttribute : Attribute
    {
    }
}
