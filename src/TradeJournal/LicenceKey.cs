using System.Text;
using System.Text.RegularExpressions;

// Checks a licence key's shape before anything is verified, so a wrong key gets an answer
// a buyer can act on. Keys are copied out of emails, so whitespace anywhere and one
// trailing full stop are ignored.
namespace NinjaTrader.TradeJournal
{
    public sealed class KeyCheck
    {
        public bool Ok { get; set; }
        public string Key { get; set; }
        public string Message { get; set; }
    }

    public static class LicenceKey
    {
        public const string OtherApp = "This key is for a different app.";
        public const string BadShape = "That doesn't look like a licence key. Copy it from your purchase email.";
        public const string ProductCode = "tj";

        // A prefix, a Base64URL body, then a 16-character tail.
        private static readonly Regex Shape = new Regex("^MLG1\\.[A-Za-z0-9_-]+\\.[A-Za-z0-9_-]{16}$");

        public static KeyCheck Check(string raw)
        {
            var cleaned = new StringBuilder();
            if (raw != null)
                foreach (char character in raw)
                    if (!char.IsWhiteSpace(character)) cleaned.Append(character);
            var key = cleaned.ToString();
            // Only one trailing full stop is dropped, after whitespace removal. The 16-character
            // tail can never end in one, so no real key loses a character.
            if (key.EndsWith(".")) key = key.Substring(0, key.Length - 1);
            if (!Shape.IsMatch(key)) return new KeyCheck { Ok = false, Key = key, Message = BadShape };

            // The body names its product before a colon.
            string product = null;
            try
            {
                // The shape allows exactly two dots, so element 1 is the body. A body that fails
                // to decode lands in the catch and gets OtherApp, not BadShape.
                var body = Encoding.UTF8.GetString(Licence.FromBase64Url(key.Split('.')[1]));
                var colon = body.IndexOf(':');
                // An empty name before the colon counts as no product.
                if (colon > 0) product = body.Substring(0, colon);
            }
            catch { product = null; }
            if (product != ProductCode) return new KeyCheck { Ok = false, Key = key, Message = OtherApp };

            return new KeyCheck { Ok = true, Key = key };
        }
    }
}
