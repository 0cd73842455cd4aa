namespace AgentCore
{
    /// <summary>
    /// Сравнение имени файла с маской, где * - любая последовательность символов, ? - один символ
    /// </summary>
    public static class PatternMatcher
    {
        /// <summary>
        /// True when the mask covers the whole name, for example "*.xml" and "a?.txt".
        /// </summary>
        public static bool StrictMatchPattern(string mask, string name)
        {
            int m = 0, n = 0;
            // Position after the last '*' seen, and the name position it was matched from.
            int starMask = -1, starName = 0;
            while (n < name.Length)
            {
                if (m < mask.Length && (mask[m] == '?' || mask[m] == name[n]))
                {
                    m++;
                    n++;
                }
                else if (m < mask.Length && mask[m] == '*')
                {
                    starMask = ++m;
                    starName = n;
                }
                else if (starMask >= 0)
                {
                    // The last '*' takes one more character of the name.
                    m = starMask;
                    n = ++starName;
                }
                else
                {
                    return false;
                }
            }
            while (m < mask.Length && mask[m] == '*')
                m++;
            return m == mask.Length;
        }
    }
}
