namespace TAG08.Configure
{
    using System.Linq;

    public static class StringUtil
    {
        /// <summary>
        /// The text after the first start up to the first end that follows it, trimmed; with
        /// onlyDigits, only its digits. "" when start is absent.
        /// </summary>
        public static string Find(string str, string start, string end, bool onlyDigits = false)
        {
            string value = FindLog(str, start, end).Trim();
            return onlyDigits ? new string(value.Where(char.IsDigit).ToArray()) : value;
        }

        /// <summary>
        /// The text between the first start and the first end after it, up to the end of str when
        /// no end follows. "" when start is absent.
        /// </summary>
        public static string FindLog(string str, string start, string end)
        {
            int from = str.IndexOf(start);
            if (from < 0)
                return "";
            from += start.Length;
            int to = str.IndexOf(end, from);
            return to < 0 ? str.Substring(from) : str.Substring(from, to - from);
        }
    }
}
