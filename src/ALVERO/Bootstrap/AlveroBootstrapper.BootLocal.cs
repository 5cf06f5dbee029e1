using PelteVia.Formats.Ini;

namespace ALVERO.Bootstrap;

internal partial class AlveroBootstrapper
{
    /// <summary>
    /// The key of Evolution.ini's [General] section that holds the directory GUID.
    /// </summary>
    private const string DirectoryGuidKey = "AlveroDirectoryGuid";

    /// <summary>
    /// The directory GUID tells this install apart: the first boot makes one and keeps it in
    /// Evolution.ini, and every later boot reads it back from there.
    /// </summary>
    private void BootLocal(BootInfo bootInfo)
    {
        if (_appIni[DirectoryGuidKey].AsGuid is not { } directoryGuid || directoryGuid == Guid.Empty)
        {
            directoryGuid = Guid.NewGuid();
            _appIni.Write(DirectoryGuidKey, directoryGuid);
            _appIni.Parent.Flush();
        }

        bootInfo.DirectoryGuid = directoryGuid;
    }
}
