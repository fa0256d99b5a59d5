/*
 * Holds a snapshot of the local client state: folder, executable, and init-only flags for folder
 * selection, emptiness and installation.
 */
namespace WoWLauncher
{
    /// <summary>
    /// Estado local del cliente BfA.
    /// </summary>
    internal sealed class BfaGameState
    {
        public string Folder { get; init; } = "";
        public string Exe { get; init; }

        public bool HasSelectedFolder { get; init; }

        public bool IsEmptyFolder { get; init; }
        public bool IsInstalled { get; init; }
    }
}
