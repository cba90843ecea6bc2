namespace zenroZo
{
    /// <summary>
    /// Which checks GostLayoutChecks.Run makes: the sheet's (frame, title block, sheet content,
    /// coordinate and height systems), the model's (arrows, deviation labels, agreement), or both.
    /// Fonts are checked in every scope.
    /// </summary>
    [System.Flags]
    public enum GostScope
    {
        SheetContent = 1,
        ModelContent = 2,
        All = 3
    }
}
