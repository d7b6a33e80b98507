/*
 * Keeps the ECDSA public keys that package signatures are checked against, looked up by key id
 * without regard to case. The first call to Initialize, made under a lock, loads one embedded key.
 * It then starts a daily refresh timer and downloads the key set from the cloud. If the download
 * fails, it reloads the key set from a cache file that the last good download wrote. TryGetKey
 * always runs Initialize first, then tries the downloaded or cached keys, then the embedded key. A
 * successful download or cache read replaces the whole key set rather than merging into it.
 */
namespace Zalbevan.Service
{
    using System;
    using System.IO;
    using System.Security.Cryptography;
    using System.Threading;

    using Microsoft.IdentityModel.Tokens;

    public static class LibraryPackagePublicKeys
    {
        /// <summary>
        /// Guards initialization and every download, so the timer callback and Initialize never
        /// parse or swap keys at the same time.
        /// </summary>
        private static readonly Object Lock = new Object();

        /// <summary>
        /// Replaced as a whole object on each successful parse and never edited in place, so a
        /// lookup sees either the old set or the new one.
        /// </summary>
        private static DictionaryNoCase<ECDsa> KeyDictionary = new DictionaryNoCase<ECDsa>();

        /// <summary>
        /// Set in the finally block, so a failed first initialization is not retried by later
        /// calls; after that only the timer can bring in new keys.
        /// </summary>
        private static Boolean IsInitialized = false;
        // Built-in key as fallback
        private static ECDsa BuiltInKey = null;
        private static String BuiltInKeyId = null;

        /// <summary>
        /// The first tick comes one day after Initialize and repeats daily; the static field keeps
        /// the timer referenced so it keeps running.
        /// </summary>
        private static Timer Timer = null;

        /// <summary>
        /// The dictionary is searched before the embedded key, so if both hold the same key id, the
        /// downloaded or cached key is returned.
        /// </summary>
        public static Boolean TryGetKey(String keyId, out ECDsa ecDsa)
        {
            Initialize();

            if (KeyDictionary.TryGetValue(keyId, out ecDsa))
            {
                return true;
            }

            // The null-or-empty guard keeps an id from matching when the embedded key failed to
            // load and BuiltInKeyId stayed null.
            if (!String.IsNullOrEmpty(BuiltInKeyId) && StringExtensions.EqualsNoCase(keyId, BuiltInKeyId))
            {
                ecDsa = BuiltInKey;
                return true;
            }

            Tracer.Error("Library package public key not found");

            return false;
        }

        public static void Initialize()
        {
            lock (Lock)
            {
                // Every call after the first returns here at once, whether or not the first call
                // succeeded.
                if (IsInitialized) { return; }

                try
                {
                    BuiltInKey?.Dispose();
                    BuiltInKey = null;
                    BuiltInKeyId = null;

                    // Built-in key to allow the verification of library packages using embedded signatures
                    // during offline installation and in case the key download process has failed.
                    const String BuiltInPublicKey = "xUdUNm9Z97mMmcLrz+sE43PvTLmOEcqa2VrR7NLPoObZ9AuH8ESmqahc8emd7JpZP2EbfU/MX2ZDIJ4vXCfpwg==:9RDAKLFM:4h_m4rxyAYf9jxU024LpOTK-fC3qKAisE1zdCNNeeJ7WgRQJDwg93g:JSqt2oQpwCgFbA==";
                    var builtInPublicKeyJson = AesString.Decrypt(BuiltInPublicKey, "<built-in-key-password>");
                    if (!String.IsNullOrEmpty(builtInPublicKeyJson))
                    {
                        var jwk = JsonWebKey.Create(builtInPublicKeyJson);
                        if (TryCreateEcdsa(jwk, false, out var ecDsa))
                        {
                            BuiltInKey = ecDsa;
                            BuiltInKeyId = jwk.KeyId;
                        }
                        else
                        {
                            Tracer.Error("Failed to create the built-in library package public signing key");
                        }
                    }
                    else
                    {
                        Tracer.Error("Library package public signing key is not available");
                    }

                    // The timer is created before the first download, so a refresh is scheduled
                    // even when that download fails.
                    if (Timer == null)
                    {
                        Timer = new Timer(_ =>
                        {
                            _ = UpdateFromMarketplace();
                        }, null, TimeSpan.FromDays(1), TimeSpan.FromDays(1));
                    }

                    // Update from the marketplace
                    if (UpdateFromMarketplace())
                    {
                        // The cache is read only when the download fails; the finally block still
                        // marks initialization as done.
                        return;
                    }

                    // The result is ignored; if the cache is missing or unusable, the dictionary
                    // stays empty and only the embedded key can match.
                    RestoreFromCache();
                }
                catch (Exception ex)
                {
                    Tracer.Error(ex, "LibraryPackagePublicKeys.Initialize()");

                }
                finally
                {
                    IsInitialized = true;
                }
            }
        }

        /// <summary>
        /// Takes the same Lock that Initialize already holds when it calls this; Monitor locks are
        /// reentrant, so that call does not deadlock, and a timer tick waits for initialization to
        /// finish. The download times out after 10000. A failed download or a response with no
        /// usable key leaves both the current keys and the cache file untouched.
        /// </summary>
        private static Boolean UpdateFromMarketplace()
        {
            Boolean result = false;

            lock (Lock)
            {
                try
                {
                    if (HttpDownloader.Instance.TryGetString(GetPublicKeysUrl(), 10000, out var text))
                    {
                        if (ParsePublicKeys(text, out var keyDictionary))
                        {
                            KeyDictionary = keyDictionary;
                            // The raw JWKS text is written, so RestoreFromCache can feed it back
                            // through ParsePublicKeys unchanged.
                            SimpleEncryption.WriteToFile(text, GetCacheFilePath(), 0);
                            result = true;
                        }
                    }
                    else
                    {
                        Tracer.Error("Failed to get the library package public signing key from the marketplace");
                    }
                }
                catch (Exception ex)
                {
                    Tracer.Error(ex, "LibraryPackagePublicKeys.UpdateFromMarketplace()");
                }
            }

            return result;
        }

        /// <summary>
        /// Runs only inside Initialize's lock, so it needs no lock of its own. It returns false
        /// when the file is missing, unreadable or has no usable key.
        /// </summary>
        private static Boolean RestoreFromCache()
        {
            var filePath = GetCacheFilePath();

            if (!File.Exists(filePath))
            {
                Tracer.Error("Library package public key cache file doesn't exist");
                return false;
            }

            if ( !SimpleEncryption.TryReadStringFromFile(filePath, out var text, 0) )
            {
                Tracer.Error("Failed to read the library package signing key cache file");
                return false;
            }

            // The built-in key will be used if this fails
            if ( ParsePublicKeys(text, out var keyDictionary) )
            {
                KeyDictionary = keyDictionary;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Keys that TryCreateEcdsa rejects are skipped, and parsing succeeds if at least one key
        /// is usable. For example, a set holding one RSA key and one P-256 key yields a dictionary
        /// holding only the P-256 key, and the method returns true. When no key is usable or the
        /// JSON throws, the out value is null.
        /// </summary>
        private static Boolean ParsePublicKeys(String jwks, out DictionaryNoCase<ECDsa> dictionary)
        {
            try
            {
                var keyFound = false;
                ECDsa ecDsa;

                var keyset = JsonWebKeySet.Create(jwks);

                dictionary = new DictionaryNoCase<ECDsa>();

                foreach (var jwk in keyset.Keys)
                {
                    if (!TryCreateEcdsa(jwk, false, out ecDsa))
                    {
                        continue;
                    }

                    // The indexer is used rather than Add, so a repeated key id keeps the last key
                    // in the set instead of throwing.
                    dictionary[jwk.KeyId] = ecDsa;
                    keyFound = true;
                }

                if (keyFound)
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "ParsePublicKeys");
            }

            dictionary = null;

            return false;
        }

        private static String GetPublicKeysUrl()
        {
            return ServiceHelpers.GetCloudBaseUrl() + "/marketplace/storage/library-package-public-keys";
        }

        private static String GetCacheFilePath()
        {
            return Path.Combine(Helpers.GetZalbevanTempDirectory(), "crypt", "r003");
        }

        /// <summary>
        /// Accepts only a key type of exactly "EC" (case-sensitive) on curve P-256, P-384 or P-521,
        /// where the curve name is matched without regard to case. X and Y are base64url-decoded
        /// into the public point. Exceptions from decoding or from ECDsa.Create are not caught
        /// here, so they reach the caller.
        /// </summary>
        public static Boolean TryCreateEcdsa(this JsonWebKey jwk, Boolean requirePrivate, out ECDsa ecDsa)
        {
            ecDsa = null;

            if (jwk.Kty != "EC")
            {
                Tracer.Error($"Unsupported JWK key type {jwk.Kty}.");
                return false;
            }

            ECCurve curve;
            if (StringExtensions.EqualsNoCase(jwk.Crv, "P-256"))
            {
                curve = ECCurve.NamedCurves.nistP256;
            }
            else if (StringExtensions.EqualsNoCase(jwk.Crv, "P-384"))
            {
                curve = ECCurve.NamedCurves.nistP384;
            }
            else if (StringExtensions.EqualsNoCase(jwk.Crv, "P-521"))
            {
                curve = ECCurve.NamedCurves.nistP521;
            }
            else
            {
                Tracer.Error($"Unsupported JWK curve {jwk.Crv}.");
                return false;
            }

            var parameters = new ECParameters
            {
                Curve = curve,
                Q = new ECPoint
                {
                    X = Microsoft.IdentityModel.Tokens.Base64UrlEncoder.DecodeBytes(jwk.X),
                    Y = Microsoft.IdentityModel.Tokens.Base64UrlEncoder.DecodeBytes(jwk.Y)
                }
            };

            // When requirePrivate is false, any D member is ignored and the key holds only the
            // public point.
            if (requirePrivate)
            {
                if (String.IsNullOrEmpty(jwk.D))
                {
                    Tracer.Error("Required ECDSA private JWK is missing the D member");
                    return false;
                }

                parameters.D = Microsoft.IdentityModel.Tokens.Base64UrlEncoder.DecodeBytes(jwk.D);
            }

            ecDsa = ECDsa.Create(parameters);

            return true;
        }
    }
}
