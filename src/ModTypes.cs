using System;
using System.Reflection;

namespace CyveTix;

/// <summary>
/// Type lookup that never throws: only the named assembly is asked for the type.
/// </summary>
internal static class ModTypes
{
    public static Type Find(string assemblyName, string fullName)
    {
        Assembly[] assemblies;
        try
        {
            assemblies = AppDomain.CurrentDomain.GetAssemblies();
        }
        catch (Exception)
        {
            return null;
        }

        foreach (var asm in assemblies)
        {
            string name;
            try
            {
                name = asm.GetName().Name;
            }
            catch (Exception)
            {
                // An assembly whose name cannot be read is skipped and does not end the search.
                continue;
            }

            if (name != assemblyName)
                continue;
            try
            {
                // Only the first assembly with a matching name is tried; a null result is not
                // followed by a search of others.
                return asm.GetType(fullName, throwOnError: false);
            }
            catch (Exception)
            {
                return null;
            }
        }
        return null;
    }
}
