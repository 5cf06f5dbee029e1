/*
 * Read-only map from IsoCode to value, plus a lookup that takes IsoCodes in priority order.
 */
using System.Collections.Generic;

namespace ALVERO.CalvoVo.Model.Primitives;

public interface ILocalized<T> : IReadOnlyDictionary<IsoCode, T>
{
	T GetValueOrFallback(params IsoCode[] isoCodesPriority);
}
