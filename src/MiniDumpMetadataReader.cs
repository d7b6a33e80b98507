// MiniDumpReader.cs
// Minimal, allocation-light reader for Windows minidump headers.
// Uses P/Invoke-safe fixed structs and validates all file offsets.

using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Zalbevan
{
    /// <summary>
    /// The reader makes one pass over the stream directory and then searches the module list. Every
    /// offset taken from the file is checked against the file length before seeking. Any failure
    /// yields null instead of letting an exception escape.
    /// </summary>
    internal static class MiniDumpMetadataReader
    {
        /// <summary>
        /// Fields stay at zero or null when the dump lacks the stream that feeds them. For example,
        /// ProcessId is 0 when the misc info flag is clear, and FaultModule is null when no module
        /// contains the exception address.
        /// </summary>
        internal sealed class MiniDumpMetadata
        {
            public UInt32 ProcessId { get; set; }
            public DateTime ProcessCreateTimestamp { get; set; }
            public DateTime ProcessCrashTimestamp { get; set; }
            public UInt32 ExceptionCode { get; set; }
            public Boolean IsManagedException { get; set; }
            public String FaultModule { get; set; }
            /// <summary>
            /// Holds the offset inside the matched module or, with no match, the low 32 bits of the
            /// raw exception address. It is null only when the exception address is zero.
            /// </summary>
            public UInt64? FaultModuleOffset { get; set; }
        }

        /// <summary>
        /// Metadata is non-null only when Status is Success.
        /// </summary>
        internal sealed class MiniDumpMetadataReadResult
        {
            public MiniDumpMetadataReadStatus Status { get; set; }

            public MiniDumpMetadata Metadata { get; set; }
        }

        internal enum MiniDumpMetadataReadStatus
        {
            Success,
            Exception,
            AccessDenied,
        }

        /// <summary>
        /// Only the first 24 bytes of each entry are read. This size is both the stride to the next
        /// entry and the unit of the module-list bounds check.
        /// </summary>
        private const Int32 MinidumpModuleSize = 108; // bytes per MINIDUMP_MODULE

        /// <summary>
        /// Returns null on any failure, so the reason is lost; ReadMetadataResult tells the cases
        /// apart.
        /// </summary>
        public static MiniDumpMetadata ReadMetadata(FileInfo fileInfo)
        {
            return ReadMetadataResult(fileInfo).Metadata;
        }

        public static MiniDumpMetadataReadResult ReadMetadataResult(FileInfo fileInfo)
        {
            // accessDenied is set only by the I/O and permission handlers. Status Exception
            // therefore covers a bad signature, bad offsets, truncation and every other error.
            var metadata = ExtractMiniDumpInfo(fileInfo.FullName, out var accessDenied);
            return new MiniDumpMetadataReadResult
            {
                Status = metadata != null ? MiniDumpMetadataReadStatus.Success : accessDenied ? MiniDumpMetadataReadStatus.AccessDenied : MiniDumpMetadataReadStatus.Exception,
                Metadata = metadata,
            };
        }

        private static MiniDumpMetadata ExtractMiniDumpInfo(String filePath, out Boolean accessDenied)
        {
            var isManagedException = false;
            UInt32 exceptionCode = 0;
            UInt32 processId = 0;
            UInt32 moduleListRva = 0;
            UInt32 moduleListSize = 0;
            UInt64 exceptionAddress = 0;
            UInt32 processCreateTimestamp = 0;

            accessDenied = false;

            try
            {
                using var fs = File.OpenRead(filePath);
                using var br = new BinaryReader(fs);

                var hdr = br.ReadStruct<Native.MINIDUMP_HEADER>();
                if (hdr.Signature != Native.MINIDUMP_SIGNATURE)
                {
                    Tracer.Error($"Not a MiniDump (invalid signature): {Path.GetFileName(filePath)}, skip");
                    return null;
                }

                // The multiply is done in 64 bits so the count times 12 cannot overflow. For
                // example, 10 streams need 120 bytes starting at StreamDirectoryRva.
                var directoryByteSize = (UInt64)hdr.NumberOfStreams * (UInt64)Marshal.SizeOf<Native.MINIDUMP_DIRECTORY>();
                if (hdr.NumberOfStreams > 0xFFFFu || hdr.StreamDirectoryRva + directoryByteSize > (UInt64)fs.Length)
                {
                    Tracer.Error($"MiniDump stream directory is invalid: {Path.GetFileName(filePath)}, skip");
                    return null;
                }

                // The header's TimeDateStamp becomes ProcessCrashTimestamp, while the creation
                // time comes from the misc info stream.
                var processCrashTime = GetDateTime(hdr.TimeDateStamp);

                fs.Position = hdr.StreamDirectoryRva;

                for (var i = 0; i < hdr.NumberOfStreams; i++)
                {
                    var dir = br.ReadStruct<Native.MINIDUMP_DIRECTORY>();
                    // The exception and misc cases seek away to read their data. Restoring this
                    // position afterwards keeps the next directory entry reading in sequence.
                    var currentPos = fs.Position;

                    switch (dir.StreamType)
                    {
                        // The location is only recorded here. The module list is searched after
                        // the loop because the exception address may come from a later directory
                        // entry.
                        case Native.MINIDUMP_STREAM_TYPE.ModuleListStream:
                            moduleListRva = dir.Rva;
                            moduleListSize = dir.DataSize;
                            break;

                        case Native.MINIDUMP_STREAM_TYPE.ExceptionStream:
                            if (!IsRangeWithinFile(fs, dir.Rva, (UInt32)Marshal.SizeOf<Native.MINIDUMP_EXCEPTION_STREAM>()))
                            {
                                // An exception stream that would run past the end of the file
                                // discards the whole dump.
                                return null;
                            }

                            fs.Position = dir.Rva;
                            var exceptionStream = br.ReadStruct<Native.MINIDUMP_EXCEPTION_STREAM>();

                            exceptionCode = exceptionStream.ExceptionCode;
                            exceptionAddress = exceptionStream.ExceptionAddress;
                            isManagedException = IsManagedExceptionCode(exceptionCode);
                            break;

                        case Native.MINIDUMP_STREAM_TYPE.MiscInfoStream:
                            if (!IsRangeWithinFile(fs, dir.Rva, (UInt32)Marshal.SizeOf<Native.MINIDUMP_MISC_INFO>()))
                            {
                                return null;
                            }

                            fs.Position = dir.Rva;
                            var misc = br.ReadStruct<Native.MINIDUMP_MISC_INFO>();
                            // Each field is kept only when its Flags1 bit is set; otherwise it is
                            // 0, which GetDateTime turns into the Unix epoch.
                            processId = (misc.Flags1 & Native.MINIDUMP_MISC1_PROCESS_ID) == Native.MINIDUMP_MISC1_PROCESS_ID ? misc.ProcessId : 0;
                            processCreateTimestamp = (misc.Flags1 & Native.MINIDUMP_MISC1_PROCESS_TIMES) == Native.MINIDUMP_MISC1_PROCESS_TIMES ? misc.ProcessCreateTime : 0;
                            break;
                    }

                    fs.Position = currentPos;
                }

                // Runs after all directory entries, so it has both the module list location and
                // the exception address whatever order the streams appear in.
                var (faultModule, faultModuleOffset) = FindFaultModule(br, fs, moduleListRva, moduleListSize, exceptionAddress);

                return new MiniDumpMetadata
                {
                    ProcessId = processId,
                    ProcessCreateTimestamp = GetDateTime(processCreateTimestamp),
                    ProcessCrashTimestamp = processCrashTime,
                    ExceptionCode = exceptionCode,
                    IsManagedException = isManagedException,
                    FaultModule = faultModule,
                    FaultModuleOffset = faultModuleOffset
                };
            }
            catch (EndOfStreamException ex)
            {
                // EndOfStreamException derives from IOException, so this handler must come before
                // the IOException one, or truncated dumps would be reported as AccessDenied.
                Tracer.Error($"MiniDump is truncated: {Path.GetFileName(filePath)}, skip", ex);
                return null;
            }
            catch (IOException ex)
            {
                // Any other IOException, including a missing file or a sharing violation, is
                // reported as AccessDenied, meaning a later attempt may succeed.
                accessDenied = true;
                Tracer.Warning($"MiniDump cannot be read at this time: {Path.GetFileName(filePath)}, skip", ex);
                return null;
            }
            catch (UnauthorizedAccessException ex)
            {
                accessDenied = true;
                Tracer.Warning($"MiniDump cannot be read at this time: {Path.GetFileName(filePath)}, skip", ex);
                return null;
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, $"MiniDump cannot be read: {Path.GetFileName(filePath)}, skip");
                return null;
            }
        }

        /// <summary>
        /// Checks that the range from offset to offset plus length lies inside the file, and the
        /// first test rejects unsigned wrap-around. For example, offset 100 with length 50 in a
        /// 140-byte file gives end 150, which is more than 140, so the result is false.
        /// </summary>
        private static Boolean IsRangeWithinFile(FileStream fs, UInt64 offset, UInt64 length)
        {
            if (offset + length < offset)
            {
                return false;
            }

            var end = offset + length;
            return end <= (UInt64)fs.Length;
        }

        /// <summary>
        /// Only the two listed codes count as managed. Any other code, including 0 when there was
        /// no exception stream, gives false.
        /// </summary>
        internal static Boolean IsManagedExceptionCode(UInt32 code)
        {
            var isManaged = false;
            switch (code)
            {
                case 0xE0434352u: // CLR exception
                case 0xE0434F4Du: // CLR 1.x/2.x exception
                    isManaged = true;
                    break;
            }

            return isManaged;
        }

        /// <summary>
        /// The module list stream is a 4-byte count followed by fixed-size entries. The method
        /// returns the file name and relative offset of the first module whose image range contains
        /// the exception address.
        /// </summary>
        private static (String FileName, UInt64? Offset) FindFaultModule(
            BinaryReader br, FileStream fs, UInt32 moduleListRva, UInt32 moduleListSize, UInt64 exceptionAddress)
        {
            if (moduleListRva == 0 || moduleListSize < 4 || exceptionAddress == 0 || !IsRangeWithinFile(fs, moduleListRva, moduleListSize))
            {
                // Returns early when the list is absent, too short to hold its count, outside the
                // file, or when there is no exception address. The fallback keeps the low 32 bits,
                // so 0x7FF612345678 becomes 0x12345678.
                return (null, exceptionAddress > 0 ? exceptionAddress & 0xFFFFFFFF : (UInt64?)null);
            }

            fs.Position = moduleListRva;
            var moduleCount = br.ReadUInt32();

            // The count is widened to 64 bits before multiplying. For example, 3 modules need 324
            // bytes, and adding the 4-byte count gives 328, which must not exceed the stream's
            // DataSize.
            var byteCount = moduleCount * (UInt64)MinidumpModuleSize;
            if (moduleCount > 0xFFFFu || 4u + byteCount > moduleListSize)
            {
                return (null, exceptionAddress & 0xFFFFFFFF);
            }

            for (UInt32 i = 0u; i < moduleCount; i++)
            {
                // parse the module data to get the module name and base address
                var posBefore = fs.Position;
                var baseOfImage = br.ReadUInt64();
                var sizeOfImage = br.ReadUInt32();
                br.ReadUInt32(); // CheckSum
                br.ReadUInt32(); // TimeDateStamp
                var ptrModuleName = br.ReadUInt32();
                // Testing containment by subtraction avoids overflowing base plus size. With base
                // 0x10000000 and size 0x5000, address 0x10001234 gives offset 0x1234 and matches,
                // while 0x10005000 gives 0x5000, which is not below the size, so that entry is
                // skipped.
                if (exceptionAddress < baseOfImage || exceptionAddress - baseOfImage >= sizeOfImage)
                {
                    // Steps a full entry from its start, because only part of the entry was read.
                    fs.Position = posBefore + MinidumpModuleSize;
                    continue;
                }
                var moduleFileName = ReadMiniDumpString(br, fs, ptrModuleName);

                // Path.GetFileName strips the directory, and a null name from ReadMiniDumpString
                // stays null.
                return (Path.GetFileName(moduleFileName), exceptionAddress - baseOfImage);
            }

            return (null, exceptionAddress & 0xFFFFFFFF);
        }

        /// <summary>
        /// A MINIDUMP_STRING is a UInt32 byte length followed by UTF-16 characters. The stream
        /// position is restored on every path that moves it, so the module loop is not disturbed.
        /// </summary>
        private static String ReadMiniDumpString(BinaryReader br, FileStream fs, UInt32 pStr)
        {
            if (!IsRangeWithinFile(fs, pStr, 4))
            {
                return null;
            }

            var posBefore = fs.Position;

            // Move to the MINIDUMP_STRING
            fs.Position = pStr;
            // The length is in bytes, not characters, so 20 means 10 characters. It is capped at
            // 65535 and must fit after the 4-byte prefix.
            var length = br.ReadUInt32();

            // length validation
            if (length > 0xFFFFu || !IsRangeWithinFile(fs, (UInt64)pStr + 4, length))
            {
                fs.Position = posBefore;
                return null;
            }

            var strBytes = br.ReadBytes((Int32)length);
            fs.Position = posBefore;
            // UnicodeEncoding.Unicode decodes little-endian UTF-16.
            return UnicodeEncoding.Unicode.GetString(strBytes);
        }

        /// <summary>
        /// Treats the value as seconds since the Unix epoch in UTC. Being unsigned, it never lands
        /// before the epoch; 86400 gives one day after it.
        /// </summary>
        internal static DateTime GetDateTime(UInt32 timeStamp)
        {
            return DateTimeOffset.FromUnixTimeSeconds(timeStamp).UtcDateTime;
        }

        // -------------------------------- Native structs (fixed width) --------------------------------

        private static class Native
        {
            public const UInt32 MINIDUMP_SIGNATURE = 0x504D444D; // 'MDMP'
            /// <summary>
            /// These bits in MINIDUMP_MISC_INFO.Flags1 decide whether ProcessId and
            /// ProcessCreateTime are used.
            /// </summary>
            public const UInt32 MINIDUMP_MISC1_PROCESS_ID = 1u;
            public const UInt32 MINIDUMP_MISC1_PROCESS_TIMES = 2u;

            /// <summary>
            /// Only the module list, exception and misc info streams are acted on. Other values,
            /// whether listed here or not, fall through the switch.
            /// </summary>
            public enum MINIDUMP_STREAM_TYPE : UInt32
            {
                UnusedStream = 0u,
                ThreadListStream = 3u,
                ModuleListStream = 4u,
                MemoryListStream = 5u,
                ExceptionStream = 6u,
                SystemInfoStream = 7u,
                ThreadExListStream = 8u,
                Memory64ListStream = 9u,
                HandleDataStream = 12u,
                UnloadedModuleListStream = 14u,
                MiscInfoStream = 15u,
                MemoryInfoListStream = 16u,
                ThreadInfoListStream = 17u,
                ThreadNamesStream = 24u,
            }

            /// <summary>
            /// Header of a Windows minidump file (little-endian).
            /// </summary>
            [StructLayout(LayoutKind.Sequential, Pack = 4)]
            public struct MINIDUMP_HEADER // 32 bytes
            {
                public UInt32 Signature;                // Should be 'MDMP'
                public UInt32 VersionAndStreamCount;
                public UInt32 NumberOfStreams;          // Number of streams
                public UInt32 StreamDirectoryRva;       // File offset of the directory
                public UInt32 CheckSum;
                public UInt32 TimeDateStamp;
                public UInt64 Flags;
            }

            /// <summary>
            /// Each stream directory entry at <see cref="MINIDUMP_HEADER.StreamDirectoryRva"/>.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, Pack = 4)]
            public struct MINIDUMP_DIRECTORY // 12 bytes
            {
                public MINIDUMP_STREAM_TYPE StreamType;
                public UInt32 DataSize;
                public UInt32 Rva;
            }

            /// <summary>
            /// Exception stream: thread id followed by the fixed part of the exception record.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, Pack = 4)]
            public struct MINIDUMP_EXCEPTION_STREAM // 32 bytes
            {
                /// <summary>
                /// Marshal.SizeOf of this struct, 32 bytes, is the length checked before reading,
                /// so the field layout must match the on-disk record.
                /// </summary>
                public UInt32 ThreadId;
                public UInt32 __alignment;
                public UInt32 ExceptionCode;
                public UInt32 ExceptionFlags;
                public UInt64 ExceptionRecord;
                public UInt64 ExceptionAddress;
            }

            /// <summary>
            /// MINIDUMP_MISC_INFO: process id and times, valid according to <see cref="Flags1"/>.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, Pack = 4)]
            public struct MINIDUMP_MISC_INFO // 24 bytes
            {
                public UInt32 SizeOfInfo;
                public UInt32 Flags1;
                public UInt32 ProcessId;
                /// <summary>
                /// Seconds value that is passed to GetDateTime when the process-times flag is set.
                /// </summary>
                public UInt32 ProcessCreateTime;
                public UInt32 ProcessUserTime;
                public UInt32 ProcessKernelTime;
            }
        }
    }
}
