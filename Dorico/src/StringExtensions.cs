using System;

namespace Dorico
{
	public static class StringExtensions
	{
		public static string EnsureProperLinefeed(this string text)
		{
			if (string.IsNullOrEmpty(text)) return string.Empty;

			// Turns the literal two-character escapes "\N" and "\n" into real line breaks; "\N" is
			// first lowered so both forms map the same way.
			return text.Replace("\\N", "\\n")
				.Replace("\\n", Environment.NewLine);
		}
        public static string OnOneRow(this string text)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;

            // Folds line breaks into "¤" so multi-line text logs on one row; the bare "\n" pass
            // catches Unix endings on Windows.
            return text.Replace(Environment.NewLine, "¤")
                .Replace("\n", "¤");
        }        

        /// <summary>
        /// Replace ## with # but keep doubles in effect labels where empasized # occur
        /// </summary>
        public static string StripDoubleHash(this string text)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            System.Text.StringBuilder bld = new System.Text.StringBuilder();
            int hashCounter = 0;
            for (int cinx = 0; cinx < text.Length; cinx++)
            {
                // If we see ##, check whether uneven or even number of hashmarks: only add one if we have an uneven count; always act as if we have seen an even count after that
                if (text[cinx] == '#')
                {
                    if (cinx + 1 < text.Length && text[cinx + 1] == '#')
                    {
                        if (hashCounter % 2 == 0)
                        {
                            bld.Append("#");
                        }
                        else
                        {
                            bld.Append("##");
                        }
                        cinx ++;
                        continue;
                    }
                    else
                    {
                        hashCounter++;
                    }
                }
                bld.Append(text[cinx]);
            }
            return bld.ToString();
        }

    }
}
