/*
 * Checks library package signatures, where a package is either a zip file or an extracted
 * directory. For a directory, it takes the SHA-256 of the package's hash file and verifies it with
 * the key named in the ".pub" file against the hex signature in the ".sig" file. A zip file is
 * first extracted to a temporary directory and goes through the directory check. Then
 * LibraryPackageHashFile checks the extracted contents against that hash file. Every failure is
 * logged and reported as false rather than thrown.
 */
namespace Zalbevan.Service;

using System;
using System.IO;
using System.Security.Cryptography;
using Microsoft.IdentityModel.Tokens;

public static class LibraryPackageSignature
{
      /// <summary>
      /// Both archive paths add a suffix to the hash file's archive path; for example, a hash file
      /// at "X" gives "X.sig" and "X.pub".
      /// </summary>
      public static String SignatureFileArchivePath { get; } = LibraryPackageSignature.GetSignatureFilePath(LibraryPackageHashFile.HashFileArchivePath);
      public static String PublicKeyFileArchivePath { get; } = LibraryPackageSignature.GetPublicKeyFilePath(LibraryPackageHashFile.HashFileArchivePath);

      /// <summary>
      /// A path that is both a file and a directory cannot happen, so the file test first simply
      /// picks the zip case.
      /// </summary>
      public static Boolean Verify(String libraryPackagePath)
      {
            if (IoHelpers.FileExists(libraryPackagePath))
            {
                  return VerifyFile(libraryPackagePath);
            }
            else if (IoHelpers.DirectoryExists(libraryPackagePath))
            {
                  return VerifyDirectory(libraryPackagePath);
            }
            else
            {
                  Tracer.Error("Cannot verify: " + libraryPackagePath + ", neither file or folder exists");
                  return false;
            }
      }

      /// <summary>
      /// The signature covers only the hash file, not the package files; the check that the files
      /// match that hash file is done separately by VerifyFile. Any exception, such as malformed
      /// hex in the signature file, is caught and gives false.
      /// </summary>
      public static Boolean VerifyDirectory(String libraryPackageDirectoryPath)
      {
            try
            {
                  Tracer.Trace("LibraryPackageHelpers.VerifyDirectory: " + libraryPackageDirectoryPath);
                  if (!LibraryPackageSignature.TryCalculateHashFileHash(libraryPackageDirectoryPath, out var hashFilePath, out var hashBytes))
                  {
                        return false;
                  }

                  var signatureFilePath = LibraryPackageSignature.GetSignatureFilePath(hashFilePath);
                  if (File.Exists(signatureFilePath) == false)
                  {
                        Tracer.Error("Signature file does not exist");
                        return false;
                  }
                  if (IoHelpers.TryReadTextFile(signatureFilePath, out var signatureHexString) == false)
                  {
                        Tracer.Error("Cannot read signature file");
                        return false;
                  }

                  // Trimming removes surrounding whitespace and newlines so that only the hex
                  // digits are decoded.
                  var signatureBytes = signatureHexString.Trim().FromHexString();

                  var publicKeyFilePath = LibraryPackageSignature.GetPublicKeyFilePath(hashFilePath);
                  if (File.Exists(publicKeyFilePath) == false)
                  {
                        Tracer.Error("Public key file does not exist");
                        return false;
                  }
                  if (IoHelpers.TryReadTextFile(publicKeyFilePath, out var publicKeyId) == false)
                  {
                        Tracer.Error("Cannot read public key file");
                        return false;
                  }

                  // The key id is trimmed the same way, because the lookup in
                  // LibraryPackagePublicKeys compares the id text as it stands.
                  publicKeyId = publicKeyId.Trim();
                  // Find the public key
                  if (LibraryPackagePublicKeys.TryGetKey(publicKeyId, out var ecdsa) == false)
                  {
                        Tracer.Error("Key with ID: " + publicKeyId + " cannot be found or is malfomed");
                        return false;
                  }

                  // The signature file may hold either a DER sequence or the fixed-size r||s form,
                  // so both encodings are tried before the check fails.
                  var success = ecdsa.VerifyHash(hashBytes, signatureBytes, DSASignatureFormat.Rfc3279DerSequence);
                  if (success == false)
                  {
                        success = ecdsa.VerifyHash(hashBytes, signatureBytes, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
                  }

                  if (success == false)
                  {
                        Tracer.Error("Signature calculated from hash file (*.sha2) doesn't match the signature file (*.sig)");
                        return false;
                  }
                  Tracer.Trace("Library package file signature check pass");
                  return true;
            }
            catch (Exception e)
            {
                  Tracer.Error(e, "Package signature verification failed with an exception.");
                  return false;
            }
      }

      /// <summary>
      /// Runs the signature check before the content hash check, so extracted files are compared
      /// only against a hash file whose signature has already passed.
      /// </summary>
      public static Boolean VerifyFile(String libraryPackageFilePath)
      {
            var success = false;
            try
            {
                  Tracer.Trace("LibraryPackageHelpers.VerifyFile: " + libraryPackageFilePath);
                  // The using declaration disposes the temporary directory on every exit from this
                  // method, including early returns and exceptions.
                  using var tempDir = new TemporaryDirectory();
                  var tempDirPath = tempDir.DirectoryPath;
                  if (ZipHelpers.ExtractToDirectory(libraryPackageFilePath, tempDirPath) == false)
                  {
                        Tracer.Error("Failed to unzip library package");
                        return false;
                  }
                  if (!LibraryPackageSignature.VerifyDirectory(tempDirPath))
                  {
                        return false;
                  }
                  else if (LibraryPackageHashFile.VerifyHashFile(tempDirPath) == false)
                  {
                        return false;
                  }
                  Tracer.Trace("File hash verification pass");
                  return true;
            }
            catch (Exception e)
            {
                  Tracer.Error(e, "Package signature verification failed with an exception.");
                  return success;
            }
      }

      private static String GetSignatureFilePath(String path)
            => path + ".sig";

      private static String GetPublicKeyFilePath(String path)
            => path + ".pub";

      /// <summary>
      /// Streams the hash file through SHA-256 in 1 MiB blocks, so large files are never loaded
      /// whole. The empty TransformFinalBlock call completes the hash, and an empty file gives the
      /// SHA-256 of empty input. On a missing file or an exception it returns false, with hashBytes
      /// null.
      /// </summary>
      private static Boolean TryCalculateHashFileHash(String libraryPackageDirectoryPath, out String hashFilePath, out Byte[] hashBytes)
      {
            var success = false;
            hashFilePath = null;
            hashBytes = null;
            try
            {
                  hashFilePath = LibraryPackageHashFile.GetHashFilePath(libraryPackageDirectoryPath);
                  if (!IoHelpers.FileExists(hashFilePath))
                  {
                        Tracer.Error("Hash file doesn't exist");
                        return success;
                  }
                  using (var sha256 = SHA256.Create())
                  {
                        var buffer = new byte[1024 * 1024];
                        using (var stream = File.Open(hashFilePath, FileMode.Open, FileAccess.Read))
                        {
                              while (true)
                              {
                                    var num = stream.Read(buffer, 0, buffer.Length);
                                    if (num == 0)
                                    {
                                          break;
                                    }
                                    sha256.TransformBlock(buffer, 0, num, null, 0);
                              }
                              sha256.TransformFinalBlock(buffer, 0, 0);
                        }
                        hashBytes = sha256.Hash;
                        success = true;
                  }
            }
            catch (Exception e)
            {
                  Tracer.Error(e, "Signature verification of an unknown file failed with an exception.");
                  success = false;
            }
            return success;
      }
}
