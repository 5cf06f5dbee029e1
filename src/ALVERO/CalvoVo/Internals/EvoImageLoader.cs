/*
 * Finds image files in the session's "Img" directory for an article or a category and wraps each
 * one as an EvoImageFile tagged with the host database GUID, with cancellation checked lazily per
 * file.
 */
using System.Runtime.CompilerServices;
using EvoWorkhorse.Abstractions;
using ALVERO.CalvoVo.Model;
using ALVERO.Hosting;

namespace ALVERO.CalvoVo.Internals;

public class EvoImageLoader
{
	private readonly Guid _alveroGuid;
	private readonly DirectoryInfo _imgDir;

	public EvoImageLoader(IAlveroHost alveroHost, IEvoSession evoSession)
	{
		_alveroGuid = alveroHost.Bootstrapper.DatabaseGuid;
		_imgDir = new DirectoryInfo(evoSession.GetAzPath("Img"));
	}

	public IEnumerable<EvoImageFile> GetForArticoloAsync(int idArticolo, CancellationToken cancellationToken = default)
	{
		// The id is zero-padded to six digits, so 42 gives "A*000042.*"; the results are lazy and
		// nothing is read until they are enumerated.
		return _imgDir.EnumerateFiles($"A*{idArticolo:000000}.*").Select(fi => Wrap(fi, cancellationToken));
	}

	public EvoImageFile? GetForCategoriaAsync(int idCat, CancellationToken cancellationToken = default)
	{
		// Takes the first match, or null if none matches.
		return _imgDir.EnumerateFiles($"CAT{idCat}.*").Select(fi => Wrap(fi, cancellationToken)).FirstOrDefault();
	}

	private EvoImageFile Wrap(FileInfo fi, CancellationToken cancellationToken)
	{
		// Throws while the results are being iterated, not when the method is called.
		cancellationToken.ThrowIfCancellationRequested();
		return new EvoImageFile(_alveroGuid, fi);
	}
}
