// Plain stand-in of the Godot API for building and running the client without the engine:
// GodotObject, StringName and Callable. Deferred calls wait in a queue that
// SceneTree.ProcessFrame flushes; method and signal names are Godot's snake_case names, found
// on the C# type by reflection.
using System.Reflection;

namespace Godot;

public class GodotObject
{
    internal bool _freed;

    public GodotObject() { }

    public static bool IsInstanceValid(GodotObject? instance) => instance != null && !instance._freed;

    public virtual bool IsQueuedForDeletion() => false;

    public virtual void _Notification(int what) { }

    /// <summary>Calls the method (Godot name, e.g. "reset_size", or the C# name) at the end of the frame.</summary>
    public Variant CallDeferred(StringName method, params Variant[] args)
    {
        var name = method.ToString();
        MessageQueue.Push(() => CallByName(name, args));
        return default;
    }

    /// <summary>Raises the C# event of the signal (Godot name, e.g. "pressed") with the given arguments.</summary>
    public Error EmitSignal(StringName signal, params Variant[] args)
    {
        var name = PascalCase(signal.ToString());
        for (var t = GetType(); t != null; t = t.BaseType)
        {
            var f = t.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly);
            if (f == null || !typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
            (f.GetValue(this) as Delegate)?.DynamicInvoke(Arguments(f.FieldType.GetMethod("Invoke")!.GetParameters(), args));
            return Error.Ok;
        }
        GD.PushError($"Signal '{signal}' not found on {GetType().Name}.");
        return Error.Failed;
    }

    internal void CallByName(string method, Variant[] args)
    {
        if (_freed) return;
        var names = new[] { method, PascalCase(method) };
        for (var t = GetType(); t != null; t = t.BaseType)
            foreach (var m in t.GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly))
            {
                if (!names.Contains(m.Name) || m.GetParameters().Length != args.Length) continue;
                m.Invoke(this, Arguments(m.GetParameters(), args));
                return;
            }
        GD.PushError($"Method '{method}' not found on {GetType().Name}.");
    }

    private static object?[] Arguments(ParameterInfo[] ps, Variant[] args)
    {
        var res = new object?[ps.Length];
        for (int i = 0; i < ps.Length && i < args.Length; i++) res[i] = args[i];
        return res;
    }

    internal static string PascalCase(string snake)
        => string.Concat(snake.Split('_', StringSplitOptions.RemoveEmptyEntries).Select(p => char.ToUpperInvariant(p[0]) + p[1..]));
}

/// <summary>The engine's queue of deferred calls, flushed once a frame by SceneTree.ProcessFrame.</summary>
internal static class MessageQueue
{
    private static readonly Queue<Action> _calls = new();

    public static void Push(Action call) { lock (_calls) _calls.Enqueue(call); }

    public static void Clear() { lock (_calls) _calls.Clear(); }

    /// <summary>Runs the queued calls, including those queued while flushing.</summary>
    public static void Flush()
    {
        for (int guard = 0; guard < 100000; guard++)
        {
            Action call;
            lock (_calls) { if (_calls.Count == 0) return; call = _calls.Dequeue(); }
            call();
        }
    }
}

public sealed class StringName : IEquatable<StringName>
{
    private readonly string _name;

    public StringName() : this("") { }
    public StringName(string name) { _name = name ?? ""; }

    public static implicit operator StringName(string from) => new(from);
    public static implicit operator string(StringName from) => from?._name ?? "";

    internal bool IsEmpty => _name.Length == 0;
    public bool Equals(StringName? other) => other is not null && other._name == _name;
    public override bool Equals(object? obj) => obj is StringName s && Equals(s);
    public override int GetHashCode() => _name.GetHashCode();
    public override string ToString() => _name;
    public static bool operator ==(StringName? left, StringName? right) => left is null ? right is null : left.Equals(right);
    public static bool operator !=(StringName? left, StringName? right) => !(left == right);
}

public readonly struct Callable
{
    private readonly Delegate? _delegate;

    private Callable(Delegate d) { _delegate = d; }

    public static Callable From(Action action) => new(action);

    /// <summary>Calls the delegate at the end of the frame.</summary>
    public void CallDeferred(params Variant[] args)
    {
        var d = _delegate;
        if (d != null) MessageQueue.Push(() => d.DynamicInvoke(args.Length == 0 ? null : args.Cast<object?>().ToArray()));
    }
}
