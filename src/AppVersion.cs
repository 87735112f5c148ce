/// <summary>Identité du produit (version et nom).</summary>
internal static class AppVersion
{
    public const string Current = "1.0.6";
    public const string Product = "DocFace";
}

/// <summary>Élément qui se redispose lors d'un changement d'échelle.</summary>
internal interface IDpiRelayout
{
    /// <summary>
    /// oldScale and newScale are the scale factors before and after the change.
    /// </summary>
    void Relayout(float oldScale, float newScale);
}
