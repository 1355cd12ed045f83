/*
 * One whitelist entry; when whitelists are merged, entries are compared by Url alone.
 */
namespace Util.Browser
{
    public class UrlExt
    {
        public string Url { get; set; }
    }
}
