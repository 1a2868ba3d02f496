using System.ComponentModel;
using System.ComponentModel.Design.Serialization;

namespace uninstallAction {
    /// <summary>
    /// Uninstall時にインストールしたファイルを削除する
    /// </summary>
    [RunInstaller(true)]
    public class uninstallerAction : System.Configuration.Install.Installer {
        private static string fileName = "upinfo.xml";
        private static string UPINFO_URL = "http://update-server.example/app/update/test/info/";
        private System.ComponentModel.IContainer components = null;                        // コンポーネントの一覧

        public uninstallerAction()
            : base() {
            InitializeComponent();
        }

        /// <summary>
        /// ファイルのアンインストール時に呼ばれる.
        /// </summary>
        /// <param name="savedState">セットアップの状態</param>
        public override void Uninstall(System.Collections.IDictionary savedState) {
            base.Uninstall(savedState);   // 親クラスのUninstallを実行しておく

            //インストールした場所
            string dir = Context.Parameters["dir"];   // InstallerのCustomActionDataプロパティから取得している

            System.Xml.XmlDocument down_info = null;
            try {
                down_info = this.ReadDownInfo(UPINFO_URL + fileName);
            } catch { }

            // 開けなければ終了 
            if (down_info == null)
            {
                return;
            }

            // XMLの解析 
            System.Xml.XmlNodeList upfiles = down_info["upinfo"].GetElementsByTagName("upfile");
            foreach (System.Xml.XmlElement upfile in upfiles)
            {
                string target = dir + upfile["local"].InnerText;
                if (!IsInsideDir(dir, target))
                {
                    continue;
                }
                if (System.IO.File.Exists(target))
                {
                    try
                    {
                        System.IO.File.Delete(target);
                    }
                    catch
                    { }
                }
            }
        }

        /// <summary>
        /// パスがインストール先フォルダ内にあるかを判定する
        /// </summary>
        private static bool IsInsideDir(string dir, string path)
        {
            try
            {
                string baseFull = System.IO.Path.GetFullPath(string.IsNullOrEmpty(dir) ? "." : dir);
                if (!baseFull.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
                {
                    baseFull += System.IO.Path.DirectorySeparatorChar;
                }
                string full = System.IO.Path.GetFullPath(path);
                return full.StartsWith(baseFull, System.StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// upinfo.xmlを読み込む
        /// </summary>
        /// <returns>XmlDocument</returns>
        private System.Xml.XmlDocument ReadDownInfo(string down_info_address)
        {
            // XML ファイルをダウンロード 
            using (System.Xml.XmlTextReader tr = new System.Xml.XmlTextReader(down_info_address))
            {
                tr.DtdProcessing = System.Xml.DtdProcessing.Prohibit;
                tr.XmlResolver = null;

                // XML ファイルの解析を開始
                tr.Read();

                System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
                doc.Load(tr);

                return doc;
            }
        }

        /// <summary> 
        /// 使用中のリソースをすべてクリーンアップします。 
        /// </summary> 
        /// <param name="disposing">マネージ リソースを破棄する場合は true を指定し、その他の場合は false を指定します。</param> 
        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }


        /// <summary> 
        /// デザイナ サポートに必要なメソッドです。このメソッドの内容を  
        /// コード エディタで変更しないでください。 
        /// </summary> 
        private void InitializeComponent() {
            components = new Container();   // 一旦リセット
        }
    }
}
