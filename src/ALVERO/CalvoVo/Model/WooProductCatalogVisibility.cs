/*
 * Catalog visibility options, from Visible (0) to Hidden (3), converted through
 * WooEnumJsonConverter.
 */
using System.Text.Json.Serialization;
using ALVERO.CalvoVo.Model.Internals;

namespace ALVERO.CalvoVo.Model;

[JsonConverter(typeof(WooEnumJsonConverter<WooProductCatalogVisibility>))]
public enum WooProductCatalogVisibility
{
    Visible,
    Catalog,
    Search,
    Hidden
}
