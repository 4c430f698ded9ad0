using System;
using System.Collections.Generic;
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
    private const BindingFlags Declared = BindingFlags.Public | BindingFlags.NonPublic
        | BindingFlags.Static | BindingFlags.Instance | BindingFlags.DeclaredOnly;
    private static readonly HashSet<string> Logged = new HashSet<string>();
    private static readonly Dictionary<string, FieldInfo> FieldCache = new Dictionary<string, FieldInfo>();

    // The first of the full names that any loaded assembly resolves.
    public static Type FindAny(params string[] fullNames)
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

        foreach (string fullName in fullNames)
            foreach (var asm in assemblies)
            {
                try
                {
                    Type t = asm.GetType(fullName, throwOnError: false);
                    if (t != null)
                        return t;
                }
                catch (Exception)
                {
                    // An assembly that cannot answer is skipped.
                }
            }
        return null;
    }

    // One warning per feature and missing member, however often it is asked.
    public static void LogMissing(string feature, string what)
    {
        if (Logged.Add(feature + "|" + what))
            UnityEngine.Debug.LogWarning("[CyveTix] " + feature + ": " + what + " not found; the feature stays off.");
    }

    // A method declared on t itself. With no argument types, the first of that name is taken,
    // so overloads do not throw.
    public static MethodInfo DeclaredMethod(Type t, string name, params Type[] args)
    {
        if (t == null)
            return null;
        try
        {
            if (args != null && args.Length > 0)
                return t.GetMethod(name, Declared, null, args, null);
            foreach (var m in t.GetMethods(Declared))
                if (m.Name == name)
                    return m;
        }
        catch (Exception)
        {
        }
        return null;
    }

    public static MethodInfo FirstMethod(Type t, params string[] names)
    {
        foreach (string name in names)
        {
            MethodInfo m = DeclaredMethod(t, name);
            if (m != null)
                return m;
        }
        return null;
    }

    public static FieldInfo DeclaredField(Type t, string name)
    {
        try
        {
            return t?.GetField(name, Declared);
        }
        catch (Exception)
        {
            return null;
        }
    }

    // A field of t or of a base type; answers are cached, as callers ask every frame.
    public static FieldInfo Field(Type t, string name)
    {
        if (t == null)
            return null;
        string key = t.AssemblyQualifiedName + "|" + name;
        if (FieldCache.TryGetValue(key, out FieldInfo cached))
            return cached;
        FieldInfo f = null;
        for (Type cur = t; cur != null && f == null; cur = cur.BaseType)
            f = DeclaredField(cur, name);
        FieldCache[key] = f;
        return f;
    }

    public static FieldInfo FirstField(Type t, params string[] names)
    {
        foreach (string name in names)
        {
            FieldInfo f = DeclaredField(t, name);
            if (f != null)
                return f;
        }
        return null;
    }
}
