using System.Text.Json;
using System.Text.Json.Nodes;

namespace PadWin;

/// <summary>A core object that owns native state: created by a "...new"
/// core method and released through handle.release, deterministically on
/// Dispose, with a finalizer as a safety net.</summary>
public abstract class CoreObject : IDisposable
{
    private long _handle;

    /// <summary>Invokes a "...new"-style core method, taking its opaque handle.
    /// <paramref name="newMethod"/> is the full method name.</summary>
    protected CoreObject(string newMethod, object? args = null)
    {
        // The core must return an object with an integer "handle"; a missing member or a
        // non-integer value throws here, before the object holds any native state.
        var created = ObviNixInput.Call(newMethod, args);
        _handle = created.GetProperty("handle").GetInt64();
    }

    public long CoreHandle
    {
        get
        {
            var h = Interlocked.Read(ref _handle);
            ObjectDisposedException.ThrowIf(h == 0, this);
            return h;
        }
    }

    /// <summary>Call one of this object's own methods: the JSON args get the
    /// handle member added.</summary>
    protected JsonElement Invoke(string method, object? args = null)
    {
        var obj = args is null
            ? new JsonObject()
            : (JsonSerializer.SerializeToNode(args, ObviNixInput.Json) as JsonObject
                ?? throw new ArgumentException("arguments must be an object", nameof(args)));
        // Added after serialization, so a "handle" member in args is overwritten by this object's
        // own handle.
        obj["handle"] = CoreHandle;
        return ObviNixInput.Call(method, obj);
    }

    public void Dispose()
    {
        Release();
        GC.SuppressFinalize(this);
    }

    ~CoreObject() => Release();

    private void Release()
    {
        // Exchange to zero makes release happen at most once, even when Dispose and the finalizer
        // race or Dispose is called twice.
        var h = Interlocked.Exchange(ref _handle, 0);
        if (h == 0) return;
        // Exceptions are swallowed because this also runs on the finalizer thread, where an
        // escaping exception would end the process.
        try { ObviNixInput.Release(h); }
        catch { /* release failures are ignored */ }
    }
}
