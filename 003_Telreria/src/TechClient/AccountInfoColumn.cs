/*
 * Pairs a name with a comparator of two T values; DefaultCompare returns -1 whenever x is null,
 * and 1 when only y is.
 */
namespace Telreria.TechClient {
  public partial class AccountInfoColumn<T> {
    public required string name;
    public required Func<T, T, int> comparator;

    public static int DefaultCompare<T1>(T1 x, T1 y) where T1 : IComparable {
      if (x != null && y != null) return x.CompareTo(y);
      if (x == null) return -1;
      if (y == null) return 1;
      return 0;
    }
  }
}
