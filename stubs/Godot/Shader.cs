// Plain stand-in of the Godot API for building and running the client without the engine:
// shaders and materials hold their code and parameters; nothing is compiled or drawn.
#nullable disable
namespace Godot;

public partial class Shader : Resource
{
    public string Code { get; set; } = "";
}

public partial class Material : Resource
{
}

public partial class ShaderMaterial : Material
{
    private readonly Dictionary<string, Variant> _params = new();

    public Shader Shader { get; set; }

    public void SetShaderParameter(StringName param, Variant value) => _params[param] = value;
}
