/*
 * One image address and the result of saving it.
 */
using System;

namespace iShow_V2
{
    //待下载的图片
    public class iPic
    {
        public Uri Url;//网址
        public string LocalPath = "";//保存路径（或 图片重复 / 下载失败）

        public iPic(Uri Url0)
        {
            Url = Url0;
        }
    }
}
