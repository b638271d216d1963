namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// Lets the compiler emit init accessors (DeviceData) for net48, whose base library lacks this type.
    /// </summary>
    internal static class IsExternalInit
    {
    }
}
