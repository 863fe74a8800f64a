/*
 * Collects the absolute http and https addresses of a downloaded page's images, and of its links
 * when crawling is on. The constructor makes one regex scan per tag over the page's HTML. Relative
 * values are resolved against the page's own address.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text.RegularExpressions;

namespace iShow_V2
{
    //分析元素：从下载好的网页中找出图片和链接
    public class Dot
    {
        public List<iPic> ListPic = new List<iPic>();//网页中的图片
        public List<iUrl> ListUrl = new List<iUrl>();//网页中的链接，只在DFEnabled时查找

        public Dot(iUrl Page, Settings sts_Temp)
        {
            foreach (Uri u in Find(Page, "img", "src"))
                ListPic.Add(new iPic(u));
            if (sts_Temp.DFEnabled)
                foreach (Uri u in Find(Page, "a", "href"))
                    if (!sts_Temp.DFSelfOnly || u.Host == Page.Url.Host)//DFSelfOnly时只留本站链接
                        ListUrl.Add(new iUrl(u));
        }

        //工作函数：找出网页中某标签某属性的网址；相对地址按网页地址补全，只留http和https，无法解析的跳过
        private List<Uri> Find(iUrl Page, string Tag, string Attribute)
        {
            List<Uri> ListFound = new List<Uri>();
            // The value may be double-quoted, single-quoted or bare; an a tag with no href
            // attribute never matches.
            Regex R = new Regex("<" + Tag + "\\s[^>]*?\\b" + Attribute + "\\s*=\\s*(?:\"([^\"]*)\"|'([^']*)'|([^\\s>]+))", RegexOptions.IgnoreCase);
            foreach (Match M in R.Matches(Page.HTMLText))
            {
                Uri u;
                // Only one of the three groups can match, so joining them yields that value; &amp;
                // becomes &.
                string s = WebUtility.HtmlDecode(M.Groups[1].Value + M.Groups[2].Value + M.Groups[3].Value).Trim();
                if (Uri.TryCreate(Page.Url, s, out u) && (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps))
                    ListFound.Add(u);
            }
            return ListFound;
        }
    }
}
