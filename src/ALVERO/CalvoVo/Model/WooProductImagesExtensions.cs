/*
 * Removes at most one image, chosen by a predicate, by an Evo GUID, or by how closely its parsed
 * slug matches a given slug.
 */
using ALVERO.CalvoVo.Model.Internals;

namespace ALVERO.CalvoVo.Model
{
  public static class WooProductImagesExtensions
  {
    public static WooImage? TryRemove(this ICollection<WooImage> wooImages, Predicate<WooImage> predicate)
    {
      // Iterates a copy so Remove does not invalidate the enumeration. Only the first match is
      // tried, and null is returned if removing it fails.
      foreach (WooImage m in wooImages.ToArray())
      {
        if (predicate(m))
        {
          if (wooImages.Remove(m)) return m;
          else return null;
        }
      }
      return null;
    }
    public static WooImage? TryRemove(this ICollection<WooImage> wooImages, Guid evoGuid)
      => wooImages.TryRemove(new EvoImageSlug(evoGuid, null, default), EvoImageSlugEquality.SameOrigin);

    public static WooImage? TryRemove(this ICollection<WooImage> wooImages, EvoImageSlug matching, EvoImageSlugEquality equalityLevel)
      => wooImages.TryRemove(img => WooImageData.TryParse(img, out WooImageData data) && !(matching.Matches(data.Slug) < equalityLevel));
  }
}
