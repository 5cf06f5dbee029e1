/*
 * Supplies default locations for the global and local repositories, built from the common
 * documents and user profile folders without checking that they exist.
 */
using PelteVia.IO;

using Microsoft.Extensions.Logging;

using System;

namespace ALVERO.Options;

class AlveroOptions
{
	public string GlobalRepository { get; set; } = new PathString(Environment.SpecialFolder.CommonDocuments, Environment.SpecialFolderOption.DoNotVerify) / "Evolution";

	public string LocalRepository { get; set; } = new PathString(Environment.SpecialFolder.UserProfile, Environment.SpecialFolderOption.DoNotVerify) / ".Evolution";
}
