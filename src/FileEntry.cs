namespace Renvolix
{
    /// <summary>
    /// A file of the release as the manifest lists it: its '/'-separated path, size and SHA-256.
    /// </summary>
    class FileEntry
    {
        public string Path;
        public long Size;
        public string Sha256;
    }

    /// <summary>
    /// A packed file: the ".gz" archive, the path it unpacks to, and the unpacked size and
    /// SHA-256 from its ".gz.info" file.
    /// </summary>
    class PackJob
    {
        public FileEntry Gz;
        public string TargetRel;
        public long Size;
        public string Sha;
    }
}
