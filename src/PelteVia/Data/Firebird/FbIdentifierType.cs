/*
 * Names three ways of writing a Firebird identifier: plain, quoted, or quoted and uppercased.
 */
using System.Buffers;
using System.Text.Json.Serialization;

namespace PelteVia.Data.Firebird;

public enum FbIdentifierType {
    Plain,
    Quoted,
    QuotedUppercase
}
