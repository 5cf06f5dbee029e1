/*
 * Exposes a read-only Name for Woo product attribute types to implement.
 */
using System.Text.Json.Serialization;
using ALVERO.CalvoVo.Model.Internals;
using ALVERO.CalvoVo.Model.Remote;

namespace ALVERO.CalvoVo.Model;

public interface IWooProductAttributeBase
{
    string Name { get; }
}
