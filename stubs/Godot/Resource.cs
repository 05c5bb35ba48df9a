// Plain stand-in of the Godot API for building and running the client without the engine:
// RefCounted and Resource.
#nullable disable
namespace Godot;

public partial class RefCounted : GodotObject
{
}

public partial class Resource : RefCounted
{
    /// <summary>The path the resource was loaded from (empty for one made in code).</summary>
    public string ResourcePath { get; set; } = "";

    /// <summary>A copy of the resource with the same property values.</summary>
    public virtual Resource Duplicate(bool subresources = false)
    {
        var copy = (Resource)MemberwiseClone();
        copy.ResourcePath = "";
        return copy;
    }
}
