/*
 * Describes crash metadata as a status enum, a result wrapper and a record of process and fault
 * details. Neither reader looks at the file it is given: one returns null, and the other returns a
 * result marked Available with Metadata left unset.
 */
using System;
using System.IO;

internal static class CrashMetadata
{
    public static CrashInfo ReadMetadata(FileInfo fileInfo) => null;

    public static MetadataResult ReadMetadataResult(FileInfo fileInfo) =>
            new MetadataResult
            {
                Status = MetadataStatus.Available,
            };

    internal enum MetadataStatus
    {
        Unavailable = 0,
        Available = 1,
        Corrupted = 2,
    }

    internal sealed class MetadataResult
    {
        public MetadataStatus Status { get; set; }

        public CrashInfo Metadata { get; set; }
    }

    internal sealed class CrashInfo
    {
        public UInt32 ProcessId { get; set; }

        public DateTime ProcessCreateTimestamp { get; set; }

        public DateTime ProcessCrashTimestamp { get; set; }

        public UInt32 ExceptionCode { get; set; }

        public Boolean IsManagedException { get; set; }

        public String FaultModule { get; set; }

        /// <summary>
        /// Nullable, so a missing offset is kept apart from an offset of zero.
        /// </summary>
        public UInt64? FaultModuleOffset { get; set; }
    }
}
