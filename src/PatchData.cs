/*
 * Three data-only classes with public fields and no methods: a patch feed with its releases, the
 * recorded install state, and a journal of file lists before and after.
 */
namespace ReFragmentedLauncher
{
    internal sealed class PatchFeed
    {
        public int schema;
        public string channel;
        public string endpoint;
        public string public_endpoint;
        public string notes;
        /// <summary>
        /// Null until assigned; no initializer creates an empty array.
        /// </summary>
        public PatchRelease[] releases;
        public PatchBootstrap bootstrap;
    }

    internal sealed class InstallState
    {
        public string version;
        public string connection;
        public string channel;
        public string sha256;
        public string endpoint;
    }

    internal sealed class PatchJournal
    {
        public PatchFile[] before;
        public PatchFile[] after;
        public bool connection;
        public bool state;
    }
}
