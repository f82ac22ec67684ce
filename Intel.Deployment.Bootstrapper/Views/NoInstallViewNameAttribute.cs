using System;

namespace Intel.Deployment.Bootstrapper.Views
{
    /// <summary>
    /// The name a view is listed under in the no-install navigation window.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = true, AllowMultiple = false)]
    public sealed class NoInstallViewNameAttribute : Attribute
    {
        public NoInstallViewNameAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }
}
