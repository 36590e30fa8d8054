/*
 * Joins non-empty strings into one comma-separated line. Each Append writes ", " before its value
 * only when something was already written, so there is no leading or trailing separator. ToString
 * returns the text built so far.
 */
using System;
using System.Text;

namespace ParserCertificate
{
    public class MyCertificateInfoBuilder
    {
        private Boolean needComma = false;
        private StringBuilder builder = new StringBuilder();
        private static readonly string comma = ", ";

        public MyCertificateInfoBuilder()
        {
            this.needComma = false;
            this.builder = new StringBuilder();
        }

        public MyCertificateInfoBuilder Append(string value)
        {
            // Null and empty values are skipped and do not set needComma, so they never produce
            // doubled separators.
            if (!String.IsNullOrEmpty(value))
            {
                if (needComma)
                {
                    builder.Append(comma);
                }

                builder.Append(value);
                needComma = true;
            }

            return this;
        }

        public override string ToString()
        {
            return builder.ToString();
        }
    }
}
