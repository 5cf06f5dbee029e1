/*
 * Immutable record that wraps a sequence of convention name strings.
 */
namespace PelteVia.SeTC.Internals.BuiltinModels;

internal record SetcRemoteConventionsRsp(
    IEnumerable<string> Conventions
);
