// A stand-in for the outside type OrchardCore.Localization.LocalizationSource, which no registry
// serves here. It holds only what the library calls: a text to localize and the type it belongs to.
namespace OrchardCore.Localization;

/// <summary>
/// A text waiting to be localized, with the type whose resources translate it.
/// </summary>
public sealed record LocalizationSource(Type Type, string Text)
{
    /// <summary>
    /// The text <paramref name="text"/>, to be localized with the resources of <typeparamref name="T"/>.
    /// </summary>
    public static LocalizationSource Create<T>(string text) => new(typeof(T), text);
}
