namespace iShow_V2
{
    partial class Form1
    {
        /// <summary>
        /// 必需的设计器变量。
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// 清理所有正在使用的资源。
        /// </summary>
        /// <param name="disposing">如果应释放托管资源，为 true；否则为 false。</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows 窗体设计器生成的代码

        /// <summary>
        /// 设计器支持所需的方法 - 不要
        /// 使用代码编辑器修改此方法的内容。
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.txt_Urls = new System.Windows.Forms.TextBox();
            this.btn_Start = new System.Windows.Forms.Button();
            this.lbl_Status = new System.Windows.Forms.Label();
            this.lst_Result = new System.Windows.Forms.ListBox();
            this.tmr_Clock = new System.Windows.Forms.Timer(this.components);
            this.SuspendLayout();
            // 
            // txt_Urls
            // 
            this.txt_Urls.Location = new System.Drawing.Point(12, 12);
            this.txt_Urls.Multiline = true;
            this.txt_Urls.Name = "txt_Urls";
            this.txt_Urls.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.txt_Urls.Size = new System.Drawing.Size(520, 80);
            this.txt_Urls.TabIndex = 0;
            // 
            // btn_Start
            // 
            this.btn_Start.Location = new System.Drawing.Point(540, 12);
            this.btn_Start.Name = "btn_Start";
            this.btn_Start.Size = new System.Drawing.Size(80, 80);
            this.btn_Start.TabIndex = 1;
            this.btn_Start.Text = "开始";
            this.btn_Start.UseVisualStyleBackColor = true;
            this.btn_Start.Click += new System.EventHandler(this.btn_Start_Click);
            // 
            // lbl_Status
            // 
            this.lbl_Status.Location = new System.Drawing.Point(12, 100);
            this.lbl_Status.Name = "lbl_Status";
            this.lbl_Status.Size = new System.Drawing.Size(608, 20);
            this.lbl_Status.TabIndex = 2;
            this.lbl_Status.Text = "请输入网址，每行一个";
            // 
            // lst_Result
            // 
            this.lst_Result.HorizontalScrollbar = true;
            this.lst_Result.Location = new System.Drawing.Point(12, 124);
            this.lst_Result.Name = "lst_Result";
            this.lst_Result.Size = new System.Drawing.Size(608, 290);
            this.lst_Result.TabIndex = 3;
            // 
            // tmr_Clock
            // 
            this.tmr_Clock.Enabled = true;
            this.tmr_Clock.Interval = 1000;
            this.tmr_Clock.Tick += new System.EventHandler(this.tmr_Clock_Tick);
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(632, 426);
            this.Controls.Add(this.lst_Result);
            this.Controls.Add(this.lbl_Status);
            this.Controls.Add(this.btn_Start);
            this.Controls.Add(this.txt_Urls);
            this.Name = "Form1";
            this.Text = "iShow 图片下载器";
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        public System.Windows.Forms.TextBox txt_Urls;
        public System.Windows.Forms.Button btn_Start;
        public System.Windows.Forms.Label lbl_Status;
        public System.Windows.Forms.ListBox lst_Result;
        private System.Windows.Forms.Timer tmr_Clock;
    }
}
