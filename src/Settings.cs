/*
 * Holds the page-filter options (PF fields), image-download options (DF fields), output and
 * thread-count options, and per-run fields, and saves them to and loads them from XML with
 * XmlSerializer. SaveSettings writes this instance's public fields; LoadSettings builds a new
 * instance from a file.
 */
using System;
using System.Collections.Generic;

using System.Xml.Serialization;
using System.IO;

namespace iShow_V2
{
    [System.Serializable]
    public class Settings
    {
        //网页下载设置
        public int PFKB = 0;
        /// <summary>
        /// 5 is only the starting capacity, not a limit on entries.
        /// </summary>
        public List<string> PFFormat = new List<string>(5);
        public List<string> PFKeyInclude = new List<string>(5);
        public List<string> PFKeyExclude = new List<string>(5);
        public bool PFSelfOnly = false;
        //描述
        public List<string> PFInfoTitle = new List<string>(5);
        public List<string> PFInfoAlt = new List<string>(5);
        public List<string> PFInfoCustom = new List<string>(5);
        public int PFInfoWidthMini = 0;
        public int PFInfoHeightMini = 0;
        public int PFInfoBorder = 0;
        //自定义标签
        public string PFTagCustom = "";
        //百度预置
        public string[] PFBaiDuLabel = {"'", "\"" };//百度原始数据为单引号，但是浏览器以双引号自动匹配
        public string[] PFBaiDuHost = { "baidu" };

        //图像下载设置
        public int DFMaximum=0;
        public List<string> DFKeyInclude = new List<string>(5);
        public List<string> DFKeyExclude = new List<string>(5);
        public List<string> DFKeyGoal = new List<string>(5);
        public bool DFSelfOnly = false;
        public bool DFEnabled = false;
        public List<string> DFInfoTitle = new List<string>(5);
        public List<string> DFInfoCustom = new List<string>(5);
        public string DFTagCustom = "";
        public bool DFSmartNextPage = true;

        //自动设置
        public string FileNameTemplet="";
        public string TargetPath = "";
        public bool AutoShutdown = false;
        public int AutoCutRegion = 0;       
        public int AutoCutWidth = 800;
        public int AutoCutHeight = 480;

        /// <summary>
        /// Left out of the XML, so a loaded instance gets a fresh Random from this initializer;
        /// Downloader uses it when naming its temp folder.
        /// </summary>
        [XmlIgnore]
        public Random Randomer = new Random();
        /// <summary>
        /// Caps how many workers pageStart starts at once.
        /// </summary>
        public int ThreadLimit = 10;


        //临时设置
        public string Host = "";
        public String SetTitle = "未指定";
        public String SetUri = "未指定";
        public String SetPageEg = "未指定";

        /// <summary>
        /// Any XmlSerializer or file error propagates to the caller.
        /// </summary>
        public void SaveSettings(string filename)
        {
            XmlSerializer mySerializer = new XmlSerializer(typeof(Settings));
            // StreamWriter overwrites an existing file; using closes it even if Serialize throws.
            using (TextWriter Filestream = new StreamWriter(filename))
                mySerializer.Serialize(Filestream, this);
        }

        /// <summary>
        /// Errors from a missing file or malformed XML propagate to the caller, and no default
        /// Settings is returned.
        /// </summary>
        public static Settings LoadSettings(string filename)
        {
            XmlSerializer mySerializer = new XmlSerializer(typeof(Settings));
            using (TextReader Filestream = new StreamReader(filename))
                return (Settings)mySerializer.Deserialize(Filestream);
        }
    }
}
