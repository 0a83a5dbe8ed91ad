/*
 * Stores strings in a private SharedPreferences file, encrypted with an RSA key pair kept in the
 * Android key store under the alias "SharedPreferences". On write a value is encrypted with the
 * public key and Base64-encoded; on read it is decoded and decrypted with the private key. The key
 * pair is generated the first time a non-empty value is written. The cipher depends on API level:
 * OAEP with SHA-256 from API 23, PKCS#1 padding below it. Empty values are stored as plain empty
 * strings, and a value that fails to decrypt reads back as null.
 */
using System;

using Java.Security;

namespace Renvaren.UI.MonoDroid
{
    internal class SharedPreferencesService : ISharedPreferencesService
    {
        Android.Content.ISharedPreferences _sharedPreferences;

        Android.Content.Context _context;

        /// <summary>
        /// Private, so instances come only from GetSharedPreferencesService, each bound to one
        /// preferences file name.
        /// </summary>
        SharedPreferencesService(Android.Content.Context context, string name)
        {
            this._context = context;
            this._sharedPreferences = context.GetSharedPreferences(name, Android.Content.FileCreationMode.Private);
        }

        public static ISharedPreferencesService GetSharedPreferencesService(Android.Content.Context context, string fileName)
        {
            return new SharedPreferencesService(context, fileName);
        }

        public string GetString(string key)
        {
            string strToEncrypt = this._sharedPreferences.GetString(key, null);

            // A missing key returns null and a cleared value returns an empty string, without
            // touching the key store.
            if (string.IsNullOrEmpty(strToEncrypt))
                return strToEncrypt;

            return this.DecryptString(this._sharedPreferences.GetString(key, null));
        }

        public void SetString(string key, string value)
        {
            var editor = this._sharedPreferences.Edit();
            // An empty or null value is saved as an empty string and is not encrypted, so no key
            // is needed to clear an entry.
            if (string.IsNullOrEmpty(value))
            {
                editor.PutString(key, string.Empty);
                editor.Apply();
                return;
            }
            editor.PutString(key, this.EncryptString(value));
            editor.Apply();
        }

        string DecryptString(string encryptedData)
        {
            try
            {
                // Default Base64 flags match the flags EncodeToString uses in EncryptString.
                byte[] vals = Android.Util.Base64.Decode(encryptedData, Android.Util.Base64Flags.Default);

                KeyStore keyStore = KeyStore.GetInstance("AndroidKeyStore");
                // Loading with null opens the Android key store, which takes no password stream.
                keyStore.Load(null);
                keyStore.GetKey("SharedPreferences", null);

                Javax.Crypto.Cipher c = Javax.Crypto.Cipher.GetInstance(GetTransformation());
                // Decryption uses the private key. Any exception, such as a missing key, bad
                // Base64 or data from another padding scheme, makes the read return null.
                c.Init(Javax.Crypto.CipherMode.DecryptMode, keyStore.GetKey("SharedPreferences", null));
                return System.Text.Encoding.UTF8.GetString(c.DoFinal(vals));
            }
            catch
            {
                return null;
            }
        }

        string GetTransformation()
        {
            var transformation = "RSA/ECB/";
            // For example, API 26 gives "RSA/ECB/OAEPWithSHA-256AndMGF1Padding" and API 21 gives
            // "RSA/ECB/PKCS1Padding".
            transformation += (int)Android.OS.Build.VERSION.SdkInt >= 23 ? "OAEPWithSHA-256AndMGF1Padding" : "PKCS1Padding";
            return transformation;
        }

        string EncryptString(string decryptedData)
        {
            KeyStore keyStore = KeyStore.GetInstance("AndroidKeyStore");
            keyStore.Load(null);

            string encryptedData = string.Empty;
            byte[] vals = System.Text.Encoding.UTF8.GetBytes(decryptedData);
            string transformation = this.GetTransformation();

            // The key pair is created lazily on the first encrypted write.
            if (!keyStore.ContainsAlias("SharedPreferences"))
                this.GenerateKeyPair("SharedPreferences", false);

            IPublicKey publicKey = keyStore.GetCertificate("SharedPreferences").PublicKey;
            Java.Security.Spec.IAlgorithmParameterSpec spec = null;

            if ((int)Android.OS.Build.VERSION.SdkInt >= 23)
            {
                // From API 23, the public key is rebuilt from its X.509 encoding through
                // KeyFactory. OAEP parameters are passed explicitly: SHA-256 as the main digest
                // and SHA-1 for MGF1.
                publicKey = KeyFactory.GetInstance(publicKey.Algorithm).GeneratePublic(new Java.Security.Spec.X509EncodedKeySpec(publicKey.GetEncoded()));
                spec = new Javax.Crypto.Spec.OAEPParameterSpec("SHA-256", "MGF1", Java.Security.Spec.MGF1ParameterSpec.Sha1,
                                               Javax.Crypto.Spec.PSource.PSpecified.Default);
            }

            try
            {
                var cipher = Javax.Crypto.Cipher.GetInstance(transformation);
                // Below API 23 spec stays null, so the cipher uses the defaults of the PKCS#1
                // transformation.
                cipher.Init(Javax.Crypto.CipherMode.EncryptMode, publicKey, spec);
                encryptedData = Android.Util.Base64.EncodeToString(cipher.DoFinal(vals), Android.Util.Base64Flags.Default);
            }
            catch
            {
                // A failed encryption yields null instead of throwing.
                encryptedData = null;
            }

            return encryptedData;
        }

        void GenerateKeyPair(string keyAlias, bool reqUserAuth)
        {
            var generator = KeyPairGenerator.GetInstance("RSA", "AndroidKeyStore");
            Java.Security.Spec.IAlgorithmParameterSpec spec;

            // The principal is the subject of the key pair's self-signed certificate, and it is
            // disposed once the spec is built.
            using (var principal = new Javax.Security.Auth.X500.X500Principal("CN=Renvaren Mobile CRM, O=Renvaren spol. s r.o."))
            {
                if ((int)Android.OS.Build.VERSION.SdkInt >= 23)
                {
                    // The key's only purpose is Decrypt, since encryption uses the public key, and
                    // it uses OAEP padding and a 2048-bit size.
                    var builder = new Android.Security.Keystore.KeyGenParameterSpec.Builder(keyAlias, Android.Security.Keystore.KeyStorePurpose.Decrypt)
                    .SetDigests("SHA-256", "SHA-512")
                    .SetEncryptionPaddings("OAEPPadding")
                    .SetRandomizedEncryptionRequired(true)
                    .SetCertificateSubject(principal)
                    .SetKeySize(2048);

                    if (reqUserAuth)
                        builder = builder.SetUserAuthenticationRequired(true);

                    spec = builder.Build();
                }
                else
                {
                    // Below API 23 the legacy spec needs a validity range, here from now to 99
                    // years ahead, and a serial number of 1.
                    var calendar = Java.Util.Calendar.GetInstance(Java.Util.TimeZone.Default);

                    var calendarEnd = Java.Util.Calendar.GetInstance(Java.Util.TimeZone.Default);
                    calendarEnd.Add(Java.Util.CalendarField.Year, 99);

                    var builder = new Android.Security.KeyPairGeneratorSpec.Builder(this._context)
                        .SetAlias(keyAlias)
                        .SetStartDate(calendar.Time)
                        .SetEndDate(calendarEnd.Time)
                        .SetSubject(principal)
                        .SetSerialNumber(Java.Math.BigInteger.One)
                        .SetKeySize(2048);

                    var keyguard = (Android.App.KeyguardManager)this._context.GetSystemService(Android.Content.Context.KeyguardService);
                    // When the device has a secure lock screen, the key pair is also required to
                    // be encrypted at rest.
                    if (keyguard.IsKeyguardSecure)
                        builder = builder.SetEncryptionRequired();

                    spec = builder.Build();
                }
            }

            // Generating through the "AndroidKeyStore" provider stores the pair under keyAlias,
            // where later ContainsAlias and GetKey calls find it.
            generator.Initialize(spec);
            generator.GenerateKeyPair();
        }
    }
}
