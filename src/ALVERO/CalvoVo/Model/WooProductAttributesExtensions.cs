/*
 * Name-based lookup and removal helpers for any product attribute type implementing
 * IWooProductAttributeBase.
 */
using System.Collections.Generic;

namespace ALVERO.CalvoVo.Model
{
  public static class WooProductAttributesExtensions
  {
    /// <summary>
    /// Exact, case-sensitive name match; the last duplicate wins, and default is returned when none
    /// match.
    /// </summary>
    public static TAttribute LastOrDefault<TAttribute>(this IEnumerable<TAttribute> attributes, string name)
      where TAttribute : IWooProductAttributeBase => attributes.LastOrDefault(attr => attr.Name == name);

    /// <summary>
    /// Returns how many were removed, zero when none match.
    /// </summary>
    public static int RemoveAll<TAttribute>(this List<TAttribute> collection, string name)
      where TAttribute : IWooProductAttributeBase => collection.RemoveAll(attr => attr.Name == name);
  }
}
