// Stand-in for Unosquare.Swan.Lite, which no registry here serves: only the member that src/ calls.
namespace Swan {
    public static class StringExtensions {
        public static string ReplaceAll(this string value, string replaceValue, params char[] chars) {
            foreach (char c in chars)
                value = value.Replace(c.ToString(), replaceValue);
            return value;
        }
    }
}
