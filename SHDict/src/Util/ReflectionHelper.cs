/*
 * Loads an assembly by path and instantiates a named type from it, or tests a type for an
 * interface by name.
 */
using System;
using System.Reflection;

namespace ZALNEZA.TELNORIA.Util
{
    public sealed class ReflectionHelper
    {
        public static object CreateInstance(string AssemblyPath,
                                            string FullTypeName)
        {
            Assembly assem = Assembly.LoadFrom(AssemblyPath);
            Type type = assem.GetType(FullTypeName);
            // If the name is not found, GetType returns null and this call throws. The type also
            // needs a public parameterless constructor.
            return Activator.CreateInstance(type);
        }

        public static bool HasInterface(Type t,
                                        string Interface)
        {
            System.Type interfaceType = t.GetInterface(Interface);

            // GetInterface returns null when t does not implement the named interface.
            return !(interfaceType == null);
        }
    }
}
