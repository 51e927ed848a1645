// Stand-in for Mono.Android: the attribute by which the phone stand-in finds the app's Resource class.
using System;

namespace Android.Runtime
{
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public class ResourceDesignerAttribute : Attribute
    {
        public ResourceDesignerAttribute(string fullName) => FullName = fullName;
        public string FullName { get; }
        public bool IsApplication { get; set; }
    }
}
