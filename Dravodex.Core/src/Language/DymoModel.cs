namespace Dravodex.Core.Language;

/// <summary>
/// The label printer models this product recognises; anything else is <see cref="UnknownLabelWriter"/>.
/// </summary>
public enum DymoModel
{
    LabelWriter450Series,
    LabelWriter550,
    LabelWriter550Turbo,
    LabelWriter5XL,
    /// <summary>
    /// The catch-all for any printer that matches none of the models above.
    /// </summary>
    UnknownLabelWriter,
}
