/*
 * Checks the local files against a remote XML manifest by MD5 and downloads the ones that differ,
 * then starts a target program. Main allows one instance through a named mutex and refuses to
 * update while the target process is running. The timer's first tick calls start, which runs
 * UpdateFiles on the UI thread. Application.DoEvents keeps the window responsive so the stop
 * button can set canceled. When the updater's own file is outdated, it is saved under a prefixed
 * name and started. That copy sees the prefix in its own name, overwrites the unprefixed original,
 * starts it and exits; the restarted original then deletes the prefixed copy.
 */
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using System.Diagnostics;
using System.Security.Cryptography;

namespace tppup
{
	public class frmOpening : System.Windows.Forms.Form
	{
		private delegate void CallBack();


		private System.Windows.Forms.Timer timer1;
		private System.Windows.Forms.Label labelInfo;
		private System.Windows.Forms.Label labelFileSize;
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.ProgressBar progressBar;
		private System.Windows.Forms.Label labelCount;
		private System.Windows.Forms.Button buttonStop;

		/// <summary>
		/// Set by buttonStop_Click, whose click is processed during DoEvents calls. It is polled
		/// between files and before each 1 KB chunk read in DownloadFile.
		/// </summary>
		private volatile bool canceled = false;

		static string strMyPath = Path.GetDirectoryName(Application.ExecutablePath);
		static string strMyName = Path.GetFileName(Application.ExecutablePath);

		/// <summary>
		/// A name starting with this prefix marks the temporary updater copy. For example,
		/// "tppup.exe" is saved and started as "nowselfupdating_tppup.exe" beside the running
		/// executable.
		/// </summary>
		static string strNowUpSelf = "nowselfupdating_";
		static string strNowUpPathName = strMyPath + @"\" + strNowUpSelf + strMyName;

		/// <summary>
		/// This relative path is resolved against the current directory, not strMyPath.
		/// </summary>
		static string strUpUrlFile = "upurl.txt";

		public frmOpening()
		{
			InitializeComponent();
		}

		/// <summary>
		/// 使用されているリソースをすべてクリーンアップします。
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code

		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmOpening));
			this.labelInfo = new System.Windows.Forms.Label();
			this.timer1 = new System.Windows.Forms.Timer(this.components);
			this.labelFileSize = new System.Windows.Forms.Label();
			this.progressBar = new System.Windows.Forms.ProgressBar();
			this.labelCount = new System.Windows.Forms.Label();
			this.buttonStop = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// labelInfo
			// 
			this.labelInfo.BackColor = System.Drawing.Color.Transparent;
			this.labelInfo.Location = new System.Drawing.Point(12, 222);
			this.labelInfo.Name = "labelInfo";
			this.labelInfo.Size = new System.Drawing.Size(180, 27);
			this.labelInfo.TabIndex = 2;
			this.labelInfo.TextAlign = System.Drawing.ContentAlignment.BottomLeft;
			// 
			// timer1
			// 
			this.timer1.Enabled = true;
			this.timer1.Interval = 500;
			this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
			// 
			// labelFileSize
			// 
			this.labelFileSize.BackColor = System.Drawing.Color.Transparent;
			this.labelFileSize.Location = new System.Drawing.Point(281, 222);
			this.labelFileSize.Name = "labelFileSize";
			this.labelFileSize.Size = new System.Drawing.Size(111, 27);
			this.labelFileSize.TabIndex = 4;
			this.labelFileSize.TextAlign = System.Drawing.ContentAlignment.BottomRight;
			// 
			// progressBar
			// 
			this.progressBar.Location = new System.Drawing.Point(12, 252);
			this.progressBar.Name = "progressBar";
			this.progressBar.Size = new System.Drawing.Size(382, 16);
			this.progressBar.TabIndex = 1;
			// 
			// labelCount
			// 
			this.labelCount.BackColor = System.Drawing.Color.Transparent;
			this.labelCount.Location = new System.Drawing.Point(198, 222);
			this.labelCount.Name = "labelCount";
			this.labelCount.Size = new System.Drawing.Size(77, 27);
			this.labelCount.TabIndex = 3;
			this.labelCount.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
			// 
			// buttonStop
			// 
			this.buttonStop.Location = new System.Drawing.Point(332, 276);
			this.buttonStop.Name = "buttonStop";
			this.buttonStop.Size = new System.Drawing.Size(60, 22);
			this.buttonStop.TabIndex = 5;
			this.buttonStop.Text = "中止";
			this.buttonStop.UseVisualStyleBackColor = true;
			this.buttonStop.Click += new System.EventHandler(this.buttonStop_Click);
			// 
			// frmOpening
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 12);
			this.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("$this.BackgroundImage")));
			this.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
			this.ClientSize = new System.Drawing.Size(500, 310);
			this.Controls.Add(this.buttonStop);
			this.Controls.Add(this.labelCount);
			this.Controls.Add(this.labelFileSize);
			this.Controls.Add(this.progressBar);
			this.Controls.Add(this.labelInfo);
			this.Cursor = System.Windows.Forms.Cursors.AppStarting;
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Name = "frmOpening";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "T++ Updater";
			this.Load += new System.EventHandler(this.frmOpening_Load);
			this.ResumeLayout(false);

		}
		#endregion

		#region パブリックメソッド
		/// <summary>
		/// The self-replacement check runs before the mutex is acquired, so the prefixed copy
		/// finishes its work without competing for the single-instance lock.
		/// </summary>
		[STAThread]
		private static void Main()
		{
			// アプリケーション二重起動防止
			System.Threading.Mutex mutex = new System.Threading.Mutex(false, "tppupdater");

			// アップデータ置き換え処理
			if (frmOpening.CheckCopyMyselfNow() == true)
			{
				return;
			}

			// WaitOne with a zero timeout only tests the mutex. False means another instance holds
			// it.
			if (mutex.WaitOne(0, false))
			{
				// ターゲットが起動しているかの検査
				Process[] pList = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(Config.TARGET_SOFT_PROCESS_NAME));
				// ターゲットが見つかった場合
				if (pList.Length > 0)
				{
					string msgTargetBoot = String.Format( "{0}が既に起動しています" , Config.TARGET_SOFT_NAME);
					MessageBox.Show( msgTargetBoot , Config.SOFT_TITLE, MessageBoxButtons.OK , MessageBoxIcon.Exclamation );
				}
				// ターゲットが起動していない場合はアップデート
				else
				{
					Application.Run( new frmOpening() );
					// Reached only by the owning instance, after the form has closed and
					// Application.Run returns.
					mutex.ReleaseMutex();
				}
			}
			else
			{
				string msgCantRunKeyol = "アプリケーションを複数起動することはできません";
				MessageBox.Show( msgCantRunKeyol , Config.SOFT_TITLE, MessageBoxButtons.OK , MessageBoxIcon.Exclamation );
			}
		}
		#endregion

		#region プライベートメソッド
		/// <summary>
		/// Returns true when this process is the prefixed copy and has started the restored
		/// original. Otherwise it removes a leftover prefixed copy and returns false.
		/// </summary>
		static private bool CheckCopyMyselfNow()
		{
			// 置き換え作業中なら置き換える
			if( strMyName.StartsWith(strNowUpSelf) == true )
			{
				// ▼置き換えファイル（アップデータの元ファイル）を削除
				string strMoldName = strMyName.Remove( 0 , strNowUpSelf.Length ).ToLower();

				// Retries until the delete succeeds, which happens once the old instance exits and
				// its executable is no longer locked. There is no delay or retry limit.
				while( true )
				{
					try
					{
						if( File.Exists( strMyPath + @"\" + strMoldName ) == true )
						{
							File.Delete( strMyPath + @"\" + strMoldName );
						}
					}
					catch
					{
						continue;
					}
					break;
				}

				// ▼アップデータをコピー
				File.Copy( strMyPath + @"\" + strMyName.ToLower() , strMyPath + @"\" + strMoldName );

				// アップデータをスタート
				System.Diagnostics.Process.Start( strMyPath + @"\" + strMoldName );

				// 置き換え作業だったことを通知する
				return true;
			}
			else
			{
				// アップデータがあったら消しておく
				if( File.Exists( strNowUpPathName ) == true )
				{
					// A failed delete is ignored, for example while the copy is still running.
					try
					{
						File.Delete( strNowUpPathName );
					}
					catch
					{
					}
				}
			}

			return false;
		}

		/// <summary>
		/// The address may be a URL or a file path. The DTD is ignored and XmlResolver is null, so
		/// no external entities or DTDs are fetched.
		/// </summary>
		private XmlDocument ReadDownInfo(string down_info_address)
		{
			// xmlの取得
			using( XmlTextReader xmlTr = new XmlTextReader(down_info_address) )
			{
				xmlTr.DtdProcessing = DtdProcessing.Ignore;
				xmlTr.XmlResolver = null;
				xmlTr.Read();
			
				// xmlのロード
				XmlDocument xmlDoc = new XmlDocument();
				xmlDoc.Load(xmlTr);

				return xmlDoc;
			}
		}

		private void DownCodeText()
		{
		}
		#endregion

		#region プライベートメソッド
		private void timer1_Tick(object sender, System.EventArgs e)
		{
			// Disabled first so the 500 ms timer fires only once.
			timer1.Enabled=false;//タイマーを停止します。
			if(this.InvokeRequired)
			{
				CallBack d = new CallBack(start);
				this.Invoke(d);
			}
			else
			{
				start();//アップデータスレッドを起動
			}
		}

		private void Execute()
		{
			Thread.Sleep(500);

			if(this.InvokeRequired)
			{
				CallBack d = new CallBack(start);
				this.Invoke(d);
			}
			else
			{
				start();
			}
		}

		/// <summary>
		/// Runs the whole update synchronously. The target is launched only when UpdateFiles
		/// returns 0, and the form closes in every case, ending Application.Run.
		/// </summary>
		private void start()
		{
			int errCode = UpdateFiles();
			if( errCode == 0 )
			{
				ExecuteETW();
			}
			this.Close();
		}		

		/// <summary>
		/// Returns 0 when the update completes or nothing differs. It returns -1 on manifest or
		/// download failure, on cancel, or after handing off to the prefixed updater copy.
		/// </summary>
		private int UpdateFiles()
		{
			XmlDocument xmlDoc;

			// url確定処理
			try
			{
				// 管理者が指定した情報ファイル位置
				string upurl = "";
				if( File.Exists(strUpUrlFile) == true )
				{
					using( StreamReader sr = new StreamReader( strUpUrlFile, Encoding.GetEncoding("Shift_JIS")) )
					{
						upurl = sr.ReadToEnd();
					}
				}

				// 管理者が指定してなければ
				if( upurl.CompareTo("") == 0 )
				{
					// リリース情報から最新を探しておく
					XmlDocument xmlDocRel = ReadDownInfo( Config.RELINFO_URL );
					// A missing node yields null, and the resulting exception is caught below and
					// returns -1. For example, a url ending in "rel" becomes "rel/" followed by
					// "info/upinfo.xml".
					XmlElement xmlElmU = (XmlElement)xmlDocRel.SelectSingleNode("relinfo/youngest/url");
					string tmp = xmlElmU.InnerText;
					if( tmp.CompareTo("") != 0 )
					{
						if( (tmp.EndsWith("/")) == false )
						{
							tmp += "/";
						}
						xmlDoc = ReadDownInfo( tmp+"info/upinfo.xml" );
					}else{
						throw new ApplicationException();
					}
				}
				else{
					xmlDoc = ReadDownInfo( upurl );
				}
			}
			catch
			{
				ShowLogLabel("更新情報の取得に失敗しました");
				Application.DoEvents();
				return -1;
			}

			// 更新プロセス開始
			XmlNodeList nodelist = xmlDoc["upinfo"].GetElementsByTagName("upfile");
			WebClient wClient = new WebClient();

			ArrayList list = new ArrayList();
				foreach(XmlElement elm in nodelist)
				{
					// A missing or unreadable local file hashes to "**notfound**", which cannot
					// equal a hex checksum, so that file is queued.
					string md5now = ReadMD5(elm["local"].InnerText);

					// ダウンロードリストに入れる
					if( elm["checksum"].InnerText != md5now )
					{
						list.Add( elm );
					}
				}

				// The first pass handles only the updater's own file; the second pass handles all
				// the others.
				if( list.Count != 0 )
				{
					// ▼まずはアップデータ自身のダウンロード
					foreach(XmlElement fileinfo in list)
					{
						// 中止処理
						if( canceled == true )
						{
							return -1;
						}

						string locFileName = Path.GetFileName( fileinfo["local"].InnerText.Trim() );	// ローカルのファイル名

						// Only file names are compared, not directories.
						if( locFileName.ToLower().CompareTo(strMyName.ToLower()) == 0 )
						{
							try
							{
								string locFilePathName = fileinfo["local"].InnerText;	// ローカルのフルパス

								ShowLogLabel( locFilePathName+" をダウンロード中...");
								ShowLogLabelCount(1,list.Count);
								Application.DoEvents();

								DownloadFile( fileinfo["url"].InnerText , locFilePathName );
							}
							catch( WebException )
							{
								ShowLogLabel( "ダウンロード失敗" );
								Application.DoEvents();

								if( File.Exists(strNowUpPathName) == true )
								{
									File.Delete( strNowUpPathName );
								}
							}

							// DownloadFile saved the updater under strNowUpPathName. A failed
							// download deleted that file, so in that case the update continues
							// with the other files. Returning -1 keeps start from launching the
							// target while the copy replaces this executable.
							if( File.Exists( strNowUpPathName ) == true )
							{
								System.Diagnostics.Process.Start( strNowUpPathName );
								return -1;							// アップデータを置き換えはじめたら、終了
							}
							// Only the first entry matching the updater's name is processed.
							break;
						}
					}

					// ▼次にその他ファイルのダウンロード
					int itemNow = 0;
					foreach(XmlElement fileinfo in list)
					{
						// 中止処理
						if( canceled == true )
						{
							return -1;
						}

						string locFileName = Path.GetFileName( fileinfo["local"].InnerText.Trim() );	// ローカルのファイル名

						if( locFileName.ToLower().CompareTo( strMyName.ToLower() ) != 0 )
						{
							try
							{
								string locFilePathName = fileinfo["local"].InnerText;	// ローカルのフルパス

								ShowLogLabel( locFilePathName+" をダウンロード中...");
								ShowLogLabelCount(++itemNow,list.Count);
								Application.DoEvents();

								DownloadFile( fileinfo["url"].InnerText , locFilePathName );
							}
							catch( WebException )
							{
								ShowLogLabel( "ダウンロード失敗" );
								Application.DoEvents();
								return -1;		// 更新を打ち切り、ターゲットは起動しない
							}

							// 中止処理
							if( canceled == true )
							{
								return -1;
							}

							Application.DoEvents();

							// executeなら、チェックサムを確かめてから実行
							if( fileinfo["mode"].InnerText == "execute" )
							{
								// Executable entries are hashed again after download. A mismatch
								// aborts the update before anything is run.
								if( ReadMD5(fileinfo["local"].InnerText) != fileinfo["checksum"].InnerText )
								{
									ShowLogLabel( "ダウンロード失敗" );
									Application.DoEvents();
									return -1;
								}

								string mesExecute = String.Format("新しいバージョンの{0}が見つかりました\nインストールファイルを実行します",Config.TARGET_SOFT_NAME);
								MessageBox.Show(mesExecute,Config.SOFT_TITLE);
								ShowLogLabel("インストール中");
								Application.DoEvents();

								Process p = System.Diagnostics.Process.Start(fileinfo["local"].InnerText);
								// Blocks the UI thread until the installer exits.
								p.WaitForExit();
							}
						}
					}

					// ▼完了通知
					ShowLogLabel("更新完了");
					Application.DoEvents();
				}
				else
				{
					// Nothing differed, so the bar is filled to show completion.
					progressBar.Value = progressBar.Maximum;
					Application.DoEvents();
				}

			return 0;
		}

		/// <summary>
		/// Sets the current directory to the target's folder and starts the target. It then hides
		/// the window and waits up to 10 seconds before start closes the form.
		/// </summary>
		private void ExecuteETW()
		{
			string info = String.Format("{0}を起動します",Config.TARGET_SOFT_NAME);
			ShowLogLabel( info );
			Application.DoEvents();

			// カレントディレクトリの調整
			Directory.SetCurrentDirectory(Path.GetDirectoryName(Config.TARGET_SOFT_PROCESS_NAME));

			// ターゲットソフトウェアを起動
			Process ps = Process.Start(Config.TARGET_SOFT_PROCESS_NAME);
			Hide();
			ps.WaitForExit(10000);
		}

		private void DownloadFile(string url, string local)
		{
			// The download goes to a temporary file first, so the existing file stays intact if
			// the download is canceled or fails.
			string tmpLocal = local + ".temp";	// ダウンロード中テンポラリ

			// 保存先ディレクトリの状態チェック
			string upDir = Path.GetDirectoryName(local);
			// File.Exists returns false for a directory, so CreateDirectory runs for any non-empty
			// directory; it does nothing when the directory already exists. upDir is empty when
			// local has no directory part.
			if( upDir != "" && File.Exists(upDir) == false )
			{
				Directory.CreateDirectory( upDir );
			}

			HttpWebRequest req = (HttpWebRequest)WebRequest.Create( url );
			HttpWebResponse res = (HttpWebResponse)req.GetResponse();

			Stream resStream = res.GetResponseStream();

			FileStream fs = File.Create(tmpLocal);
			// ContentLength is -1 when the server sends no length.
			int contentLength = (int)res.ContentLength;

			progressBar.Value = 0;
			progressBar.Maximum = Math.Max(contentLength, 0);	// 長さ不明(-1)なら0

			byte[] buffer = new Byte[1024];
			int retSize;
			int ttlSize = 0;

			while( true )
			{
				// 中止処理
				if( canceled == true )
				{
					// The temporary file is deleted and the method returns without an exception,
					// leaving the target file unchanged.
					resStream.Close();
					fs.Close();
					if( File.Exists(tmpLocal) == true )
					{
						File.Delete( tmpLocal );
					}
					return;
				}

				retSize = resStream.Read(buffer, 0, buffer.Length);
				if( retSize == 0 )
				{
					break;
				}

				fs.Write(buffer, 0, retSize);
				// Clamped because setting a value above Maximum throws. With an unknown length,
				// Maximum is 0 and the bar stays at 0.
				progressBar.Value = Math.Min(progressBar.Value + retSize, progressBar.Maximum);
				ttlSize += retSize;

				// Sizes are shown in units of 1000 bytes. For example, 2048 bytes shows as 2KB,
				// and an unknown length of -1 shows as 0KB.
				ShowLogLabelFileSize(ttlSize/1000, contentLength/1000);

				Application.DoEvents();
			}


			resStream.Close();
			fs.Close();

			// ローカルのファイル名が自分自身なら置き換え
			string locFileName = Path.GetFileName(local);
			if( locFileName.ToLower().CompareTo( strMyName.ToLower() ) == 0 )
			{
				// The updater's file is redirected to the prefixed lowercase name beside the
				// running executable, ignoring local's directory.
				local = strMyPath + @"\" + strNowUpSelf + locFileName.ToLower();
			}

			// テンポラリファイルのリネーム
			if( File.Exists(local) == true )
			{
				// Deleted first because File.Move fails when the destination already exists.
				File.Delete( local );
			}
			File.Move(tmpLocal, local);
		}

		private void ShowLogLabel(string message)
		{
			labelInfo.Text = message;
		}

		private void ShowLogLabelCount(int index, int max)
		{
			labelCount.Text = String.Format("[ {0,2} / {1,2} ]",index,max);
		}

		private void ShowLogLabelFileSize(int now, int size)
		{
			labelFileSize.Text = String.Format( "{0}KB / {1}KB" , now , size );
		}

		/// <summary>
		/// Returns the 32-character lowercase hex MD5 of the whole file, or "**notfound**" when the
		/// file cannot be opened.
		/// </summary>
		private string ReadMD5(string path)
		{
			//firstly compute the 32 figure MD5 code of a file
			MD5CryptoServiceProvider md5Provider = new MD5CryptoServiceProvider();

			FileStream file;

			try
			{
				file = new System.IO.FileStream(path,FileMode.Open, FileAccess.Read);
			}
			catch( System.Exception )
			{
				return "**notfound**";
			}
					
			byte[] binary = new byte[file.Length];
			// The whole file is read into memory and hashed in one call.
			file.Read(binary, 0, binary.Length);
			byte[] hash = md5Provider.ComputeHash(binary);

			// convert the MD5 from HEX to STRING
			StringBuilder localsb = new StringBuilder();
			foreach (byte b in hash)localsb.Append(b.ToString("x2"));
			file.Close();
			return localsb.ToString();
		}
		#endregion

		#region イベントハンドラ
		private void frmOpening_Load(object sender, System.EventArgs e)
		{
			// Sets the initial status before the timer's first tick starts the update.
			ShowLogLabel("最新バージョンをチェックしています...");
		}

		private void buttonStop_Click(object sender, System.EventArgs e)
		{
			// Cancellation takes effect only at the next polling point, not immediately.
			canceled = true;
		}
		#endregion
	}
}
