namespace AlvoZo.App.Services;

/// <summary>
/// The product's name as the user sees it.
/// </summary>
internal static class ProductInfo
{
    public const string Name = "AlvoZo";
}
