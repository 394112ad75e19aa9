namespace Torlavan.Engine.UI.Elements;

/// <summary>Auswahlmodus (keine Auswahl, einwertig oder Multi-Select).</summary>
public enum SelectionMode
{
    /// <summary>Keine Interaktion.</summary>
    None,

    /// <summary>Ein Element der Sammlung (z.B. aktiver Tab) ist ausgewählt.</summary>
    Single,

    /// <summary>mehrere Elemente selektieren erlauben.</summary>
    Extended
}
