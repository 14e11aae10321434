using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using HarmonyLib;

/// <summary>
/// One report per problem, instead of a message for every frame.
/// When one of our own checks can't do its job, it says so once (up to <see cref="MaxReports"/> reports in all)
/// and quietly does what it did before.
/// </summary>
internal static class RhSafe
{
    private static ManualLogSource _log;

    private static ManualLogSource Log
    {
        get
        {
            if (_log == null)
                _log = Logger.CreateLogSource(typeof(RhSafe).Assembly.GetName().Name + " (checks)");
            return _log;
        }
    }

    private const int MaxReports = 300;
    private static readonly HashSet<string> _said = new HashSet<string>();

    /// <summary>
    /// Any failure while logging is swallowed, so reporting a problem never becomes a new one for
    /// the caller.
    /// </summary>
    private static void Warn(string key, string text)
    {
        try
        {
            // Warnings can come from more than one thread, so the set is only touched under this
            // lock.
            lock (_said)
            {
                // The cap is checked before Add, so once 300 distinct keys are stored every later
                // warning is dropped, new or not. A key already seen returns silently.
                if (_said.Count >= MaxReports) return;
                if (!_said.Add(key)) return;
            }
            Log.LogWarning(text);
        }
        catch
        {
            // Never throws onward
        }
    }

    private static string Where(string file, int line)
        => Path.GetFileName(file) + ":" + line;

    /// <summary>
    /// Use inside an empty catch.  Says what the code was doing and what it fell back to.
    /// </summary>
    public static void Swallowed(
        Exception e,
        [CallerFilePath] string file = "",
        [CallerLineNumber] int line = 0,
        [CallerMemberName] string member = "")
    {
        string where = Where(file, line);
        string frame = e?.StackTrace?.Split('\n')[0]?.Trim() ?? "";
        Warn("catch " + where,
            "Handled error in " + member + " (" + where + "): " +
            (e?.GetType().Name) + ": " + (e != null ? e.Message : null) + " " + frame);
    }

    // Stand-ins, so a reference never comes back as null.
    private static class Holder<F> { public static F Value; }
    private static ref F Dummy<T, F>(T instance) { return ref Holder<F>.Value; }
    private static ref F DummyStatic<F>() { return ref Holder<F>.Value; }

    /// <summary>
    /// For fields read every frame.
    /// </summary>
    public static AccessTools.FieldRef<T, F> FieldRef<T, F>(
        string name,
        [CallerFilePath] string file = "",
        [CallerLineNumber] int line = 0)
    {
        try
        {
            return AccessTools.FieldRefAccess<T, F>(name);
        }
        catch (Exception e)
        {
            // The key is the type and field name rather than the call site, so the same missing
            // field is reported once however many places ask for it.
            Warn("field " + typeof(T).FullName + "." + name,
                typeof(T).Name + "." + name + " (as " + typeof(F).Name + ") can't be read (" +
                Where(file, line) + "): " + e.GetBaseException().Message +
                ". What uses it is switched off.");
            return Dummy<T, F>;
        }
    }

    /// <summary>
    /// Same again, for when the field is looked up ahead of time.
    /// </summary>
    public static AccessTools.FieldRef<T, F> FieldRef<T, F>(
        FieldInfo field,
        [CallerFilePath] string file = "",
        [CallerLineNumber] int line = 0)
    {
        try
        {
            if (field != null)
                return AccessTools.FieldRefAccess<T, F>(field);
        }
        catch (Exception e)
        {
            Warn("field " + field?.DeclaringType?.FullName + "." + field?.Name,
                field?.DeclaringType?.Name + "." + field?.Name + " can't be read (" +
                Where(file, line) + "): " + e.GetBaseException().Message +
                ". What uses it is switched off.");
            return Dummy<T, F>;
        }
        // This is reached only when field was null. Having no name, the key falls back to the call
        // site.
        Warn("field null " + Where(file, line),
            "A field looked up at " + Where(file, line) + " wasn't found. What uses it is switched off.");
        return Dummy<T, F>;
    }

    /// <summary>
    /// Same, for static fields.
    /// </summary>
    public static AccessTools.FieldRef<F> StaticFieldRef<F>(
        Type type,
        string name,
        [CallerFilePath] string file = "",
        [CallerLineNumber] int line = 0)
    {
        try
        {
            var field = type != null ? AccessTools.Field(type, name) : null;
            if (field != null)
                return AccessTools.StaticFieldRefAccess<F>(field);
            Warn("static " + type?.FullName + "." + name,
                type?.Name + "." + name + " wasn't found (" + Where(file, line) + "). What uses it is switched off.");
        }
        catch (Exception e)
        {
            // This uses the same key as the not-found warning, so a static field gives at most one
            // report either way.
            Warn("static " + type?.FullName + "." + name,
                type?.Name + "." + name + " (as " + typeof(F).Name + ") can't be read (" +
                Where(file, line) + "): " + e.GetBaseException().Message +
                ". What uses it is switched off.");
        }
        return DummyStatic<F>;
    }

    /// <summary>
    /// For a call worth making every frame, made through <see cref="AccessTools.MethodDelegate{D}"/>.
    /// Says so and keeps going when the method can't be found.
    /// </summary>
    public static D MethodDelegate<D>(
        MethodInfo method,
        [CallerFilePath] string file = "",
        [CallerLineNumber] int line = 0) where D : Delegate
    {
        try
        {
            if (method != null)
                return AccessTools.MethodDelegate<D>(method);
            Warn("method null " + Where(file, line),
                "A method looked up at " + Where(file, line) + " wasn't found. What uses it is switched off.");
        }
        catch (Exception e)
        {
            Warn("method " + method?.DeclaringType?.FullName + "." + method?.Name,
                method?.DeclaringType?.Name + "." + method?.Name + " can't be called (" +
                Where(file, line) + "): " + e.GetBaseException().Message +
                ". What uses it is switched off.");
        }
        // Unlike the field helpers, failure gives null here, so callers must check before
        // invoking.
        return null;
    }
}
