/*
 * Byte offset and length of one stored JSON value within a container.
 */
namespace PelteVia.IO.Json;

public readonly record struct JsonContainerPosition(long Offset, long Length);
