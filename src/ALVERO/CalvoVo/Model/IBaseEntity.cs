/*
 * Common shape of local entities: an int Id, a snapshot timestamp, an untyped nullable Data
 * payload and a compact string form.
 */
namespace ALVERO.CalvoVo.Model;

public interface IBaseEntity
{
	#region Properties

	int Id { get; }
	DateTimeOffset SnapshottedAt { get; }
	object? Data { get; }

	#endregion
	#region Methods

	string ToCompactString();

	#endregion
}
