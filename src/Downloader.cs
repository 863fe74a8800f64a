/*
 * Downloads web pages and then images into a new folder under %temp%, splitting the work among
 * several threads. pageStart and picStart are worker loops. Each worker takes the next index from
 * the shared Position counter under locker, downloads that item with DownPage or DownPic, and
 * counts it in Finished. pageStart also parses each fetched page into a Dot, appends the URLs it
 * finds to ListUrl, and starts more workers as that queue grows. AliveThreadAmount tracks running
 * workers, and the last one out raises pageFinished or picsFinished. Both phases share these
 * counters, and Clean resets them to zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Threading;
using System.Net;
using System.Security.Cryptography;


namespace iShow_V2
{
    //多线程下载器
    public class Downloader
    {
        /// <summary>
        /// The owner assigns callbacks of these types to pageFinished, picsFinished and errorExit,
        /// and they run on worker threads. The two finish callbacks are invoked while locker is
        /// held; errorExit is invoked outside it.
        /// </summary>
        public delegate void PagesFinished();
        public delegate void PicsFinished();
        public delegate void ErrorAndExit(string ErrorCode);

        /// <summary>
        /// Incremented under locker only after DownPic has read an image stream to its end, so
        /// duplicates, timeouts and failures are not counted.
        /// </summary>
        public int sta_Harvest = 0;//成功下载的图像
        /// <summary>
        /// Each Read that returns data adds 0.5, the size of the 512-byte buffer in KB, whatever
        /// number of bytes actually arrived.
        /// </summary>
        public float sta_KB = 0;//下载流量

        /// <summary>
        /// Next index a worker will take, in ListUrl or ListPicToDownload depending on the phase;
        /// read and advanced only under locker.
        /// </summary>
        public int Position=0;//当前操作的id
        public int Finished=0;//已完成数量
        /// <summary>
        /// A worker increments this on entry and decrements it on exit; a value of 0 after the
        /// decrement means no other worker is still inside a loop.
        /// </summary>
        public int AliveThreadAmount = 0;//ListThread中等待执行的线程数量
        public Settings Settings_Current;

        /// <summary>
        /// Checked together with the other spawn conditions in pageStart; it is set and cleared
        /// within one hold of locker.
        /// </summary>
        private bool Spawning = false;//多线程同步
        /// <summary>
        /// Items are only appended, never removed or reordered, so an index a worker has taken
        /// keeps pointing at the same URL while other workers append.
        /// </summary>
        public List<iUrl> ListUrl = new List<iUrl>();//原始元素关系保证，下载器的索引号与元素关系索引号一致
        public List<iPic> ListPicToDownload = new List<iPic>();//原始元素图像
        public List<Dot> ListDot = new List<Dot>();//新创建的分析元素
        public List<Thread> ListThread =new List<Thread>();//线程列表
        public string DirectoryName="";
        public PagesFinished pageFinished;
        public PicsFinished picsFinished;
        public ErrorAndExit errorExit;
        /// <summary>
        /// Guards the counters, lists and statistics above whenever workers read or change them.
        /// </summary>
        private Object locker = new Object();//多线程同步
        //按url下载（用户提交的/匹配解析出来的）

        public Downloader(List<iUrl> List0,Settings sts_Temp)
        { 
            //初始化文件名
            try
            {                
                // The URLs are copied into this instance's own list, so appending parsed links
                // never touches List0.
                ListUrl.AddRange(List0);
                Settings_Current = sts_Temp;
                // Picks a name again until it does not match an existing folder.
                do
                {
                    // TickCount plus a number below 1000; checked under %temp%, where the folder is
                    // created.
                    DirectoryName = Environment.TickCount.ToString() + sts_Temp.Randomer.Next(1000).ToString();
                }
                while (Directory.Exists(Environment.GetEnvironmentVariable("temp") + "\\" + DirectoryName)); 
                // DownPage and DownPic write every file into this folder.
                Directory.CreateDirectory(Environment.GetEnvironmentVariable("temp") + "\\" + DirectoryName);
            }
            catch (Exception ex)
            {
                // Failures are reported through errorExit as one string of message, stack trace
                // and failing method.
                errorExit(ex.Message+ex.StackTrace+"\r\n"+ex.TargetSite);
            }
        }

        //从此处开始，都使用非原始顺序

        public void pageStart()
        {
            try
            {
                // Registers this worker before it takes any work, so the decrement at the end
                // balances it.
                lock (locker) { AliveThreadAmount++; }//防止-1

                // Spawned records whether this worker started others; it decides whether the
                // restart branch after the loop may run.
                bool Spawned = false;
                bool More = false;
                int i = 0,j=0,n=0;
                iUrl U;
                //循环消耗模型
                do
                {
                    lock (locker)
                    {
                        i = Position;
                        if (i < ListUrl.Count) Position++;//初始为0，即从第一个开始执行。
                        else break;//已无网页可领取：离开循环，由下方的结束检查交还计数并报告完成
                        U = ListUrl[i];//在锁内读取，其他线程会同时追加ListUrl
                    }
                    try
                    {
                        // DownPage returns 1 only for a newly saved page; a duplicate, timeout or
                        // failure gives 0. An exception here ends this worker's loop without
                        // counting the page as finished.
                        j = DownPage(U);
                    }
                    catch 
                    { 
                        break;
                    }
                    lock (locker)
                    {
                        if (j == 1)
                        {
                            // The Dot is built from the page just saved, and the links it found
                            // are appended so any worker can take them later.
                            Dot D = new Dot(ListUrl[i], Settings_Current);//解析并添加
                            if (D.ListUrl.Count > 0) ListUrl.AddRange(D.ListUrl);
                            ListDot.Add(D);
                        }
                        // Counted whether or not the download succeeded, so Finished can reach
                        // ListUrl.Count.
                        Finished++;
                        // New threads are spawned only when more URLs remain than the thread
                        // limit, the limit is not yet reached and no other thread is spawning.
                        if ((ListUrl.Count - Position > Settings_Current.ThreadLimit) && (Settings_Current.ThreadLimit > AliveThreadAmount) && (Spawning==false))
                        {
                            Spawned = true;
                            Spawning = true;//多线程同步
                            // Example: ThreadLimit 10, AliveThreadAmount 3, 40 URLs and Finished
                            // 12 gives Min(7, 28) = 7 new workers.
                            n = Min(Settings_Current.ThreadLimit-AliveThreadAmount,ListUrl.Count - Finished);
                            for (; n>0; n--)
                                {
                                    Thread M = new Thread(new ThreadStart(pageStart));
                                    ListThread.Add(M);
                                    M.Start();
                                }
                                
                                Spawning = false;//多线程同步
                            
                        }
                        // Evaluated under the lock, so the loop condition uses a consistent
                        // Position and Count.
                        More = Position < ListUrl.Count;
                    }
                }
                while (More);
                lock (locker)
                {
                    AliveThreadAmount--;
                    // The last thread to leave reports completion when every page is finished.
                    if ((AliveThreadAmount == 0) && (Finished == ListUrl.Count))
                    {
                       pageFinished();
                    }
                    else if ((AliveThreadAmount == 0) && (Finished < ListUrl.Count) && (Spawned == false))
                    {
                            // The last worker left while pages remain unfinished and it started no
                            // workers itself, so it restarts up to ThreadLimit workers. Example:
                            // limit 10 with 3 pages left starts 3.
                            for (n = Min(Settings_Current.ThreadLimit, ListUrl.Count- Finished); n > 0; n--)
                            {
                                Thread M = new Thread(new ThreadStart(pageStart));
                                ListThread.Add(M);
                                M.Start();
                            }

                        
                    }
                }
            }
            catch (Exception ex)
            {
                errorExit(ex.Message + ex.StackTrace + "\r\n" + ex.TargetSite);
            }
        }
        /// <summary>
        /// Uses the same model as pageStart over ListPicToDownload. A failed image is skipped and
        /// not added to Finished, and picsFinished fires as soon as the live worker count returns
        /// to 0, whatever Finished holds.
        /// </summary>
        public void picStart()
        {
            try
            {
                int i = 0;
                Boolean More = false;
                lock (locker) AliveThreadAmount++;

                //为保证多线程并发的安全，不使用for进行循环

                //循环消耗模型 
                do
                {
                    lock (locker)
                    {
                        i = Position;
                        // Advanced without a bounds check; More after the download decides whether
                        // to continue.
                        Position++;//初始为0，即从第一个开始执行。
                    }
                    try
                    {
                        // If DownPic throws, Finished is not incremented and the loop moves on to
                        // the next index.
                        DownPic(ListPicToDownload[i]);
                        lock (locker)
                        {
                            Finished++;
                        }
                    }
                    catch { }
                    lock (locker) More = Position < ListPicToDownload.Count;
                }
                while (More);
                lock (locker)
                {
                    AliveThreadAmount--;
                    // Raised by whichever worker leaves last.
                    if (AliveThreadAmount == 0) picsFinished();
                }
            }
            catch (Exception ex)
            {
                errorExit(ex.Message + ex.StackTrace + "\r\n" + ex.TargetSite);
            }
        }
        /// <summary>
        /// The file name is the MD5 of the lowercased URL, so URLs differing only in case share one
        /// file. An existing file marks a duplicate: HTMLText and LocalPath get a marker text and 0
        /// is returned. Otherwise the page is streamed to disk in 512-byte chunks, read back into
        /// HTMLText, and 1 is returned. On a timeout or exception both fields get the failure
        /// marker, the partial file is deleted, and 0 is returned.
        /// </summary>
        public int DownPage(iUrl Page)
        {
            //超时或出错时也要关闭并删除未下完的文件
            WebClient myWebClient = null;
            FileStream FileStream1 = null;
            Stream Stream1 = null;
            string path = "";
            try
            {
                string md5 = calcMD5(Page.Url);
                path = Environment.GetEnvironmentVariable("temp") + "\\" + DirectoryName + "\\WebPage " + md5 + ".htm";
                // Another worker already saved this URL, so it is not downloaded twice.
                if (File.Exists(path))
                {
                    Page.HTMLText = "网页重复";
                    Page.LocalPath = "网页重复";
                    return 0;
                }
                else
                {
                    myWebClient = new WebClient();
                    //下载网页
                    //下载文件默认覆盖
                    FileStream1 = new FileStream(path, FileMode.Create, FileAccess.Write);
                    Byte[] Bytes = new Byte[512]; //将数据一块一块读出，写入，而不是先把整个文件读出，再一次性写入
                    int DataLength;    //每次写入的空间
                    // The file is already created at this point; if opening the URL throws, the
                    // catch block deletes it again.
                    Stream1 = myWebClient.OpenRead(Page.Url); //读出网页
                    int StartTime = 0;
                    lock (locker)
                    {
                        // StartTime is a snapshot of the shared Form1.Time value, taken under
                        // locker and compared on every chunk below.
                        StartTime = (int)Form1.Time;
                    }
                    while (true)
                    {
                        DataLength = Stream1.Read(Bytes, 0, Bytes.Length);
                        if (DataLength == 0) { break; }
                        FileStream1.Write(Bytes, 0, DataLength);

                        lock (locker)
                        {
                            sta_KB += 0.5f;
                            // Timeout is measured in Form1.Time units from the start of this
                            // download; after more than 60 the call returns early, deleting the
                            // partly written file; finally closes the rest.
                            if (Form1.Time - StartTime > 60)
                            {
                                Page.HTMLText = "下载失败";
                                Page.LocalPath = "下载失败";
                                FileStream1.Close();
                                File.Delete(path);
                                return 0;
                            }
                        }
                    }
                    // Everything is closed before the file is read back, so StreamReader can open
                    // it; the repeated closes in finally then have no further effect.
                    myWebClient.Dispose();
                    FileStream1.Close();
                    Stream1.Close();
                    StreamReader StreamReader1;
                    //下载网页结束，读取网页
                    Page.LocalPath = path;
                    // StreamReader uses its default encoding, UTF-8 unless the file starts with a
                    // byte order mark.
                    StreamReader1 = new StreamReader(path);
                    Page.HTMLText = StreamReader1.ReadToEnd();
                    StreamReader1.Close();
                    return 1;
                }
            }
            catch
            {
                Page.HTMLText = "下载失败";
                Page.LocalPath = "下载失败";
                // Only a file this call created is deleted; the duplicate check returns before any
                // file exists.
                if (FileStream1 != null) { FileStream1.Close(); File.Delete(path); }
                return 0;
            }
            finally
            {
                if (Stream1 != null) Stream1.Close();
                if (FileStream1 != null) FileStream1.Close();
                if (myWebClient != null) myWebClient.Dispose();
            }
        }
        /// <summary>
        /// Works like DownPage, but the extension comes from PicFormat, nothing is read back, and a
        /// completed download adds to sta_Harvest. Duplicates and failures set only LocalPath to a
        /// marker and return 0.
        /// </summary>
        public int DownPic(iPic Pic)
        {
            //超时或出错时也要关闭并删除未下完的文件
            WebClient myWebClient = null;
            FileStream FileStream1 = null;
            Stream Stream1 = null;
            string path = "";
            try
            {
                string md5 = calcMD5(Pic.Url);
                // Example result: %temp%\<DirectoryName>\WebPic followed by 32 hex digits and
                // ".png".
                path = Environment.GetEnvironmentVariable("temp") + "\\" + DirectoryName + "\\WebPic " + md5 + PicFormat(Pic.Url);
                if (File.Exists(path))
                {
                    Pic.LocalPath = "图片重复";
                    return 0;
                }
                else
                {
                    myWebClient = new WebClient();
                    //下载文件默认覆盖
                    FileStream1 = new FileStream(path, FileMode.Create, FileAccess.Write);
                    Byte[] Bytes = new Byte[512]; //将数据一块一块读出，写入，而不是先把整个文件读出，再一次性写入
                    int DataLength;    //每次写入的空间
                    Stream1 = myWebClient.OpenRead(Pic.Url); //读出图片

                    int StartTime = 0;

                    lock (locker)
                    {
                        StartTime = (int)Form1.Time;
                    }
                    while (true)
                    {
                        DataLength = Stream1.Read(Bytes, 0, Bytes.Length);
                        if (DataLength == 0) { break; }
                        FileStream1.Write(Bytes, 0, DataLength);
                        lock (locker)
                        {
                            sta_KB += 0.5f;
                            // Same 60-unit timeout as DownPage; the partly written image is
                            // deleted.
                            if (Form1.Time - StartTime > 60)
                            {
                                Pic.LocalPath = "下载失败";
                                FileStream1.Close();
                                File.Delete(path);
                                return 0;
                            }
                        }
                    }
                    lock (locker)
                    {
                        sta_Harvest++;
                    }
                    myWebClient.Dispose();
                    FileStream1.Close();
                    Stream1.Close();
                    //下载图片结束
                    Pic.LocalPath = path;
                    return 1;
                }
            }
            catch
            {
                Pic.LocalPath = "下载失败";
                if (FileStream1 != null) { FileStream1.Close(); File.Delete(path); }
                return 0;
            }
            finally
            {
                if (Stream1 != null) Stream1.Close();
                if (FileStream1 != null) FileStream1.Close();
                if (myWebClient != null) myWebClient.Dispose();
            }
        }
        //工作函数：两数字最值映射
        public int Min(int a, int b) {if(a>b)return b;else return a; }
        /// <summary>
        /// Resets only the shared counters, sta_KB and the thread list. sta_Harvest, the URL, Dot
        /// and image lists and DirectoryName keep their values, and clearing ListThread does not
        /// stop threads that are still running.
        /// </summary>
        public void Clean()
        {
            ListThread.Clear();
            sta_KB = 0;
            Position = 0;
            Finished = 0;
            AliveThreadAmount = 0;
        }
        //工作函数：返回图片的原始文件后缀
        public string PicFormat(Uri picUrl)
        {
            // The first extension found anywhere in the lowercased URL wins, checked in this
            // order. For example, "a.png?x=.gif" yields ".png", and ".tiff" yields ".tif".
            if (picUrl.AbsoluteUri.ToLower().Contains(".jpg"))
                return ".jpg";
            if (picUrl.AbsoluteUri.ToLower().Contains(".jpeg"))
                return ".jpeg";
            if (picUrl.AbsoluteUri.ToLower().Contains(".png"))
                return ".png";
            if (picUrl.AbsoluteUri.ToLower().Contains(".gif"))
                return ".gif";
            if (picUrl.AbsoluteUri.ToLower().Contains(".bmp"))
                return ".bmp";
            if (picUrl.AbsoluteUri.ToLower().Contains(".tif"))
                return ".tif";

                // URLs without a known extension are saved as ".jpg".
                return ".jpg";             
        }
        // Calculate the MD5 hash object for the input string.
        public string calcMD5(Uri u)
        {
            // The lowercased URL is hashed as UTF-16 bytes, and each of the 16 hash bytes becomes
            // two uppercase hex digits, giving a 32-character name part.
            string input = u.AbsoluteUri.ToLower();
            MD5 md5 = new MD5CryptoServiceProvider();
            byte[] t=md5.ComputeHash(Encoding.Unicode.GetBytes(input));
            string r = "";
            foreach (byte c in t)
                r += string.Format("{0:X2}", c);
            return r;
        }
    }
}
