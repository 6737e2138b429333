using System.Collections.Immutable;
using System.Text.Json.Serialization;

namespace LANVORIO.Core;

/// <summary>A material authored in the project, cooked to its own .mi and .xbm files.</summary>
public sealed record ProjectMaterial(string Id, string Name, CustomMaterial Material)
{
    /// <summary>The material bank entry this material was taken from, if any.</summary>
    public string? BankId { get; init; }

    /// <summary>The folder and file stem of its cooked files: its id, less the "m:" that marks it.</summary>
    [JsonIgnore]
    public string Key => Id.StartsWith("m:", StringComparison.Ordinal) ? Id[2..] : Id;

    /// <summary>"m:" marks a project material's id apart from a bank entry's (the bridge's apply tells them so).</summary>
    public static string NewId() => "m:" + Guid.NewGuid().ToString("N");
}

/// <summary>One material override on a mesh slot of an added object: the slot's name and the
/// project material's id.</summary>
public sealed record SlotMaterial(string Slot, string Material);

/// <summary>One override of a material-instance parameter.</summary>
public sealed record MaterialParameter(string Name, MaterialParameterType Type)
{
    /// <summary>The numbers of a float, bool, colour or vector value.</summary>
    public ImmutableArray<float> Numbers { get; init; } = ImmutableArray<float>.Empty;

    /// <summary>The text of a name, or the depot path of a resource.</summary>
    public string Text { get; init; } = "";

    /// <summary>The RED reference type of a resource, such as "ITexture".</summary>
    public string? ResourceType { get; init; }

    /// <summary>A model-local source texture to import in place of <see cref="Text"/>.</summary>
    public string? File { get; init; }

    /// <summary>How many numbers a value of the type holds.</summary>
    public static int NumberCount(MaterialParameterType type) => type switch
    {
        MaterialParameterType.Float or MaterialParameterType.Bool => 1,
        MaterialParameterType.Color or MaterialParameterType.Vector => 4,
        _ => 0,
    };

    public MaterialParameter Validated()
    {
        if (string.IsNullOrWhiteSpace(Name) || Name.Length > 128) throw new InvalidDataException("A material parameter needs a name of 128 characters at most.");
        var numbers = Numbers.IsDefault ? ImmutableArray<float>.Empty : Numbers;
        if (numbers.Length != NumberCount(Type) || numbers.Any(n => !float.IsFinite(n)))
            throw new InvalidDataException($"Material parameter {Name} needs {NumberCount(Type)} finite numbers.");
        if (Type == MaterialParameterType.Resource && string.IsNullOrWhiteSpace(ResourceType))
            throw new InvalidDataException($"Material parameter {Name} needs its resource type.");
        return this with { Numbers = numbers, Text = Text ?? "" };
    }
}
