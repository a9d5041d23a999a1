namespace QUALARA.HybridSearch.Domain.HybridMenu
{
  /// <summary>
  /// Where the category picture sits relative to the category text/link inside
  /// a category item.
  /// </summary>
  public enum CategoryPicturePlacement
  {
    Left = 0,
    Right = 1,
    BottomLeft = 2,
    BottomCenter = 3,
    BottomRight = 4,
  }
}
