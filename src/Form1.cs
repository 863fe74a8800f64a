/*
 * Main window: reads start addresses, runs a Downloader on worker threads and reports progress.
 * The run has two phases. Pages are fetched first, then the images found in them are fetched.
 * Phase and the static Time counter are shared with the timer tick, which redraws the status line
 * once per second.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace iShow_V2
{
    //主窗口
    public partial class Form1 : Form
    {
        /// <summary>
        /// The test sets Time forward to force a timeout.
        /// </summary>
        public static double Time = 0;//计时（秒），下载器的超时以此计
        public static string SettingsFile = Path.Combine(Application.StartupPath, "Settings.xml");//设置文件，在程序文件夹中
        /// <summary>
        /// This field initializer reads SettingsFile when the form is constructed, so that path
        /// must be set before any Form1 is created.
        /// </summary>
        public Settings sts_Current = File.Exists(SettingsFile) ? Settings.LoadSettings(SettingsFile) : new Settings();
        public Downloader Downloader_Current;
        public int Phase = 0;//0 空闲，1 下载网页，2 下载图片

        public Form1()
        {
            InitializeComponent();
        }

        //关闭时保存设置
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            sts_Current.SaveSettings(SettingsFile);
            base.OnFormClosed(e);
        }

        //开始：每行一个网址
        private void btn_Start_Click(object sender, EventArgs e)
        {
            List<iUrl> ListUrl = new List<iUrl>();
            foreach (string s in txt_Urls.Lines)
            {
                Uri u;
                if (Uri.TryCreate(s.Trim(), UriKind.Absolute, out u) && (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps))
                    ListUrl.Add(new iUrl(u));
            }
            // Nothing is started and Downloader_Current stays null.
            if (ListUrl.Count == 0)
            {
                MessageBox.Show("请输入有效的网址（http或https），每行一个", "iShow");
                return;
            }
            Time = 0;
            lst_Result.Items.Clear();
            Downloader D = new Downloader(ListUrl, sts_Current);
            // pageFinished calls PageDone directly on the worker thread. picsFinished and
            // errorExit go through BeginInvoke because they touch controls.
            D.pageFinished = () => PageDone(D);
            D.picsFinished = () => BeginInvoke((MethodInvoker)(() => PicsDone(D)));
            D.errorExit = ErrorCode => BeginInvoke((MethodInvoker)(() => MessageBox.Show(ErrorCode, "错误")));
            Downloader_Current = D;
            Phase = 1;
            new Thread(new ThreadStart(D.pageStart)).Start();
        }

        //网页下载完成（工作线程）：收集所有图片，开始下载图片
        private void PageDone(Downloader D)
        {
            foreach (Dot Dot1 in D.ListDot)
                D.ListPicToDownload.AddRange(Dot1.ListPic);
            D.Clean();
            Phase = 2;
            // The thread count is D.Min of ThreadLimit and the picture count, raised to at least
            // 1, so a page set with no pictures still starts one picStart thread.
            for (int n = Math.Max(1, D.Min(sts_Current.ThreadLimit, D.ListPicToDownload.Count)); n > 0; n--)
            {
                Thread M = new Thread(new ThreadStart(D.picStart));
                D.ListThread.Add(M);
                M.Start();
            }
        }

        //图片下载完成（界面线程）：列出每张图片及结果
        private void PicsDone(Downloader D)
        {
            Phase = 0;
            lst_Result.Items.Clear();
            foreach (iPic Pic in D.ListPicToDownload)
                lst_Result.Items.Add(Pic.Url + "  " + Pic.LocalPath);
            // The folder is built from the "temp" environment variable plus the run's
            // DirectoryName.
            lbl_Status.Text = "完成，已保存图片 " + D.sta_Harvest + " 张，文件夹：" + Environment.GetEnvironmentVariable("temp") + "\\" + D.DirectoryName;
        }

        //每秒计时并显示状态
        private void tmr_Clock_Tick(object sender, EventArgs e)
        {
            Time++;
            Downloader D = Downloader_Current;
            // Time keeps counting while idle, but the label only changes during phase 1 or 2.
            if (D == null || Phase == 0) return;
            lbl_Status.Text = string.Format("用时 {0} 秒  流量 {1} KB  {2} {3}/{4}  已保存图片 {5} 张", Time, D.sta_KB,
                Phase == 1 ? "网页" : "图片", D.Finished, Phase == 1 ? D.ListUrl.Count : D.ListPicToDownload.Count, D.sta_Harvest);
        }
    }
}
