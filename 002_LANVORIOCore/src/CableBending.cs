namespace LANVORIO.Core;

/// <summary>Cable and rope roads: a cable template stretched along a road's frames.</summary>
public static class CableBending
{
    public static bool IsCable(string templatePath) => throw new NotImplementedException();
}
