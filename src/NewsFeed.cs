using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Web.Script.Serialization;

namespace BrateRio
{
    // Rekod satu pengumuman (field: news = senarai {title, body, published_at}).
    public sealed class NewsEntry
    {
        public string Title;
        public string Body;
        public string Date;   // dd MMM yyyy · MYT, atau NEWS jika tiada tarikh
    }

    public static class NewsFeed
    {
        public static List<NewsEntry> Parse(string json)
        {
            // The length cap is 8 × 1024 × 1024 = 8,388,608 characters, so a larger response fails
            // during deserialization instead of being parsed.
            var ser = new JavaScriptSerializer { MaxJsonLength = 8 * 1024 * 1024 };
            var root = ser.Deserialize<Dictionary<string, object>>(json);
            object news;
            // A null root, a missing "news" key or a non-enumerable value rejects the whole
            // response.
            if (root == null || !root.TryGetValue("news", out news) || !(news is System.Collections.IEnumerable))
                throw new FormatException("Respons berita tidak sah.");
            var list = new List<NewsEntry>();
            foreach (var item in (System.Collections.IEnumerable)news)
            {
                var d = item as Dictionary<string, object>;
                // One malformed item aborts the entire parse, so no partial list is ever returned.
                if (d == null || !d.ContainsKey("title") || !d.ContainsKey("body"))
                    throw new FormatException("Berita tidak sah.");
                string date = "NEWS";
                object pa;
                if (d.TryGetValue("published_at", out pa) && pa != null)
                {
                    var epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                    // published_at is read as Unix seconds in UTC.
                    var utc = epoch.AddSeconds(Convert.ToDouble(pa));
                    // The fixed +8 hour shift can move the date, so an instant at 17:00 UTC is
                    // shown as the next calendar day; invariant culture keeps month names English
                    // before uppercasing.
                    date = utc.AddHours(8).ToString("dd MMM yyyy", CultureInfo.InvariantCulture).ToUpperInvariant() + " · MYT";
                }
                list.Add(new NewsEntry { Title = Convert.ToString(d["title"]), Body = Convert.ToString(d["body"]), Date = date });
            }
            return list;
        }

        /// <summary>
        /// Each entry becomes date, title, blank line, then body, joined by a ruled separator; an
        /// empty sequence yields an empty string.
        /// </summary>
        public static string Notes(IEnumerable<NewsEntry> entries)
        {
            return string.Join("\n\n────────────────────────\n\n",
                entries.Select(n => n.Date + "\n" + n.Title + "\n\n" + n.Body));
        }
    }
}
