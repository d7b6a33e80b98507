/*
 * Keeps the ECDSA public keys used to check library package signatures, looked up by key id.
 * Initialize does its work once. It rebuilds a built-in stock key from an encrypted constant and
 * starts a timer that re-downloads the key set from the cloud endpoint every 30 seconds. It also
 * fetches the set once right away, and falls back to an encrypted cache file when that fetch
 * fails. Each successful download replaces the whole key dictionary and rewrites the cache.
 * TryGetKey triggers Initialize and falls back to the stock key when the id matches, and later
 * changes to the shared static fields run under LockObject.
 */
namespace Zalbevan.Service;

using System;
using System.Security.Cryptography;
using System.Threading;

using Microsoft.IdentityModel.Tokens;

public static class LibraryPackagePublicKeys
{
      /// <summary>
      /// Guards the static key fields; Monitor locks are reentrant, so UpdateFromMarketplace can
      /// take it again while Initialize already holds it.
      /// </summary>
      private static readonly Object LockObject;
      private static DictionaryNoCase<ECDsa> g_PublicKeys;
      /// <summary>
      /// Set in Initialize's finally block, so it becomes true after the first attempt even when
      /// every step of that attempt failed; later Initialize calls return at once and the timer
      /// does the refreshing.
      /// </summary>
      private static Boolean g_UpdatedFromMarketplace = false;
      private static ECDsa g_DefaultPublicKey = null;
      private static String g_DefaultPublicKeyId = null;
      private static Timer s_timer = null;

      public static Boolean TryGetKey(String keyId, out ECDsa ecDsa)
      {
            // Only the first call does real work; later calls take the lock, see the flag and
            // return.
            Initialize();
            // The downloaded or cached set is checked first, so a key there wins over the stock
            // key even when the ids are the same.
            if (g_PublicKeys.TryGetValue(keyId, out ecDsa))
            {
                  return true;
            }
            // The stock key is used only when it was built and its id equals the requested one;
            // for example, a request for an id that is neither in the dictionary nor the stock
            // key's id logs an error and returns false with ecDsa null.
            if (String.IsNullOrEmpty(g_DefaultPublicKeyId) || (keyId.EqualsNoCase(g_DefaultPublicKeyId) == false))
            {
                  Tracer.Error("Cannot find key");
                  return false;
            }
            ecDsa = g_DefaultPublicKey;
            return true;
      }

      public static void Initialize()
      {
            lock (LockObject)
            {
                  if (g_UpdatedFromMarketplace)
                  {
                        return;
                  }

                  try
                  {
                        // Up-date the stock public key
                        // Release the previous one
                        g_DefaultPublicKey?.Dispose();
                        g_DefaultPublicKey = null;
                        g_DefaultPublicKeyId = null;
                        var stockPublicKeyS = AesString.Decrypt("<encrypted-stock-public-key>", "<aes-key>");
                        if (String.IsNullOrEmpty(stockPublicKeyS) == false)
                        {
                              var jwk = JsonWebKey.Create(stockPublicKeyS);
                              // Only the public part is required here, so a stock JWK without a
                              // private component is enough.
                              if (TryCreateEcdsa(jwk, false, out var stockPublicKeyEcdsa))
                              {
                                    g_DefaultPublicKeyId = jwk.KeyId;
                                    g_DefaultPublicKey = stockPublicKeyEcdsa;
                              }
                              else
                              {
                                    Tracer.Error("Cannot create stock public key");
                              }
                        }
                        else
                        {
                              Tracer.Error("Cannot decrypt stock public key");
                        }

                        // The timer is created once and never replaced; its due time and period
                        // are both 30000 ms, so the first refresh comes 30 seconds after
                        // Initialize.
                        if (s_timer == null)
                        {
                              s_timer = new Timer(_ => UpdateFromMarketplace(), null, 30000, 30000);
                        }

                        // The cache is read only when this first download fails; if both fail, the
                        // dictionary stays as it was, which on the first run is the empty one from
                        // the static constructor.
                        if (LibraryPackagePublicKeys.UpdateFromMarketplace() == false)
                        {
                              LibraryPackagePublicKeys.RestoreFromCache();
                        }
                  }
                  catch (Exception e)
                  {
                        Tracer.Error(e, "Cannot create public keys");
                  }
                  finally
                  {
                        g_UpdatedFromMarketplace = true;
                  }
            }
      }

      private static Boolean UpdateFromMarketplace()
      {
            // Timer callbacks run on thread-pool threads, so this lock keeps a refresh from
            // overlapping Initialize or another refresh.
            lock (LockObject)
            {
                  try
                  {
                        if (HttpDownloader.Instance.TryGetString(LibraryPackagePublicKeys.GetPublicKeysUrl(), 5000, out var publicKeys))
                        {
                              if (LibraryPackagePublicKeys.ParsePublicKeys(publicKeys, out var marketplacePublicKeys))
                              {
                                    // The reference is swapped in one assignment, so TryGetKey
                                    // sees either the old dictionary or the new one, never a
                                    // partly filled one.
                                    LibraryPackagePublicKeys.g_PublicKeys = marketplacePublicKeys;
                                    // The cache is rewritten only after the downloaded text parsed
                                    // into at least one usable key, so a failed or empty download
                                    // leaves the previous cache file in place.
                                    SimpleEncryption.WriteToFile(publicKeys, LibraryPackagePublicKeys.GetCacheFilePath(), 4000);
                                    return true;
                              }
                        }
                        else
                        {
                              Tracer.Error("Cannot load public keys from marketplace");
                        }
                  }
                  catch (Exception e)
                  {
                        Tracer.Error(e, "Cannot load marketplace public keys");
                  }
                  return false;
            }
      }

      private static Boolean RestoreFromCache()
      {
            // Runs only from Initialize, inside its lock, so it needs no lock of its own.
            var cacheFilePath = LibraryPackagePublicKeys.GetCacheFilePath();

            if (System.IO.File.Exists(cacheFilePath) == false)
            {
                  Tracer.Error("Cached public keys do not exist");
                  return false;
            }

            // The raw JSON text that was cached is parsed again here, through the same rules as a
            // fresh download.
            if (SimpleEncryption.TryReadStringFromFile(cacheFilePath, out var publicKeys, 4000))
            {
                  if (LibraryPackagePublicKeys.ParsePublicKeys(publicKeys, out var cachePublicKeys))
                  {
                        LibraryPackagePublicKeys.g_PublicKeys = cachePublicKeys;
                        return true;
                  }
            }
            else
            {
                  Tracer.Error("Cannot load cached public keys");
            }
            return false;
      }

      /// <summary>
      /// Turns a JSON Web Key Set into a dictionary keyed by key id and returns true only when at
      /// least one key converted. Keys that TryCreateEcdsa rejects, such as non-EC keys or
      /// unsupported curves, are skipped. An empty set or a parse exception gives false with
      /// publicKeys null.
      /// </summary>
      private static Boolean ParsePublicKeys(String publicKeysJson, out DictionaryNoCase<ECDsa> publicKeys)
      {
            ECDsa ecdsa = null;
            var success = true;
            try
            {
                  // From here the flag means at least one key was accepted, so a set whose keys
                  // are all rejected returns false.
                  success = false;
                  var keySet = JsonWebKeySet.Create(publicKeysJson);
                  publicKeys = new DictionaryNoCase<ECDsa>();
                  foreach (var jwk in keySet.Keys)
                  {
                        if (jwk.TryCreateEcdsa(false, out ecdsa) == false)
                        {
                              continue;
                        }
                        // A later key with the same id replaces the earlier one.
                        publicKeys[jwk.KeyId] = ecdsa;
                        success = true;
                  }
                  if (success)
                  {
                        return true;
                  }
            }
            catch (Exception e)
            {
                  Tracer.Error(e, "Failed to load public keys");
            }
            publicKeys = null;
            return false;
      }

      private static String GetPublicKeysUrl()
      {
            return ServiceHelpers.GetCloudBaseUrl() + "api/v1/devices/publickeys";
      }

      private static String GetCacheFilePath()
      {
            var tempDir = Helpers.GetZalbevanTempDirectory();
            return System.IO.Path.Combine(tempDir, "1.bin", "part1.bin");
      }

      /// <summary>
      /// Builds an ECDsa from an EC JWK on curve P-256, P-384 or P-521, with the private scalar
      /// only when requirePrivate is true. For example, a JWK with kty "EC" and crv "P-384" gives
      /// an ECDsa on nistP384 from the decoded X and Y. Other key types, curves or a missing
      /// private part return false with ecDsa null. Exceptions from decoding or ECDsa.Create are
      /// not caught here.
      /// </summary>
      public static Boolean TryCreateEcdsa(this JsonWebKey jwk, Boolean requirePrivate, out ECDsa ecDsa)
      {
            // Only support EC keys in this logic
            if (jwk.Kty != JsonWebAlgorithmsKeyTypes.EllipticCurve)
            {
                  Tracer.Error("Unsupported key type: " + jwk.Kty);
                  ecDsa = null;
                  return false;
            }

            // Select curve based on crv
            ECCurve curve;
            // The curve name is compared with EqualsNoCase, while the key type check above uses a
            // plain string inequality.
            if (jwk.Crv.EqualsNoCase(JsonWebKeyECTypes.P256))
            {
                  curve = ECCurve.NamedCurves.nistP256;
            }
            else if (jwk.Crv.EqualsNoCase(JsonWebKeyECTypes.P384))
            {
                  curve = ECCurve.NamedCurves.nistP384;
            }
            else if (jwk.Crv.EqualsNoCase(JsonWebKeyECTypes.P521))
            {
                  curve = ECCurve.NamedCurves.nistP521;
            }
            else
            {
                  Tracer.Error("Unsupported EC curve: " + jwk.Crv);
                  ecDsa = null;
                  return false;
            }

            // Build ECParameters from JWK (public only if requirePrivate == false)
            var p = new ECParameters();
            p.Curve = curve;
            p.Q = new ECPoint
            {
                  X = Base64UrlEncoder.DecodeBytes(jwk.X),
                  Y = Base64UrlEncoder.DecodeBytes(jwk.Y)
            };

            // With requirePrivate false any D in the JWK is ignored, so the result holds only the
            // public point.
            if (requirePrivate)
            {
                  if (string.IsNullOrEmpty(jwk.D))
                  {
                        Tracer.Error("Private key required but missing");
                        ecDsa = null;
                        return false;
                  }

                  p.D = Base64UrlEncoder.DecodeBytes(jwk.D);
            }

            ecDsa = ECDsa.Create(p);
            return true;
      }

      /// <summary>
      /// Runs before first use of the class, so LockObject and an empty dictionary exist before any
      /// Initialize or TryGetKey call.
      /// </summary>
      static LibraryPackagePublicKeys()
      {
            LockObject = new Object();
            g_PublicKeys = new DictionaryNoCase<ECDsa>();
            g_UpdatedFromMarketplace = false;
            g_DefaultPublicKey = null;
            g_DefaultPublicKeyId = null;
            s_timer = null;
      }
}
