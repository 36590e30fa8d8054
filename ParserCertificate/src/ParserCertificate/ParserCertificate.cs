/*
 * Parses an X.509 subject string of "key=value, key=value" pairs into a dictionary and builds a
 * display name from its CN entry. ParseCertificateSubject walks the string with one index, cutting
 * keys at "=" and values at the next ", ", and it rejoins quoted segments.
 * MyPersonalDataStringTrim then strips enclosing quotes and collapses doubled quotes.
 * GetNameCertificate copies the certificate and passes it to BuildCertificateInfo, which parses
 * the Subject and appends the CN value through MyCertificateInfoBuilder.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Security.Cryptography.X509Certificates;


namespace ParserCertificate
{
    public class ParserCertificate
    {
        public static Dictionary<string, string> ParseCertificateSubject(String subject)
        {
            String keyDelimiter = "=";
            String valDelimiter = ", ";
            String quote = "\"";
            Dictionary<string, string> map = new Dictionary<string, string>();
            int index = 0;

            while (index < subject.Length)
            {
                int keyEndIndex = subject.IndexOf(keyDelimiter, index);

                if (keyEndIndex < 0)
                {
                    break;
                }

                int valEndIndex = keyEndIndex + keyDelimiter.Length;
                StringBuilder valBuilder = new StringBuilder();
                int quoteAmount = 0;

                // While the value starts with a quote, each quoted segment is copied without its
                // quotes, and segments after the first are prefixed with one quote. For "a""b",
                // the first pass appends a, the second appends a quote and then b, giving a"b.
                while (subject.IndexOf(quote, valEndIndex) >= 0
                        && subject.IndexOf(quote, valEndIndex) == valEndIndex)
                {
                    int valQuoteBegin = subject.IndexOf(quote, valEndIndex);
                    int valQuoteEnd = valQuoteBegin + quote.Length;

                    int endQuote = subject.IndexOf(quote, valQuoteEnd);

                    // An unmatched opening quote stops parsing, and only the pairs already read
                    // are returned.
                    if (endQuote < 0)
                    {
                        return map;
                    }

                    if (quoteAmount != 0)
                    {
                        valBuilder.Append(quote);
                    }

                    valBuilder.Append(subject.Substring(valQuoteEnd, endQuote - valQuoteEnd));

                    valEndIndex = endQuote + quote.Length;

                    quoteAmount++;
                }

                // The ", " search begins after any quoted segments, so a comma inside quotes does
                // not split the value.
                int valTailIndex = subject.IndexOf(valDelimiter, valEndIndex);

                String key = subject.Substring(index, keyEndIndex - index);
                String valEnd;

                if (valTailIndex < 0)
                {
                    valEnd = subject.Substring(valEndIndex);
                }
                else
                {
                    valEnd = subject.Substring(valEndIndex, valTailIndex - valEndIndex);
                }

                valBuilder.Append(valEnd);

                valEnd = valBuilder.ToString();

                // A repeated key overwrites the earlier value, so the last occurrence wins.
                map[key] = MyPersonalDataStringTrim(valEnd);

                if (valTailIndex < 0)
                {
                    break;
                }

                index = valTailIndex + valDelimiter.Length;
            }

            return map;
        }

        private static String MyPersonalDataStringTrim(String str)
        {
            // One pair of enclosing quotes is removed only when the string has at least two
            // characters and starts and ends with a quote. Every "" is then replaced with ".
            if (str.Length > 1 && str[0] == '"' && str[str.Length - 1] == '"')
            {
                str = str.Substring(1, str.Length - 2);
            }

            String quoteDouble = "\"\"";
            String quote = "\"";
            return str.Replace(quoteDouble, quote);
        }

        public static String BuildCertificateInfo(X509Certificate2 cert)
        {
            Dictionary<string, string> subjectMap = ParseCertificateSubject(cert.Subject);

            // Only CN is collected, so a subject without CN produces an empty string.
            string[] names = new string[1];
            names[0] = "CN";
            MyCertificateInfoBuilder builder = new MyCertificateInfoBuilder();

            foreach (String name in names)
            {
                if (subjectMap.ContainsKey(name))
                {
                    builder.Append(subjectMap[name]);
                }
            }

            return builder.ToString();
        }

        public static String GetNameCertificate(X509Certificate2 cert)
        {
            // BuildCertificateInfo reads a copy of the certificate, and the using block disposes
            // that copy once the name is built.
            using (X509Certificate2 x509 = new X509Certificate2(cert))
            {
                return BuildCertificateInfo(x509);
            }
        }

        public static String GetSerialNumberCertificate(X509Certificate2 cert)
        {
            return cert.GetSerialNumberString();
        }
    }
}
