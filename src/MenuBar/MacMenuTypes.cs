namespace ValvoTo.MenuBar;

/// <summary>One hit-testable run of content in the menu bar: its kind, text, horizontal extent and menu.</summary>
internal sealed class BarItem
{
    public BarItemKind Kind;
    public string Text = "";
    public double Left, Width;
    public string MenuId = "";
    public bool Bold;
    /// <summary>
    /// Right is derived from Left and Width, so it updates whenever either one changes.
    /// </summary>
    public double Right => Left + Width;
}
