namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// The compiler looks for this type by name when it emits extension methods.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Class | AttributeTargets.Method, Inherited = false, AllowMultiple = false)]
    public class ExtensionAttribute : Attribute
    {
    }
}
