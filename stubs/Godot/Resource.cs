// Plain stand-in of the Godot API for building and running the client without the engine:
// RefCounted and Resource.
#nullable disable
namespace Godot;

public partial class RefCounted : GodotObject
{
}

public partial class Resource : RefCounted
{
    /// <summary>A copy of the resource with the same property values.</summary>
    public Resource Duplicate(bool subresources = false) => (Resource)MemberwiseClone();
}
