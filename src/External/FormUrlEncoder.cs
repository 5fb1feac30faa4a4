/*
 * Builds a form-urlencoded body: each key and value is percent-escaped with spaces as '+', pairs
 * are joined as key=value with '&', and the text becomes ISO-8859-1 bytes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ValheimMod.External
{
    public class FormUrlEncoder
    {
        public static byte[] GetContentByteArray(IEnumerable<KeyValuePair<string, string>> nameValueCollection)
        {
            if (nameValueCollection == null)
                throw new ArgumentNullException("nameValueCollection");
 
            var stringBuilder = new StringBuilder();
            foreach (var pair in nameValueCollection)
            {
                if (stringBuilder.Length > 0)
                    stringBuilder.Append('&');
 
                stringBuilder.Append(Encode(pair.Key));
                stringBuilder.Append('=');
                stringBuilder.Append(Encode(pair.Value));
            }
            return Encoding.GetEncoding("iso-8859-1").GetBytes(stringBuilder.ToString());
        }
 
        static string Encode(string data)
        {
            // Null and empty both encode to nothing, so a null value gives "key=".
            if (string.IsNullOrEmpty(data))
                return string.Empty;

            // EscapeDataString writes a space as %20, and the replace turns it into the form
            // encoding, e.g. "a b" becomes "a+b".
            string escaped_data = Uri.EscapeDataString(data).Replace("%20", "+");
            return escaped_data;
        }
    }
}
