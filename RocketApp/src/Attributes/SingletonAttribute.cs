using System;

namespace RocketApp.Attributes
{
    /// <summary>
    /// Marks a service that the application keeps one instance of.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class SingletonAttribute : Attribute
    {
    }
}
