/*
 * Request model with no properties, so a request of this type carries no data beyond its type.
 */
namespace PelteVia.SeTC.Internals.BuiltinModels;

internal record SetcRemoteConventionsReq();
