/*
 * One page address with its downloaded HTML and saved path.
 */
using System;

namespace iShow_V2
{
    //待下载的网页
    public class iUrl
    {
        public Uri Url;//网址
        public string HTMLText = "";//网页内容（或 网页重复 / 下载失败）
        public string LocalPath = "";//保存路径（或 网页重复 / 下载失败）

        public iUrl(Uri Url0)
        {
            Url = Url0;
        }
    }
}
