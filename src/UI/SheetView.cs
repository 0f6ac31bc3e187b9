namespace TenthWorld.UI
{
    /// <summary>The character sheet's pages: creation until confirmed, then the tabs.</summary>
    internal enum SheetView
    {
        Creation,
        Summary,
        Spells,
        Picks,
    }
}
