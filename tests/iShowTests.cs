/*
 * Tests cover page crawling, link and image extraction, image saving, timeouts, file naming,
 * settings round-trips and the main window. Each test talks to its own HttpListener, which serves
 * content registered with Put.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using iShow_V2;
using Xunit;

//每个测试有自己的HTTP服务器，只在127.0.0.1上；未登记的路径回答404，含slow的路径晚2秒回答，
//含hold的路径先送600字节，等Hold放行后再送600字节
public class iShowTests : IDisposable
{
    HttpListener Listener = new HttpListener();
    Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
    AutoResetEvent Hold = new AutoResetEvent(false);
    string Root;
    string Temp;

    public iShowTests()
    {
        // Paths in both code and tests are built from the "temp" variable, so it is filled from
        // the system temp path when absent.
        if (Environment.GetEnvironmentVariable("temp") == null) Environment.SetEnvironmentVariable("temp", Path.GetTempPath().TrimEnd('/'));
        Temp = Environment.GetEnvironmentVariable("temp");
        // SettingsFile is static and read when Form1 is constructed, so it is redirected here
        // before any window test runs.
        Form1.SettingsFile = Path.Combine(Temp, "iShow_Window_Settings.xml");
        // Binding port 0 lets the OS pick a free port, which is released again for HttpListener to
        // claim.
        TcpListener T = new TcpListener(IPAddress.Loopback, 0);
        T.Start();
        Root = "http://127.0.0.1:" + ((IPEndPoint)T.LocalEndpoint).Port + "/";
        T.Stop();
        Listener.Prefixes.Add(Root);
        Listener.Start();
        new Thread(Serve) { IsBackground = true }.Start();
    }

    void Serve()
    {
        try
        {
            while (true)
            {
                HttpListenerContext C = Listener.GetContext();
                // Each request runs on the thread pool, so a slow or held response does not block
                // others.
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    byte[] B;
                    // The lookup key is lower-cased, so /A.HTM finds the file stored as /a.htm.
                    string P = C.Request.Url.AbsolutePath.ToLower();
                    if (P.Contains("slow")) Thread.Sleep(2000);
                    lock (Files) Files.TryGetValue(P, out B);
                    try
                    {
                        // A held response always sends 1200 zero bytes in total, whatever is
                        // stored for that path.
                        if (P.Contains("hold")) { C.Response.OutputStream.Write(new byte[600], 0, 600); Hold.WaitOne(); B = new byte[600]; }
                        if (B == null) C.Response.StatusCode = 404;
                        else C.Response.OutputStream.Write(B, 0, B.Length);
                        C.Response.Close();
                    }
                    catch { }//下载器超时后已关闭连接
                });
            }
        }
        catch { }
    }

    /// <summary>
    /// Closing the listener makes GetContext throw, which ends the Serve loop through its outer
    /// catch.
    /// </summary>
    public void Dispose() { Listener.Close(); }

    void Put(string Path, string Text) { lock (Files) Files[Path] = Encoding.UTF8.GetBytes(Text); }

    static void WaitFor(Func<bool> Done)
    {
        // It polls for up to 200 × 50 ms = 10 s, then waits another 100 ms so that a late second
        // report can still be counted.
        for (int t = 0; t < 200 && !Done(); t++) Thread.Sleep(50);
        Thread.Sleep(100);
    }

    //像Form1一样：一个线程开始pageStart，它自己增加线程；返回pageFinished的次数
    static int RunPages(Downloader D)
    {
        int Reports = 0;
        string Error = null;
        D.pageFinished = () => Interlocked.Increment(ref Reports);
        D.errorExit = E => Error = E;
        new Thread(D.pageStart).Start();
        WaitFor(() => Reports > 0);
        Assert.Null(Error);
        return Reports;
    }

    static List<iUrl> Urls(params string[] List0) { return List0.Select(u => new iUrl(new Uri(u))).ToList(); }

    [Fact]
    public void PagePhase_SavesPagesFollowsOwnLinksAndMarksRepeatsAndFailures()
    {
        // The second link points to a different host (localhost:1), so DFSelfOnly must drop it.
        Put("/a.htm", "<a href='b.htm'>b</a> <a href=\"http://localhost:1/c.htm\">c</a>");
        Put("/b.htm", "第二页");
        // The seeds are a page, the same page in upper case, and an unregistered page that returns
        // 404.
        Downloader D = new Downloader(Urls(Root + "a.htm", Root + "A.HTM", Root + "none.htm"), new Settings { DFEnabled = true, DFSelfOnly = true });
        Assert.Equal(1, RunPages(D));
        // The followed link b.htm is appended after the three seeds.
        Assert.Equal(new[] { Root + "a.htm", Root + "A.HTM", Root + "none.htm", Root + "b.htm" }, D.ListUrl.Select(u => u.Url.AbsoluteUri));
        Assert.Equal(Temp + "\\" + D.DirectoryName + "\\WebPage " + D.calcMD5(D.ListUrl[0].Url) + ".htm", D.ListUrl[0].LocalPath);
        Assert.True(File.Exists(D.ListUrl[0].LocalPath));
        Assert.Equal("网页重复", D.ListUrl[1].LocalPath);
        Assert.Equal("下载失败", D.ListUrl[2].HTMLText);
        Assert.False(File.Exists(Temp + "\\" + D.DirectoryName + "\\WebPage " + D.calcMD5(D.ListUrl[2].Url) + ".htm"));
        Assert.Equal("第二页", D.ListUrl[3].HTMLText);
        Assert.Equal(4, D.Finished);
        // Only a.htm and b.htm give a Dot; the repeat and the failure give none.
        Assert.Equal(2, D.ListDot.Count);
    }

    [Fact]
    public void Dot_FindsPicturesAlwaysAndHttpLinksOnlyWhenEnabled()
    {
        iUrl P = new iUrl(new Uri("http://127.0.0.1/dir/p.htm"));
        // The markup covers upper-case tags, each quoting style, an entity in a query, data: and
        // mailto: values, and an anchor without href.
        P.HTMLText = "<IMG alt=x SRC=\"../i/1.png\"><img src='https://127.0.0.1/2.gif?a=1&amp;b=2'><img src=\"data:image/png;base64,AA\">"
            + "<a href=x.htm>x</a><a href=\"mailto:a@b\">m</a><a class=c href=\"http://localhost/y.htm\">y</a><a name=n>";
        Dot D = new Dot(P, new Settings());
        Assert.Equal(new[] { "http://127.0.0.1/i/1.png", "https://127.0.0.1/2.gif?a=1&b=2" }, D.ListPic.Select(p => p.Url.AbsoluteUri));
        Assert.Empty(D.ListUrl);
        // Without DFSelfOnly, the link to the other host localhost is kept.
        Assert.Equal(new[] { "http://127.0.0.1/dir/x.htm", "http://localhost/y.htm" }, new Dot(P, new Settings { DFEnabled = true }).ListUrl.Select(u => u.Url.AbsoluteUri));
    }

    [Fact]
    public void PicPhase_AfterClean_SavesPicturesMarksRepeatsAndFailures()
    {
        Put("/p.png", "PNG");
        Downloader D = new Downloader(Urls(), new Settings());
        // The counters are set to nonzero values before Clean, as a five-page phase would leave
        // them.
        D.Position = 5;
        D.Finished = 5;
        D.ListPicToDownload.AddRange(new[] { "p.png", "P.PNG", "none.gif" }.Select(u => new iPic(new Uri(Root + u))));
        D.Clean();
        int Reports = 0;
        D.picsFinished = () => Interlocked.Increment(ref Reports);
        new Thread(D.picStart).Start();
        WaitFor(() => Reports > 0);
        Assert.Equal(1, Reports);
        string Path0 = Temp + "\\" + D.DirectoryName + "\\WebPic " + D.calcMD5(new Uri(Root + "p.png")) + ".png";
        Assert.Equal(Path0, D.ListPicToDownload[0].LocalPath);
        Assert.Equal("PNG", File.ReadAllText(Path0));
        Assert.Equal("图片重复", D.ListPicToDownload[1].LocalPath);
        Assert.Equal("下载失败", D.ListPicToDownload[2].LocalPath);
        Assert.False(File.Exists(Temp + "\\" + D.DirectoryName + "\\WebPic " + D.calcMD5(new Uri(Root + "none.gif")) + ".gif"));
        Assert.Equal(1, D.sta_Harvest);
    }

    [Fact]
    public void TimedOutDownloads_LeaveNoPartFileAndFreeTheirConnection()
    {
        Put("/p.png", "PNG");
        Downloader D = new Downloader(Urls(), new Settings());
        //下载读到第一块后，计时越过60，再让服务器送下一块
        Func<Func<int>, int> Held = Down =>
        {
            int R = -1;
            float KB = D.sta_KB;
            Thread M = new Thread(() => R = Down());
            M.Start();
            WaitFor(() => D.sta_KB > KB);
            Form1.Time += 100;
            Hold.Set();
            M.Join();
            return R;
        };
        iUrl Page = new iUrl(new Uri(Root + "hold.htm"));
        iPic Pic = new iPic(new Uri(Root + "hold.png"));
        // A download that timed out returns 0 and is marked as failed.
        Assert.Equal(0, Held(() => D.DownPage(Page)));
        Assert.Equal(0, Held(() => D.DownPic(Pic)));
        Assert.Equal("下载失败", Page.LocalPath);
        Assert.Equal("下载失败", Pic.LocalPath);
        Assert.Empty(Directory.GetFiles(Path.Combine(Temp, D.DirectoryName)));
        //两个超时的连接都已关闭，同一主机的下一张图片不必等空闲连接
        Assert.Equal(1, D.DownPic(new iPic(new Uri(Root + "p.png"))));
    }

    [Fact]
    public void PicFormatAndMD5_Rules()
    {
        Downloader D = new Downloader(Urls(), new Settings());
        // The expected results show that a ".jpg" in the query wins over the path, and that an
        // unknown extension such as .webp also gives ".jpg".
        Assert.Equal(".jpg", D.PicFormat(new Uri("http://h/a.png?x=.jpg")));
        Assert.Equal(".jpeg", D.PicFormat(new Uri("http://h/a.JPEG")));
        Assert.Equal(".gif", D.PicFormat(new Uri("http://h/a.gif")));
        Assert.Equal(".jpg", D.PicFormat(new Uri("http://h/a.webp")));
        Assert.Equal("C581BA73D291975C0B012DE6DC90651C", D.calcMD5(new Uri("http://h/a.png")));
        // URLs that differ only in case must give the same name, and that is how A.HTM and P.PNG
        // become repeats.
        Assert.Equal(D.calcMD5(new Uri("http://h/a.png")), D.calcMD5(new Uri("http://H/A.PNG")));
    }

    [Fact]
    public void Crawl_WithMoreLinksThanThreads_ReportsPageFinishedOnce()
    {
        // Page p links to (p+7k) mod 40 for k=1..5; for example, page 0 links to 7, 14, 21, 28 and
        // 35. Since 7 and 40 share no factor, all 40 pages are reachable.
        for (int p = 0; p < 40; p++)
            Put("/" + p + ".htm", string.Concat(Enumerable.Range(1, 5).Select(k => "<a href=" + (p + 7 * k) % 40 + ".htm>")) + "<img src=" + p + ".png><img src=x.png>");
        // Ten runs give a race between crawl threads more chances to report twice or to miss a
        // page.
        for (int Run = 0; Run < 10; Run++)
        {
            Downloader D = new Downloader(Urls(Root + "0.htm"), new Settings { DFEnabled = true });
            Assert.Equal(1, RunPages(D));
            Assert.Equal(D.ListUrl.Count, D.Finished);
        }
    }

    [Fact]
    public void Settings_SavedAndLoaded_KeepTheirValues()
    {
        string F = Path.Combine(Temp, "iShow_Settings_Test.xml");
        Settings S = new Settings { ThreadLimit = 3, DFEnabled = true };
        S.DFKeyInclude.Add("风景");
        S.SaveSettings(F);
        Settings L = Settings.LoadSettings(F);
        Assert.Equal(3, L.ThreadLimit);
        Assert.True(L.DFEnabled);
        Assert.Equal(new[] { "风景" }, L.DFKeyInclude);
    }

    [Fact]
    public void Window_ListsThePicturesOfATypedAddressWithStatus()
    {
        // slow.png is delayed by 2 s, so at least one timer tick happens while images are still
        // downloading.
        Put("/w.htm", "<img src=slow.png><img src=none.jpg>");
        Put("/slow.png", "W");
        Form1 F = new Form1();
        F.Show();
        // The first line is not an address and must be ignored.
        F.txt_Urls.Text = "不是网址\r\n" + Root + "w.htm";
        F.btn_Start.PerformClick();
        bool SawStatus = false;
        // The test thread is the UI thread, so DoEvents must pump messages for BeginInvoke and the
        // timer; this waits at most 400 × 25 ms = 10 s.
        for (int t = 0; t < 400 && F.lst_Result.Items.Count == 0; t++)
        {
            Application.DoEvents();
            SawStatus |= F.lbl_Status.Text.StartsWith("用时");
            Thread.Sleep(25);
        }
        Downloader D = F.Downloader_Current;
        // Each row is the address, two spaces, then the saved path or the failure mark.
        Assert.Equal(new[] { Root + "slow.png  " + Temp + "\\" + D.DirectoryName + "\\WebPic " + D.calcMD5(new Uri(Root + "slow.png")) + ".png", Root + "none.jpg  下载失败" },
            F.lst_Result.Items.Cast<string>());
        Assert.True(SawStatus);
        Assert.Contains(D.DirectoryName, F.lbl_Status.Text);
        F.Close();
    }

    [Fact]
    public void Window_WithoutAValidAddressStartsNothingAndSaysSo()
    {
        Form1 F = new Form1();
        F.Show();
        F.txt_Urls.Text = "ftp://127.0.0.1/x\r\n";
        int Said = 0;
        System.Windows.Forms.Timer T = new System.Windows.Forms.Timer { Interval = 200 };
        // During the click, every open form other than F is counted and closed; exactly one is
        // expected.
        T.Tick += (s, e) => { foreach (Form M in Application.OpenForms.Cast<Form>().Where(M => M != F).ToList()) { Said++; M.Close(); } };
        T.Start();
        F.btn_Start.PerformClick();
        T.Stop();
        Assert.Equal(1, Said);
        Assert.Null(F.Downloader_Current);
        F.Close();
    }
}
