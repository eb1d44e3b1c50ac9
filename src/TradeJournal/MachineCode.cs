using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

// Translates NinjaTrader's Machine ID into the licensing ID. The ID is hashed with
// SHA-256 under a fixed tag. The first 75 bits of the hash are written in Crockford
// base32, and a final character checks the rest.
//
// Changing the tag or the shape re-keys every licence issued.
namespace NinjaTrader.TradeJournal
{
    public static class MachineCode
    {
        public const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
        private const string Tag = "talnozo-machine-v1|nt:";

        // The 32 hex characters of NinjaTrader's MachineId, or null if it isn't one.
        // Whitespace and hyphens are ignored, and letters are upper-cased.
        public static string Normalise(string raw)
        {
            if (raw == null) return null;
            var cleaned = new StringBuilder(32);
            foreach (char character in raw)
                if (!char.IsWhiteSpace(character) && character != '-') cleaned.Append(char.ToUpperInvariant(character));
            var s = cleaned.ToString();
            // The length is checked after cleaning, so grouped or spaced IDs of 32 hex digits
            // still pass.
            if (s.Length != 32) return null;
            foreach (char character in s)
                if (!(character >= '0' && character <= '9') && !(character >= 'A' && character <= 'F')) return null;
            return s;
        }

        // 16 characters: 15 from the hash, one as the check.
        public static string FromNinjaId(string id)
        {
            var hex = Normalise(id);
            if (hex == null) throw new ArgumentException("Not a NinjaTrader Machine ID: " + id);

            byte[] hash;
            using (var sha = SHA256.Create()) hash = sha.ComputeHash(Encoding.UTF8.GetBytes(Tag + hex));

            var code = new StringBuilder(16);
            // 15 characters of 5 bits each read the first 75 bits. The highest position is 74, so
            // only hash bytes 0 to 9 are used.
            for (int i = 0; i < 15; i++)
            {
                int value = 0;
                for (int bit = 0; bit < 5; bit++)
                {
                    int position = i * 5 + bit;
                    // Bits are read most significant first. For example, position 9 is byte 1
                    // shifted right by 6, its second-highest bit. Five bits keep value below 32,
                    // inside Alphabet.
                    value = (value << 1) | ((hash[position / 8] >> (7 - position % 8)) & 1);
                }
                code.Append(Alphabet[value]);
            }
            var fifteen = code.ToString();
            return fifteen + CheckCharacter(fifteen);
        }

        public static char CheckCharacter(string fifteen)
        {
            int sum = 0;
            // The weights are 1, 3, …, 29. Each is odd and so invertible mod 32, so changing any
            // single character changes the check. For example, fourteen '0's then '1' gives 29,
            // which is 'X'. The input must be at least 15 characters, all from Alphabet.
            for (int i = 0; i < 15; i++) sum += (2 * i + 1) * Alphabet.IndexOf(fifteen[i]);
            return Alphabet[sum % 32];
        }

        // Four groups of four, joined by hyphens, for display.
        public static string Shown(string code)
        {
            // Needs at least 16 characters, and anything after the 16th is not shown. For example,
            // ABCDEFGHJKMNPQRS becomes ABCD-EFGH-JKMN-PQRS.
            return code.Substring(0, 4) + "-" + code.Substring(4, 4) + "-" + code.Substring(8, 4) + "-" + code.Substring(12, 4);
        }
    }
}

namespace NinjaTrader.TradeJournal
{
    /// <summary>
    /// Only Verify's success path fills Id, Licensee, Issued and Machine. Fail leaves them null.
    /// </summary>
    public sealed class LicenceResult
    {
        public bool Ok { get; set; }
        public string Message { get; set; }
        public string Id { get; set; }
        public string Licensee { get; set; }
        public string Issued { get; set; }
        public string Machine { get; set; }

        internal static LicenceResult Fail(string message) { return new LicenceResult { Ok = false, Message = message }; }
    }
}

namespace NinjaTrader.TradeJournal
{
    // Verifies a licence against the signed text the server issues.
    //
    // A licence has a BEGIN marker, a Base64URL payload, a dot, a signature and an END
    // marker. The signature is ECDSA-P256/SHA-256 over the payload's bytes as issued.
    public static class Licence
    {
        public const string Invalid = "This isn't a valid licence. Copy the whole block, from BEGIN to END, from talnozo.com/activate.";
        public const string NewerFormat = "This licence is from a newer version of Trade Journal. Update the add-on, then try again.";
        public const string OtherProduct = "This licence is for a different app.";
        public const string OtherComputer = "This licence is for a different computer. Get one for this computer at talnozo.com/activate. It's free with the same key.";
        /// <summary>
        /// {0} is the licence's major version and {1} is the add-on's.
        /// </summary>
        public const string MajorFormat = "This licence covers version {0}.x. This is version {1}.";

        // The product the payload must name. Any licence for another app is refused.
        public const string Product = "trading-journal-nt8";

        private const string Begin = "-----BEGIN TALNOZO LICENCE-----";
        private const string End = "-----END TALNOZO LICENCE-----";

        // The production public key. It is public by design, and the private half never
        // leaves the server.
        private const string ProductionPem =
            "-----BEGIN PUBLIC KEY-----\n" +
            "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEK/J0g8DYt9TotzhkWB2Wm6LhcGLm\n" +
            "TMLK+MSN4Cby+psYaDjRtX51RST0R75AQrlYxHlyA8kyKTANoRQyGnCPFg==\n" +
            "-----END PUBLIC KEY-----\n";

        // A PEM's body, decoded to DER.
        public static byte[] PublicKeyFromPem(string pem)
        {
            var body = new StringBuilder();
            foreach (var rawLine in pem.Split('\n'))
            {
                var line = rawLine.Trim();
                // Trim drops a carriage return left by CRLF line endings. Lines starting with five
                // hyphens are the markers.
                if (line.Length == 0 || line.StartsWith("-----")) continue;
                body.Append(line);
            }
            return Convert.FromBase64String(body.ToString());
        }

        /// <summary>
        /// Decoded when the type is first used, so a malformed PEM would make that first use throw.
        /// </summary>
        public static readonly byte[] ProductionPublicKeyDer = PublicKeyFromPem(ProductionPem);

        // The caller supplies this computer's machine code and the add-on's major version.
        //
        // The checks run in order: signature, payload, format and version, product,
        // machine, major version. The first one that fails gives the message.
        public static LicenceResult Verify(string text, byte[] publicKeyDer, string machineCode, int addOnMajor)
        {
            byte[] payload;
            if (!SignatureHolds(text, publicKeyDer, out payload))
                return LicenceResult.Fail(Invalid);

            Dictionary<string, object> json;
            try { json = new System.Web.Script.Serialization.JavaScriptSerializer().DeserializeObject(Encoding.UTF8.GetString(payload)) as Dictionary<string, object>; }
            catch { json = null; }
            if (json == null) return LicenceResult.Fail(Invalid);

            // A missing or wrong format and any version other than 1 give the same message.
            if (Text(json, "format") != "talnozo-licence" || Number(json, "v") != 1) return LicenceResult.Fail(NewerFormat);
            if (Text(json, "product") != Product) return LicenceResult.Fail(OtherProduct);
            // The comparison is exact and ordinal, so the caller must pass the code in the same
            // form the payload holds.
            if (Text(json, "machine") != machineCode) return LicenceResult.Fail(OtherComputer);

            var major = Number(json, "major");
            // A missing major reads as -1 and fails for any major of 0 or more. A later major
            // passes. For example, major 2 with add-on 3 reads "covers version 2.x. This is
            // version 3."
            if (major < addOnMajor) return LicenceResult.Fail(string.Format(MajorFormat, major, addOnMajor));

            return new LicenceResult { Ok = true, Id = Text(json, "id"), Licensee = Text(json, "licensee"), Issued = Text(json, "issued"), Machine = Text(json, "machine") };
        }

        // The BEGIN/END block's payload bytes, if the markers and a two-part dot-separated
        // Base64URL body are present and the signature holds. Whitespace inside the body is
        // ignored, and so is anything outside the block.
        private static bool SignatureHolds(string text, byte[] publicKeyDer, out byte[] payload)
        {
            payload = null;
            // 65 bytes is the least that can hold the uncompressed point read below.
            if (string.IsNullOrEmpty(text) || publicKeyDer == null || publicKeyDer.Length < 65) return false;

            var start = text.IndexOf(Begin, StringComparison.Ordinal);
            if (start < 0) return false;
            start += Begin.Length;
            // The search for END starts after BEGIN, so an END marker earlier in the text is
            // ignored.
            var finish = text.IndexOf(End, start, StringComparison.Ordinal);
            if (finish < 0) return false;

            // A copy can wrap or indent the block. Whitespace inside the markers is not part
            // of the payload and must not change the result.
            var body = new StringBuilder();
            for (int i = start; i < finish; i++)
                if (!char.IsWhiteSpace(text[i])) body.Append(text[i]);
            var parts = body.ToString().Split('.');
            // Exactly one dot is allowed, and neither side may be empty.
            if (parts.Length != 2 || parts[0].Length == 0 || parts[1].Length == 0) return false;

            try
            {
                payload = FromBase64Url(parts[0]);
                var signature = FromBase64Url(parts[1]);
                // VerifyData takes the fixed-width form, r then s, 32 bytes each.
                if (signature.Length != 64) return false;
                // The key's last 65 bytes are the uncompressed point: 0x04, X, then Y.
                int at = publicKeyDer.Length - 65;
                if (publicKeyDer[at] != 4) return false;
                var qX = new byte[32];
                var qY = new byte[32];
                Buffer.BlockCopy(publicKeyDer, at + 1, qX, 0, 32);
                Buffer.BlockCopy(publicKeyDer, at + 33, qY, 0, 32);
                var parameters = new System.Security.Cryptography.ECParameters
                {
                    Curve = System.Security.Cryptography.ECCurve.NamedCurves.nistP256,
                    Q = new System.Security.Cryptography.ECPoint { X = qX, Y = qY }
                };
                using (var ecdsa = System.Security.Cryptography.ECDsa.Create(parameters))
                    return ecdsa.VerifyData(payload, signature, System.Security.Cryptography.HashAlgorithmName.SHA256);
            }
            catch { return false; }
        }

        // RFC 4648 §5, unpadded. The padding is restored before decoding.
        internal static byte[] FromBase64Url(string s)
        {
            var padded = s.Replace('-', '+').Replace('_', '/');
            // A length divisible by 4 needs no padding. A remainder of 1 can't come from whole
            // bytes.
            switch (padded.Length % 4)
            {
                case 2: padded += "=="; break;
                case 3: padded += "="; break;
                case 1: throw new FormatException("Not base64url");
            }
            return Convert.FromBase64String(padded);
        }

        private static string Text(Dictionary<string, object> json, string key)
        {
            object value;
            return json.TryGetValue(key, out value) ? value as string : null;
        }

        private static int Number(Dictionary<string, object> json, string key)
        {
            object value;
            // A number outside int's range, or one with a fraction, arrives as another type and
            // counts as missing.
            return json.TryGetValue(key, out value) && value is int ? (int)value : -1;
        }
    }
}
