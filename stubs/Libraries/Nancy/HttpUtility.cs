// Nancy: a small working replacement of Nancy.Helpers.HttpUtility for the BeInTouch plug-in (handed on to System.Net.WebUtility).
namespace Nancy.Helpers
{
    public static class HttpUtility
    {
        /// <summary>
        /// This stub leaves %uXXXX escapes undecoded, unlike Nancy's HttpUtility, which decodes
        /// them.
        /// </summary>
        public static string UrlDecode(string value) => System.Net.WebUtility.UrlDecode(value);
    }
}
