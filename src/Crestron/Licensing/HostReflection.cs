/*
 * Resolves a type by its full name without a compile-time reference, so the calling code runs both
 * on a Crestron processor and elsewhere; a null result means the type is not available.
 */
using System;
using System.Reflection;

namespace EvvoNia.Crestron.Licensing
{
    /// <summary>
    /// Finds a type by full name in the loaded assemblies, then in SimplSharpHelperInterface.
    /// </summary>
    internal static class HostReflection
    {
        public static Type FindType(string fullName)
        {
            // The first match in load order wins, and an assembly that throws while being searched
            // is skipped.
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type type;
                try
                {
                    type = assembly.GetType(fullName, false);
                }
                catch
                {
                    continue;
                }
                if (type != null)
                {
                    return type;
                }
            }
            try
            {
                // The assembly-qualified form lets Type.GetType try to load that assembly by name;
                // any failure gives null.
                return Type.GetType(fullName + ", SimplSharpHelperInterface", false);
            }
            catch
            {
                return null;
            }
        }
    }
}
