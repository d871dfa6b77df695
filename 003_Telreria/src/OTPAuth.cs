using OtpNet;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Telreria
{
    public partial class OTPAuth
    {
        /// <summary>
        /// Matched case-insensitively by the constructor. ParseOTPURI removes exactly this many
        /// characters from the front without reading them.
        /// </summary>
        public static string OTPHeader = @"otpauth://";
        private const int DefaultDigits = 6;
        private const OTPAlg DefaultAlg = OTPAlg.SHA1;
        private const int DefaultPeriod = 30;

        public enum OTPType
        {
            TOTP, HOTP
        }
        public enum OTPAlg
        {
            SHA1, SHA256, SHA512
        }
        /// <summary>
        /// A field the URI leaves out keeps its default value, and enum fields default to their
        /// first member, TOTP and SHA1.
        /// </summary>
        public struct OTPValues
        {
            public OTPType Type;
            public string? Label;
            public string? Secret;
            public OTPAlg Algorithm;
            public int Digits;
            public int Counter;   // if HOTP
            public int Period; // if TOTP
            public string? Issuer;
        }


        /// <summary>
        /// Set once by the constructor and read by Init and ComputeCode. Init builds only the
        /// generator that matches Type.
        /// </summary>
        private OTPValues OTPSrc;
        private OtpNet.Totp? Totp; // if TOTP
        private OtpNet.Hotp? Hotp; // if HOTP

        public bool IsTOTP => OTPSrc.Type == OTPType.TOTP;

        /// <summary>
        /// Null for HOTP, and also for TOTP before Init has run, because Totp is created on the
        /// first ComputeCode.
        /// </summary>
        public int? RemainingSeconds => this.Totp?.RemainingSeconds() ?? null;


        /// <summary>
        /// An otpauth URI is parsed in full, and its errors propagate. Any other text is treated as
        /// a Base32 secret with the default TOTP settings. If neither the text nor a trimmed
        /// version validates, the constructor throws.
        /// </summary>
        public OTPAuth(string uri, OTPType type = OTPType.TOTP)
        {
            if (uri.StartsWith(OTPHeader, StringComparison.InvariantCultureIgnoreCase))
            {
                OTPSrc = ParseOTPURI(uri);
            }
            else // assume its just the secret
            {
                if (ValidateOTPSecret(uri))
                {
                    OTPSrc = new OTPValues()
                    {
                        Type = OTPType.TOTP,
                        Secret = uri,
                        Algorithm = OTPAlg.SHA1,
                        Digits = DefaultDigits,
                        Period = DefaultPeriod
                    };
                }
                else
                {
                    // perhaps there is extra text at the end.  If so, we can cut it off and try again:
                    for (var i = 0; i < 3 && i < (uri.Length - 3); i++)
                    {
                        // The loop tries i = 0, 1 and 2, dropping that many trailing characters,
                        // but i must stay below Length - 3. A 5-character value therefore tries
                        // only i = 0 and 1, and a value of 3 characters or fewer goes straight to
                        // the exception. A secret with two stray trailing characters is recovered
                        // on the i = 2 pass.
                        var secret = uri.Substring(0, uri.Length - i);
                        if (ValidateOTPSecret(secret))
                        {
                            OTPSrc = new OTPValues()
                            {
                                Type = OTPType.TOTP,
                                Secret = secret,
                                Algorithm = OTPAlg.SHA1,
                                Digits = DefaultDigits,
                                Period = DefaultPeriod
                            };
                            return;
                        }
                    }
                    throw new Exception("Can't create OTPAuth with an invalid uri or secret.");
                }
            }
        }
        public static OTPValues ParseOTPURI(string uri)
        {
            //example: otpauth://totp/ACME%20Co:john.doe@email.com?secret=HXDMVJECJJWSRB3HWIZR4IFUGFTMXBOZ&issuer=ACME%20Co&algorithm=SHA1&digits=6&period=30

            var str = uri.Remove(0, OTPHeader.Length); // remove url header
            var val = new OTPValues { };

            var parts = str.Split('/');

            if (parts[0].ToLower().StartsWith("totp"))
            {
                val.Type = OTPType.TOTP;
            }
            else if (parts[0].ToLower().StartsWith("hotp"))
            {
                val.Type = OTPType.HOTP;
            }

            // Without a '?', params2[1] is out of range and throws. A query pair with no '=' also
            // throws, and a key given twice makes ToDictionary throw.
            var params2 = parts[1].Split('?');
            var label = params2[0];

            // The whole query is lowercased before splitting, so keys match case-insensitively,
            // but the secret and issuer values are stored lowercased too. The label keeps its case
            // and any percent-encoding exactly as written.
            var queryParams = params2[1].ToLower()
                    .Split('&')
                    .Select(str => str.Split('='))
                    .ToDictionary(s => s[0], s => s[1]);

            if (!queryParams.ContainsKey("secret"))
            {
                throw new Exception("OTP URI must have a secret.");
            }

            if (!ValidateOTPSecret(queryParams["secret"]))
            {
                throw new Exception("OTP secret is invalid.");
            }

            val.Secret = queryParams["secret"];

            if (queryParams.ContainsKey("issuer"))
            {
                val.Issuer = queryParams["issuer"];
            }

            val.Label = label;

            if (queryParams.ContainsKey("algorithm"))
            {

                // An algorithm value other than the three listed leaves Algorithm at its default,
                // SHA1.
                switch (queryParams["algorithm"])
                {
                    case "sha1":
                        val.Algorithm = OTPAlg.SHA1;
                        break;
                    case "sha256":
                        val.Algorithm = OTPAlg.SHA256;
                        break;
                    case "sha512":
                        val.Algorithm = OTPAlg.SHA512;
                        break;
                }
            }
            else
            {
                val.Algorithm = OTPAlg.SHA1;
            }
            if (queryParams.ContainsKey("digits"))
            {
                // Only 6, 7 and 8 are accepted; any other digits value falls back to 6.
                switch (queryParams["digits"])
                {
                    case "6":
                        val.Digits = 6;
                        break;
                    case "7":
                        val.Digits = 7;
                        break;
                    case "8":
                        val.Digits = 8;
                        break;
                    default:
                        val.Digits = DefaultDigits;
                        break;
                }
            }
            else
            {
                val.Digits = DefaultDigits;
            }
            if (val.Type == OTPType.TOTP)
            {
                // A period that doesn't parse as an int falls back to 30 seconds. Period and
                // Counter are filled only for the matching type and stay 0 otherwise.
                if (queryParams.ContainsKey("period") && int.TryParse(queryParams["period"], out var period))
                    val.Period = period;
                else
                    val.Period = DefaultPeriod;
            }


            if (val.Type == OTPType.HOTP)
            {
                if (queryParams.ContainsKey("counter") && int.TryParse(queryParams["counter"], out var counter))
                    val.Counter = counter;
                else
                    val.Counter = 0;
            }

            return val;
        }

        private OtpHashMode GetOTPHashMode()
        {
            switch (OTPSrc.Algorithm)
            {
                case OTPAlg.SHA1:
                    return OtpHashMode.Sha1;
                case OTPAlg.SHA256:
                    return OtpHashMode.Sha256;
                case OTPAlg.SHA512:
                    return OtpHashMode.Sha512;
                default:
                    throw new Exception("Invalid Algorithm.");
            }
        }
        
        /// <summary>
        /// Creates the generator for Type once and returns early on later calls. The secret is
        /// non-null here because every successful constructor path sets it. The final throw is
        /// reached only when Type holds a value outside the enum.
        /// </summary>
        private void Init()
        {
            if ((OTPSrc.Type == OTPType.TOTP && Totp != null)
                || OTPSrc.Type == OTPType.HOTP && Hotp != null)
                return;

            if (OTPSrc.Type == OTPType.TOTP && Totp == null)
            {
                Totp = new Totp(Base32.ToBytes(OTPSrc.Secret!), OTPSrc.Period, GetOTPHashMode(), OTPSrc.Digits);
                return;
            }
            
            if (OTPSrc.Type == OTPType.HOTP && Hotp == null)
            {
                Hotp = new Hotp(Base32.ToBytes(OTPSrc.Secret!), GetOTPHashMode(), OTPSrc.Digits);
                return;
            }

            throw new Exception("Invalid OTP Type or Type not initialized.");
        }
        /// <summary>
        /// TOTP codes come from the current time. HOTP codes use the stored Counter, which this
        /// class doesn't advance, so repeated HOTP calls return the same code.
        /// </summary>
        public string ComputeCode()
        {
            Init();

            if (OTPSrc.Type == OTPType.TOTP)
            {
                return Totp?.ComputeTotp() ?? "";
            }

            if (OTPSrc.Type == OTPType.HOTP)
            {
                return Hotp?.ComputeHOTP(OTPSrc.Counter) ?? "";
            }

            throw new Exception("Invalid OTP Type or Type not initialized.");
        }
        /// <summary>
        /// Returns null instead of throwing when the value is neither a parsable URI nor a usable
        /// secret. It doesn't compute a code, so errors that surface only in Init are not caught
        /// here.
        /// </summary>
        public static OTPAuth? TryCreateAuth(string value)
        {
            try
            {
                return new OTPAuth(value); // implied TOTP
            }
            catch (Exception ex)
            {
                return null; // on failure NULL
            }
        }


        /// <summary>
        /// Stricter than TryCreateAuth: it also computes a code, so settings that fail only when
        /// the generator is built also give false.
        /// </summary>
        public static bool ValidateOTPUri(string value)
        {
            if (value == null)
            {
                return false;
            }

            try
            {
                new OTPAuth(value).ComputeCode(); // look for error
                return true;
            }
            catch (Exception ex)
            {
                // ignore
            }

            return false;
        }
        /// <summary>
        /// Checks a candidate secret by decoding it as Base32 and computing a throwaway SHA1 code
        /// with the default period. Any exception means the secret is invalid, and null or
        /// whitespace is rejected before decoding.
        /// </summary>
        public static bool ValidateOTPSecret(string value)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(value))
                {
                    return false;
                }

                new Totp(Base32.ToBytes(value), DefaultPeriod /*internval*/, OtpHashMode.Sha1).ComputeTotp(); // look for error
                return true;
            }
            catch (Exception ex)
            {
                
                // ignore
            }
            return false;
        }
    }
}
