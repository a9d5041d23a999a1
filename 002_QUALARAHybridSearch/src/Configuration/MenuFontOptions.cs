namespace QUALARA.HybridSearch.Configuration
{
  /// <summary>
  /// Curated font-family choices made available to the mega menu's per-level
  /// font pickers.
  /// </summary>
  public static class MenuFontOptions
  {
    /// <summary>
    /// Ordered (displayName, cssFontStack) pairs.
    /// </summary>
    public static readonly (string Name, string Value)[] Fonts =
    {
      ("Source Sans 3", "'Source Sans 3', sans-serif"),

      ("Montserrat", "'Montserrat', sans-serif"),
      ("Arial", "Arial, sans-serif"),
      ("Arial Black", "'Arial Black', sans-serif"),
      ("Comic Sans MS", "'Comic Sans MS', cursive"),
      ("Courier New", "'Courier New', monospace"),
      ("Georgia", "Georgia, serif"),
      ("Helvetica", "Helvetica, sans-serif"),
      ("Tahoma", "Tahoma, sans-serif"),
      ("Times New Roman", "'Times New Roman', serif"),
      ("Trebuchet MS", "'Trebuchet MS', sans-serif"),
      ("Verdana", "Verdana, sans-serif"),
    };
  }
}
