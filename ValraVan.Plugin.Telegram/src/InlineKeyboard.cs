namespace ValraVan.Plugin.Telegram;

/// <summary>
/// A keyboard button:  a label and the callback data sent back when it is pressed.
/// </summary>
public sealed record InlineKeyboardButton( string Label, string CallbackData );

/// <summary>
/// A complete inline keyboard:  one or more rows of buttons.
/// </summary>
public sealed record InlineKeyboard( IReadOnlyList<IReadOnlyList<InlineKeyboardButton>> Rows )
{
    /// <summary>
    /// All buttons go in one row; with no buttons, the keyboard still has one empty row.
    /// </summary>
    public static InlineKeyboard Row( params InlineKeyboardButton[] buttons )
        => new( new[] { buttons } );

    /// <summary>
    /// One button per row; with no buttons, the keyboard has no rows.
    /// </summary>
    public static InlineKeyboard Stacked( params InlineKeyboardButton[] buttons )
        => new( buttons.Select( b => (IReadOnlyList<InlineKeyboardButton>) new[] { b } ).ToList() );
}
