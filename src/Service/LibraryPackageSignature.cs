/*
 * Decides whether a package is signed by a known key, where the package is either a zip file or an
 * extracted directory. For a directory, it hashes the hash file with SHA-256 and reads a hex
 * signature and a key id from files beside it. It then looks up that key through
 * LibraryPackagePublicKeys and checks the signature, first in DER form and then in fixed-field
 * form. For a zip file, it extracts to a temporary directory, runs the directory check, and then
 * asks LibraryPackageHashFile to check the extracted contents. The signature covers only the hash
 * file, and VerifyDirectory alone never runs the content check.
 */
namespace Zalbevan.Service
{
    using System;
    using System.IO;
    using System.Security.Cryptography;

    public static class LibraryPackageSignature
    {
        private const String SignatureFileExtension = ".sig";
        private const String PublicKeyFileExtension = ".key";

        /// <summary>
        /// Each path is the hash file's archive path with ".sig" or ".key" appended, computed once
        /// when the type is first used; a hash file at "X" gives "X.sig" and "X.key".
        /// </summary>
        private static readonly String SignatureFileArchivePathValue = GetSignatureFilePath(LibraryPackageHashFile.HashFileArchivePath);
        private static readonly String PublicKeyFileArchivePathValue = GetPublicKeyFilePath(LibraryPackageHashFile.HashFileArchivePath);

        public static String SignatureFileArchivePath => SignatureFileArchivePathValue;
        public static String PublicKeyFileArchivePath => PublicKeyFileArchivePathValue;

        /// <summary>
        /// A file path takes precedence over a directory path; a path that is neither gives false.
        /// </summary>
        public static Boolean Verify(String libraryPackagePath)
        {
            if (IoHelpers.FileExists(libraryPackagePath))
            {
                return VerifyFile(libraryPackagePath);
            }

            if (IoHelpers.DirectoryExists(libraryPackagePath))
            {
                return VerifyDirectory(libraryPackagePath);
            }

            Tracer.Error("Not a package path. Path=" + libraryPackagePath);
            return false;
        }

        public static Boolean VerifyDirectory(String libraryPackageDirectoryPath)
        {
            try
            {
                Tracer.Trace("Verifying library package directory... Path=" + libraryPackageDirectoryPath);

                // Calculate the hash of the HashFile

                if (!TryCalculateHashFileHash(libraryPackageDirectoryPath, out var hashFilePath, out var hashFileHash))
                {
                    return false;
                }

                // Get the signature

                var signatureFilePath = GetSignatureFilePath(hashFilePath);

                if (!File.Exists(signatureFilePath))
                {
                    Tracer.Error("Missing load package signature. Failed to verify package integrity.");
                    return false;
                }

                if (!IoHelpers.TryReadTextFile(signatureFilePath, out var signatureHexString))
                {
                    Tracer.Error("Failed to read package signature file");
                    return false;
                }

                // Trimming removes the trailing newline or spaces that a text file may hold; any
                // exception from decoding bad hex is caught below and yields false.
                var signature = signatureHexString.Trim().FromHexString();

                // Get the public key

                var publicKeyFilePath = GetPublicKeyFilePath(hashFilePath);

                if (!File.Exists(publicKeyFilePath))
                {
                    Tracer.Error("Missing public key. Failed to verify library package integrity.");
                    return false;
                }

                if (!IoHelpers.TryReadTextFile(publicKeyFilePath, out var publicKeyId))
                {
                    Tracer.Error("Failed to read the public key file");
                    return false;
                }

                // Trimmed for the same reason, so a trailing newline does not cause a failed key
                // lookup.
                publicKeyId = publicKeyId.Trim();

                // The first lookup initializes the key store, which may mean a network download of
                // up to ten seconds.
                if (!LibraryPackagePublicKeys.TryGetKey(publicKeyId, out var ecDsa))
                {
                    Tracer.Error("Unknown package signing key");
                    return false;
                }

                // Verify the signature

                if (!ecDsa.VerifyHash(hashFileHash, signature, DSASignatureFormat.Rfc3279DerSequence))
                {
                    // Verify the legacy signature

                    if (!ecDsa.VerifyHash(hashFileHash, signature, DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
                    {
                        Tracer.Error("Failed to verify hash file signature");
                        return false;
                    }
                }

                Tracer.Trace("Verified hash file signature");
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "LibraryPackageSignature.VerifyDirectory()");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns true only when both the signature check and the content check pass; extraction
        /// failure, any exception or any failed check gives false. The temporary directory is
        /// disposed when the using block ends, on every path.
        /// </summary>
        public static Boolean VerifyFile(String libraryPackageFilePath)
        {
            try
            {
                Tracer.Trace("Extracting the library package... Path=" + libraryPackageFilePath);

                using (var temporaryDirectory = new TemporaryDirectory())
                {
                    var temporaryDirectoryPath = temporaryDirectory.DirectoryPath;

                    if (!ZipHelpers.ExtractToDirectory(libraryPackageFilePath, temporaryDirectoryPath))
                    {
                        Tracer.Error("Failed to extract library package");
                        return false;
                    }

                    if (VerifyDirectory(temporaryDirectoryPath))
                    {
                        if (LibraryPackageHashFile.VerifyHashFile(temporaryDirectoryPath))
                        {
                            Tracer.Trace("Library package verified");
                            return true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "LibraryPackageSignature.VerifyFile()");
            }

            return false;
        }

        private static String GetSignatureFilePath(String hashFilePath)
        {
            return hashFilePath + SignatureFileExtension;
        }

        private static String GetPublicKeyFilePath(String hashFilePath)
        {
            return hashFilePath + PublicKeyFileExtension;
        }

        /// <summary>
        /// Reads in 64 KiB chunks, so a large hash file is never loaded whole. The zero-length
        /// TransformFinalBlock finishes the hash, giving 32 bytes. An empty hash file still
        /// succeeds with the SHA-256 of empty input; a missing one gives false.
        /// </summary>
        private static Boolean TryCalculateHashFileHash(String libraryPackageDirectoryPath, out String hashFilePath, out Byte[] hashFileHash)
        {
            hashFilePath = null;
            hashFileHash = null;

            try
            {
                hashFilePath = LibraryPackageHashFile.GetHashFilePath(libraryPackageDirectoryPath);

                if (!IoHelpers.FileExists(hashFilePath))
                {
                    Tracer.Error("Failed to read package hash file");
                    return false;
                }

                using (var sha256 = SHA256.Create())
                {
                    var buffer = new Byte[64 * 1024];

                    using (var fs = File.Open(hashFilePath, FileMode.Open, FileAccess.Read))
                    {
                        while (true)
                        {
                            var bytesRead = fs.Read(buffer, 0, buffer.Length);

                            if (bytesRead == 0)
                            {
                                break;
                            }

                            sha256.TransformBlock(buffer, 0, bytesRead, null, 0);
                        }

                        sha256.TransformFinalBlock(buffer, 0, 0);
                    }

                    hashFileHash = sha256.Hash;
                }

                return true;
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "LibraryPackageSignature.TryCalculateHashFileHash()");
                return false;
            }
        }
    }
}
