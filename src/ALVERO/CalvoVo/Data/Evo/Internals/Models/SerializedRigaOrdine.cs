/*
 * Bundles an order line with its parent's id and its position.
 */
using ALVERO.CalvoVo.Model.Ordini;

namespace ALVERO.CalvoVo.Data.Evo.Internals.Models;

/// <summary>
/// Pos is a short, so positions cannot exceed 32767.
/// </summary>
internal readonly record struct SerializedRigaOrdine(int ParentId, short Pos, IRigaOrdine RigaOrdine);
