/*
 * Shows a dat file of forum posts in an embedded web browser by turning it into an HTML page
 * written to a temporary file. Text comes in through setDat or the open command and is kept in
 * dat; showDat then deletes the previous temp file and makes a new one, runs parseDat when the
 * text is new, and calls makeHtml for the current view style before it navigates the browser to
 * the file. parseDat fills three shared buffers: one with the posts, one with the distinct IDs and
 * one linking each ID to its post indices. makeHtml reads all three buffers, so parseDat must run
 * before any re-render. After each page load, double-click handlers are attached to elements
 * tagged "idlk", and these switch between the ID tree and the full thread view.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using System.IO;
using System.Text;
using System.Collections.Generic;


namespace TwoChDatGet
{
	/// <summary>
	/// FrmBrowser の概要の説明です。
	/// </summary>
	public class FrmBrowser : System.Windows.Forms.Form
	{
		/// <summary>
		/// View style numbers held in viewStyle; the field starts at 0, so the form opens in the
		/// 2ch view, which matches cm2chStyle being checked in the designer.
		/// </summary>
		const int VIEW_2CH = 0;
		const int VIEW_ID_TREE = 2;
		const int VIEW_HAS_LINK = 3;
		const int VIEW_ONLY_LINK = 4;
		const char LF = '\n';

		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.MenuStrip menuStrip1;
		private System.Windows.Forms.ToolStripMenuItem cmFile;
		private System.Windows.Forms.ToolStripMenuItem cmOpen;
		private System.Windows.Forms.ToolStripMenuItem cmSaveHTML;
		private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
		private System.Windows.Forms.ToolStripMenuItem cmExit;
		private System.Windows.Forms.StatusStrip statusStrip1;
		private System.Windows.Forms.WebBrowser webBrowser1;
		private System.Windows.Forms.ToolStripMenuItem cmSaveDat;
		private System.Windows.Forms.OpenFileDialog openFileDialog1;
		private System.Windows.Forms.SaveFileDialog saveFileDialog1;
		private System.Windows.Forms.ToolStripStatusLabel statusLabel1;
		private System.Windows.Forms.ToolStripMenuItem cmViewType;
		private System.Windows.Forms.ToolStripMenuItem cm2chStyle;
		private System.Windows.Forms.ToolStripMenuItem cmIdTreeStyle;
		private System.Windows.Forms.ToolStripComboBox toolStripComboBox1;
		private System.Windows.Forms.ToolStripTextBox toolStripTextBox1;
		private System.Windows.Forms.ToolStripMenuItem cmHasLink;
		private System.Windows.Forms.ToolStripMenuItem cmOnlyLinks;

		// 渡されたdatファイルの内容
		string dat;
		/// <summary>
		/// Holds the name without its directory; it becomes the default name in the save dialog.
		/// </summary>
		string filenm;		// 渡されたdatファイルの名前

		/// <summary>
		/// Path of the HTML file the browser currently shows; it is replaced on every showDat,
		/// deleted on dispose and copied by the HTML export.
		/// </summary>
		string tempHtmlPath;	// HTML版の一時ファイルのパス
		/// <summary>
		/// Set from the fifth field of the first dat line.
		/// </summary>
		string curTitle;
		int viewStyle;

		/*
		 * orgdat解析用のバッファ
		 */
		ArrayList alLinesTmp;
		/// <summary>
		/// Distinct IDs in the order they first appear; these feed the combo box and set the group
		/// order of the ID tree.
		/// </summary>
		ArrayList alIdTmp;
		/// <summary>
		/// Maps an ID to an ArrayList of int indices into alLinesTmp, in parse order.
		/// </summary>
		TreeMap tmIdPointTmp;

		/// <summary>
		/// 使用中のリソースをすべてクリーンアップします。
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing && components != null )
			{
				components.Dispose();
			}
			base.Dispose( disposing );
		}

		#region Windows フォーム デザイナの生成したコード
		/// <summary>
		/// デザイナサポートに必要なメソッドです。このメソッドの内容を
		/// コード エディタで変更しないでください。
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(TwoChDatGet.FrmBrowser));
			this.menuStrip1 = new System.Windows.Forms.MenuStrip();
			this.cmFile = new System.Windows.Forms.ToolStripMenuItem();
			this.cmOpen = new System.Windows.Forms.ToolStripMenuItem();
			this.cmSaveDat = new System.Windows.Forms.ToolStripMenuItem();
			this.cmSaveHTML = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
			this.cmExit = new System.Windows.Forms.ToolStripMenuItem();
			this.cmViewType = new System.Windows.Forms.ToolStripMenuItem();
			this.cm2chStyle = new System.Windows.Forms.ToolStripMenuItem();
			this.cmIdTreeStyle = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripTextBox1 = new System.Windows.Forms.ToolStripTextBox();
			this.toolStripComboBox1 = new System.Windows.Forms.ToolStripComboBox();
			this.statusStrip1 = new System.Windows.Forms.StatusStrip();
			this.statusLabel1 = new System.Windows.Forms.ToolStripStatusLabel();
			this.webBrowser1 = new System.Windows.Forms.WebBrowser();
			this.openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
			this.saveFileDialog1 = new System.Windows.Forms.SaveFileDialog();
			this.cmHasLink = new System.Windows.Forms.ToolStripMenuItem();
			this.cmOnlyLinks = new System.Windows.Forms.ToolStripMenuItem();
			this.menuStrip1.SuspendLayout();
			this.statusStrip1.SuspendLayout();
			this.SuspendLayout();
			// 
			// menuStrip1
			// 
			this.menuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.cmFile,
            this.cmViewType,
            this.toolStripTextBox1,
            this.toolStripComboBox1});
			this.menuStrip1.Location = new System.Drawing.Point(0, 0);
			this.menuStrip1.Name = "menuStrip1";
			this.menuStrip1.Size = new System.Drawing.Size(792, 24);
			this.menuStrip1.TabIndex = 0;
			this.menuStrip1.Text = "menuStrip1";
			// 
			// cmFile
			// 
			this.cmFile.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.cmOpen,
            this.cmSaveDat,
            this.cmSaveHTML,
            this.toolStripSeparator1,
            this.cmExit});
			this.cmFile.Name = "cmFile";
			this.cmFile.Size = new System.Drawing.Size(71, 20);
			this.cmFile.Text = "ファイル (&N)";
			// 
			// cmOpen
			// 
			this.cmOpen.Name = "cmOpen";
			this.cmOpen.Size = new System.Drawing.Size(173, 22);
			this.cmOpen.Text = "datを開く (&O)";
			this.cmOpen.Click += new System.EventHandler(this.cmOpen_Click);
			// 
			// cmSaveDat
			// 
			this.cmSaveDat.Name = "cmSaveDat";
			this.cmSaveDat.Size = new System.Drawing.Size(173, 22);
			this.cmSaveDat.Text = "datを保存 (&S)";
			this.cmSaveDat.Click += new System.EventHandler(this.cmSaveDat_Click);
			// 
			// cmSaveHTML
			// 
			this.cmSaveHTML.Name = "cmSaveHTML";
			this.cmSaveHTML.Size = new System.Drawing.Size(173, 22);
			this.cmSaveHTML.Text = "HTMLで書き出し (&W)";
			this.cmSaveHTML.Click += new System.EventHandler(this.cmSaveHTML_Click);
			// 
			// toolStripSeparator1
			// 
			this.toolStripSeparator1.Name = "toolStripSeparator1";
			this.toolStripSeparator1.Size = new System.Drawing.Size(170, 6);
			// 
			// cmExit
			// 
			this.cmExit.Name = "cmExit";
			this.cmExit.Size = new System.Drawing.Size(173, 22);
			this.cmExit.Text = "終了 (&X)";
			this.cmExit.Click += new System.EventHandler(this.cmExit_Click);
			// 
			// cmViewType
			// 
			this.cmViewType.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.cm2chStyle,
            this.cmIdTreeStyle,
            this.cmHasLink,
            this.cmOnlyLinks});
			this.cmViewType.Name = "cmViewType";
			this.cmViewType.Size = new System.Drawing.Size(61, 20);
			this.cmViewType.Text = "表示 (&V)";
			// 
			// cm2chStyle
			// 
			this.cm2chStyle.Checked = true;
			this.cm2chStyle.CheckState = System.Windows.Forms.CheckState.Checked;
			this.cm2chStyle.Name = "cm2chStyle";
			this.cm2chStyle.Size = new System.Drawing.Size(212, 22);
			this.cm2chStyle.Text = "2chスタイルで表示";
			this.cm2chStyle.Click += new System.EventHandler(this.cm2chStyle_Click);
			// 
			// cmIdTreeStyle
			// 
			this.cmIdTreeStyle.Name = "cmIdTreeStyle";
			this.cmIdTreeStyle.Size = new System.Drawing.Size(212, 22);
			this.cmIdTreeStyle.Text = "IDツリーで表示";
			this.cmIdTreeStyle.Click += new System.EventHandler(this.cmIdTreeStyle_Click);
			// 
			// toolStripTextBox1
			// 
			this.toolStripTextBox1.BackColor = System.Drawing.SystemColors.MenuBar;
			this.toolStripTextBox1.BorderStyle = System.Windows.Forms.BorderStyle.None;
			this.toolStripTextBox1.Name = "toolStripTextBox1";
			this.toolStripTextBox1.ReadOnly = true;
			this.toolStripTextBox1.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
			this.toolStripTextBox1.ShortcutsEnabled = false;
			this.toolStripTextBox1.Size = new System.Drawing.Size(100, 20);
			this.toolStripTextBox1.Text = "IDで絞込み";
			// 
			// toolStripComboBox1
			// 
			this.toolStripComboBox1.Name = "toolStripComboBox1";
			this.toolStripComboBox1.Size = new System.Drawing.Size(121, 20);
			// 
			// statusStrip1
			// 
			this.statusStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.statusLabel1});
			this.statusStrip1.Location = new System.Drawing.Point(0, 451);
			this.statusStrip1.Name = "statusStrip1";
			this.statusStrip1.Size = new System.Drawing.Size(792, 22);
			this.statusStrip1.TabIndex = 1;
			this.statusStrip1.Text = "statusStrip1";
			// 
			// statusLabel1
			// 
			this.statusLabel1.Name = "statusLabel1";
			this.statusLabel1.Size = new System.Drawing.Size(0, 17);
			// 
			// webBrowser1
			// 
			this.webBrowser1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.webBrowser1.Location = new System.Drawing.Point(0, 24);
			this.webBrowser1.MinimumSize = new System.Drawing.Size(20, 20);
			this.webBrowser1.Name = "webBrowser1";
			this.webBrowser1.Size = new System.Drawing.Size(792, 427);
			this.webBrowser1.TabIndex = 2;
			// 
			// openFileDialog1
			// 
			this.openFileDialog1.FileName = "openFileDialog1";
			// 
			// cmHasLink
			// 
			this.cmHasLink.Name = "cmHasLink";
			this.cmHasLink.Size = new System.Drawing.Size(212, 22);
			this.cmHasLink.Text = "外部リンクを含むレスのみ表示";
			this.cmHasLink.Click += new System.EventHandler(this.cmHasLink_Click);
			// 
			// cmOnlyLinks
			// 
			this.cmOnlyLinks.Name = "cmOnlyLinks";
			this.cmOnlyLinks.Size = new System.Drawing.Size(212, 22);
			this.cmOnlyLinks.Text = "むしろリンクのみ表示";
			this.cmOnlyLinks.Click += new System.EventHandler(this.cmOnlyLinks_Click);
			// 
			// FrmBrowser
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(792, 473);
			this.Controls.Add(this.webBrowser1);
			this.Controls.Add(this.statusStrip1);
			this.Controls.Add(this.menuStrip1);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.KeyPreview = true;
			this.MainMenuStrip = this.menuStrip1;
			this.Name = "FrmBrowser";
			this.Text = "FrmBrowser";
			this.menuStrip1.ResumeLayout(false);
			this.menuStrip1.PerformLayout();
			this.statusStrip1.ResumeLayout(false);
			this.statusStrip1.PerformLayout();
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		#endregion

		/// <summary>
		/// Set true by every showDat and cleared once the double-click handlers are attached to the
		/// loaded document, so each new document is hooked only once.
		/// </summary>
		private bool b1st = true;

		public FrmBrowser()
		{
			InitializeComponent();

			/*
			 * Ctl
			 */
			this.Text = Properties.Resources.PRODUCT_NAME + " - "
						+ Properties.Resources.DIALOG_NAME_1;
			// The ID filter widgets show only in the ID tree view; flagsCtrl toggles them.
			this.toolStripComboBox1.Visible = false;
			this.toolStripTextBox1.Visible = false;

			/*
			 * reg listeners...
			 */
			menuStrip1.DoubleClick += new System.EventHandler(this.menuStrip1_DoubleClick);
			toolStripComboBox1.SelectedIndexChanged += new System.EventHandler(this.toolStripComboBox1_SelectedIndexChanged);
			toolStripComboBox1.KeyDown += new System.Windows.Forms.KeyEventHandler(this.toolStripComboBox1_KeyDown);
			this.Load += new System.EventHandler(this.FrmBrowser_Load);
			this.Disposed += new System.EventHandler(this.FrmBrowser_Disposed);
			this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.FrmBrowser_KeyDown);
			this.webBrowser1.ProgressChanged += new WebBrowserProgressChangedEventHandler(webBrowser1_ProgressChanged);

			/*
			 * Flags
			 */
			this.cmViewType.Enabled = false;
		}

		// ウィンドウ上のキーイベント
		private void FrmBrowser_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
		{
			// KeyPreview is on, so the form sees keys first. Or-ing the key with its modifiers
			// gives the exact chord, which keeps Ctrl+Shift+S apart from Ctrl+S.
			switch(e.KeyCode | e.Modifiers) {

			// esc -> アプリ終了
			case System.Windows.Forms.Keys.Escape:
				Close();
				break;

			// ctrl+o -> datファイルを開く
			case Keys.O | Keys.Control:
				// The handlers ignore sender and args, so passing null is fine.
				cmOpen_Click(null, null);
				break;

			// ctrl+shift+s -> datファイルを保存
			case Keys.S | Keys.Shift | Keys.Control:
				cmSaveDat_Click(null, null);
				break;

			// ctrl+s -> 省略形
			case Keys.S | Keys.Control:
				cmSaveDat_Click(null, null);
				break;
			default:
				break;
			}
		}

		// datファイルの内容とすべき名前をセットする
		public void setDat(string dat, string nm)
		{
			// This only stores the text; FrmBrowser_Load renders it, so the call must come before
			// the form is shown.
			this.dat = dat;
			filenm = nm;
		}

		// 画面に貼られたWidgetを初期化する
		private void FrmBrowser_Load(object sender, System.EventArgs e)
		{
			if(dat != null && dat.Length >= 1)
				showDat(true);
		}

		// 一時ファイルを削除
		private void FrmBrowser_Disposed(object sender, System.EventArgs e)
		{
			// Removes the last temp HTML file; earlier ones are already removed by showDat.
			if(tempHtmlPath != null)
				File.Delete(tempHtmlPath);
		}

		// datファイルを開く
		private void cmOpen_Click(object sender, System.EventArgs e)
		{
			openFileDialog1.Filter = "datファイル (*.dat)|*.dat";
			openFileDialog1.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
			if(openFileDialog1.ShowDialog() != System.Windows.Forms.DialogResult.OK)
				return;

			/*
			 * 指定されたファイルを全行読み出す
			 */
			FileStream fs = null;
			StreamReader sr = null;
			try
			{
				fs = new FileStream(openFileDialog1.FileName, FileMode.Open, FileAccess.Read);
				// Encoding.Default is the system ANSI code page; the dat save and the HTML output
				// use the same encoding.
				sr = new StreamReader(fs, Encoding.Default);

				StringBuilder sb = new StringBuilder();
				string l = null;

				// ReadLine strips CR and LF, and re-adding LF after every line, including the
				// last, leaves dat in the form parseDat expects, where each post ends in LF.
				while((l = sr.ReadLine()) != null)
					sb.Append(l).Append(LF);

				// 読み出した内容をバックアップしておく
				dat = sb.ToString();

				// ファイル名も忘れずに ...
				filenm = getFileNameOnly(openFileDialog1.FileName);
			}
			catch(IOException e1)
			{
				// dat and filenm are only assigned after a full read, so a failed read keeps the
				// previous thread.
				MessageBox.Show(
					 Properties.Resources.MSG_WARN_FILE
					+ "\r\n"
					+ e1.Message
					, Properties.Resources.PRODUCT_NAME
				);
				return;
			}
			finally
			{
				// ろくにクリーンアップもしない間に abort しないで下さい
				if(sr != null) sr.Close();
				if(fs != null) fs.Close();
			}

			// 内容確認 ...
			if(dat != null && dat.Length > 0)
				showDat(true);	// 文字列解析して HTML を作る
			else
				MessageBox.Show(
					Properties.Resources.MSG_WARN_BROKENDAT
					, Properties.Resources.PRODUCT_NAME
				);
		}

		// datの内容をローカルに保存する
		private void cmSaveDat_Click(object sender, System.EventArgs e)
		{
			/*
			 * 内容確認 ...
			 */
			if(dat == null || dat.Length < 1) {
				MessageBox.Show(
					Properties.Resources.MSG_WARN_NODAT
					, Properties.Resources.PRODUCT_NAME
				);
				return;
			}

			/*
			 * Save As ...
			 */
			saveFileDialog1.Filter = "datファイル (*.dat)|*.dat";
			// The shared dialog is preset with the loaded dat name here; the HTML export clears it
			// again.
			saveFileDialog1.FileName = this.filenm;
			saveFileDialog1.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
			if(saveFileDialog1.ShowDialog() != System.Windows.Forms.DialogResult.OK)
				return;

			/*
			 * 指定したファイルへ書き出し
			 */
			FileStream fs = null;
			try
			{
				// FileMode.Create overwrites an existing file; the text is written back with LF
				// line endings.
				fs = new FileStream(saveFileDialog1.FileName, FileMode.Create);
				byte[] b = Encoding.Default.GetBytes(dat);
				fs.Write(b, 0, b.Length);
				MessageBox.Show(
					Properties.Resources.MSG_DONE
					, Properties.Resources.PRODUCT_NAME
				);
			}
			catch(Exception e1)
			{
				MessageBox.Show(
					Properties.Resources.MSG_WARN_FILE
					+ "\r\n"
					+ e1.Message
					, Properties.Resources.PRODUCT_NAME
					);
			}
			finally
			{
				if(fs != null)
					fs.Close();		// クリーンアップして逃げましょう

			}
		}

		// ファイルに作ったHTMLを出力する
		private void cmSaveHTML_Click(object sender, System.EventArgs e)
		{
			/*
			 * 内容確認 ...
			 */
			if(dat == null || dat.Length < 1) {
				MessageBox.Show(
					Properties.Resources.MSG_WARN_NODAT
					, Properties.Resources.PRODUCT_NAME
					);
				return;
			}

			/*
			 * Save As ...
			 */
			saveFileDialog1.FileName = "";
			saveFileDialog1.Filter = "HTMLファイル (*.html)|*.html";
			saveFileDialog1.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
			if(saveFileDialog1.ShowDialog() != System.Windows.Forms.DialogResult.OK)
				return;

			/*
			 * 指定したファイルへ複製する
			 */
			File.Copy(tempHtmlPath, saveFileDialog1.FileName, true);
		}

		// アプリの終了
		private void cmExit_Click(object sender, System.EventArgs e)
		{
			Close();
		}

		// 書き込み済みのHTMLを再読込させる
		private void showDat(bool bParse)
		{
			showDat(bParse, null);
		}

		// 書き込み済みのHTMLを再読込させる
		private void showDat(bool bParse, string sAnc)
		{
			// 既存の一時ファイルを削除して…
			if(tempHtmlPath != null)
				File.Delete(tempHtmlPath);

			// 再生成する
			String s = Path.GetTempFileName();
			File.Move(s, s + ".html");
			tempHtmlPath = s + ".html";

			/*
			 * datの解析を行う？
			 */
			if(bParse) {

				// 文字列をパース
				parseDat();

				// コンボボックスに登録
				this.toolStripComboBox1.Items.Clear();
				for(int i = 0; i < alIdTmp.Count; i++) {
					toolStripComboBox1.Items.Add(alIdTmp[i]);
				}

				// 各種表示
				this.Text = "スレッド名： 「" + curTitle + "」";
				statusLabel1.Text = Properties.Resources.AA3
									+ "　DATファイル(" + filenm + ")を開きました";
			}

			// HTMLへ変換
			makeHtml();

			// only once ...
			b1st = true;

			// put "view" menu enabled...
			this.cmViewType.Enabled = true;

			// かつ読み込む
			webBrowser1.Navigate("file://" + tempHtmlPath + (sAnc!=null?("#"+sAnc):""));
			// Navigate returns before loading, so this may still focus the previous document.
			if(webBrowser1.Document != null)
				webBrowser1.Document.Focus();
		}

		// datの内容をHTML化して一時ファイルに書き出す
		private void makeHtml()
		{
			// Writes the page in three parts: a header with the hover script, the posts for the
			// current view style, and a footer. Each post div gets id "t"+resnum as the hover
			// source and a number link named "n"+resnum as the jump target. Both the number link
			// and the ID span carry id "idlk" so the double-click handlers can find them; the ID
			// span also holds the ID in its rid attribute.
			FileStream fs = null;
			try
			{
				// 書き込むべき一時ファイルを開く
				fs = new FileStream(tempHtmlPath, FileMode.Open);
				Encoding enc = Encoding.Default;
				byte[] b;

				// 最低限ののヘッダを用意し
				b = enc.GetBytes(
					"<html>"
					+ "<head><script>"
					+ "var ar = new Array(); var mp = new Object();"
					+ "function hovtxt(showid) {"
					+		"var o = document.body.all(showid);"
					+		"if(o==null || o==void(0) || mp[showid]!=null) return;"
					+		"var d = document.createElement(\"div\");var ds = d.style;"
					+		"d.innerHTML = o.innerHTML;"
					+		"ds.fontSize = 12; ds.color = \"black\";"
					+		"ds.position = \"absolute\";"
					+		"ds.backgroundColor = \"#FFFFFF\";"
					+		"ds.border = \"1px solid black\";ds.padding = 4;"
					+		"ds.left = document.body.scrollLeft + event.clientX + 24;"
					+		"ds.top = document.body.scrollTop + event.clientY - 24;"
					+		"ds.visibility = \"visible\";"
					+		"document.body.insertBefore(d,null);"
					+		"ar[ar.length] = d; mp[showid] = 1;"
					+ "}"
					+ "function clrtxt() {"
					+		"for(var i=0;i<ar.length;i++) {"
					+			"if(ar[i]!=null && ar[i]!=void(0)) document.body.removeChild(ar[i]);"
					+		"}"
					+		"ar = new Array(); mp = new Object();"
					+ "}"
					+ "</script></head><body style=\"background-color:#EFEFEF;font-size:16px\" onclick=\"clrtxt()\">"
					+ "<span style=\"font-weight:bolder;font-size:16px;\">" + curTitle + "</span>"
					+ "&nbsp;(総レス数："+alLinesTmp.Count+"件)"
					+ "&nbsp;<a href=\"#__end__\" title=\"一番下へ\">▼</a>"
					+ "<p>");

				fs.Write(b, 0, b.Length);

				// In the ID tree, posts are grouped under a header for each ID in first-appearance
				// order and indented below it.
				if(viewStyle == VIEW_ID_TREE) {
					// 特定IDに絞り込むかどうかチェック
					String sId = toolStripComboBox1.Text.Trim();
					// A non-blank combo text limits the tree to that exact ID. When filtered, post
					// bodies are written without anchor links.
					bool b1id = sId != null && sId.Length > 0;
					for(int i = 0; i < alIdTmp.Count; i++) {
						// たまにスレに書き込まず IDタグを投げている人がいるので
						String anId = (String)alIdTmp[i];
						if(b1id && !anId.Equals(sId))
							continue;

						// 絞込み処理
						b = enc.GetBytes(
							"<span id=\"idlk\" rid=\"" + anId + "\""
							+ " style=\"font-weight:bolder;font-size:16px;\""
							+ " title=\"ID:" + anId + " さんのレス回数"
							+ "は " + tmIdPointTmp.CountOf(anId) + "回です\">"
							+ "ID:" + anId + " さんのレス</span>"
							+ "<div style=\"padding-left:32px\">");
						fs.Write(b, 0, b.Length);

						ArrayList linPoints = tmIdPointTmp[anId];
						OneRes r;
						for(int j = 0; j < linPoints.Count; j++) {
							int linPoint = (int)linPoints[j];
							r = (OneRes)alLinesTmp[linPoint];

							// メール欄
							bool hasMail = r.mail != null && r.mail.Length > 0;

							// 行のかたまり
							b = enc.GetBytes(
								"<div id=\"t" + r.resnum + "\">"
								+ "<a id=\"idlk\" name=\"n" + r.resnum
								+ "\">" + r.resnum + "</a>"
								+ ":&nbsp;名前:"
								+ (hasMail ? ("<a href=\"javascript:alert('"
											+ "メール欄：" + r.mail + "')\""
											+ " title=\"" + r.mail + "\">") : "")
								+ "<b style=\"color:#218A21\">" + r.name   + "</b>"
								+ (hasMail ? "</a>" : "")
								+ "&nbsp;投稿日：" + r.date + "<br>"
								+ (b1id ? r.text : makeAncs(makeAncs(r.text,"&gt;&gt;"),"＞＞"))
								+ "</div>"
								+ "<p>");

							// writes...
							fs.Write(b, 0, b.Length);
						}
						b = enc.GetBytes("</div>" + "<p>");
						fs.Write(b, 0, b.Length);
					}
				} else if(viewStyle == VIEW_ONLY_LINK) {
					for(int i = 0; i < alLinesTmp.Count; i++) {
						OneRes r = (OneRes)alLinesTmp[i];
						if(r.alUrls != null && r.alUrls.Count >= 1) {
							StringBuilder sb = new StringBuilder();
							for(int j = 0; j < r.alUrls.Count; j++)
								sb.Append("<a href=\"")
								.Append(r.alUrls[j])
								.Append("\">")
								.Append(r.alUrls[j])
								.Append("</a>")
								.Append("<br>");

							// メール欄
							bool hasMail = r.mail != null && r.mail.Length > 0;

							// 行のかたまり
							b = enc.GetBytes(
								"<div id=\"t" + r.resnum + "\">"
								+ "<a id=\"idlk\" name=\"n" + r.resnum
								+ "\">" + r.resnum + "</a>"
								+ ":&nbsp;名前:"
								+ (hasMail ? ("<a href=\"javascript:alert('"
											+ "メール欄：" + r.mail + "')\""
											+ " title=\"" + r.mail + "\">") : "")
								+ "<b style=\"color:#218A21\">" + r.name   + "</b>"
								+ (hasMail ? "</a>" : "")
								+ "&nbsp;投稿日：" + r.date
								+ "&nbsp;ID:<span id=\"idlk\" rid=\"" + r.id
								+ "\" title=\"ID:" + r.id + " さんのレス回数"
								+ "は " + tmIdPointTmp.CountOf(r.id)
								+ "回です\">" + r.id + "</span><br>" + sb.ToString()
								+ "</div>"
								+ "<p>");

							// writes...
							fs.Write(b, 0, b.Length);
						}
					}
				} else {
					// The 2ch view and VIEW_HAS_LINK share this loop; VIEW_HAS_LINK drops posts
					// without URLs. Both half-width and full-width anchors are turned into links.
					for(int i = 0; i < alLinesTmp.Count; i++) {
						OneRes r = (OneRes)alLinesTmp[i];
						if(viewStyle == VIEW_HAS_LINK)
							if(r.alUrls == null || r.alUrls.Count < 1)
								continue;

						// メール欄
						bool hasMail = r.mail != null && r.mail.Length > 0;

						// 行のかたまり
						b = enc.GetBytes(
							"<div id=\"t" + r.resnum + "\">"
							+ "<a id=\"idlk\" name=\"n" + r.resnum
							+ "\">" + r.resnum + "</a>"
							+ ":&nbsp;名前:"
							+ (hasMail ? ("<a href=\"javascript:alert('"
										+ "メール欄：" + r.mail + "')\""
										+ " title=\"" + r.mail + "\">") : "")
							+ "<b style=\"color:#218A21\">" + r.name   + "</b>"
							+ (hasMail ? "</a>" : "")
							+ "&nbsp;投稿日：" + r.date
							+ "&nbsp;ID:<span id=\"idlk\" rid=\"" + r.id
							+ "\" title=\"ID:" + r.id + " さんのレス回数"
							+ "は " + tmIdPointTmp.CountOf(r.id)
							+ "回です\">" + r.id + "</span><br>" + makeAncs(makeAncs(r.text,"&gt;&gt;"),"＞＞")
							+ "</div>"
							+ "<p>");

						// writes...
						fs.Write(b, 0, b.Length);
					}
				}

				// 最後に自作自演コードを付けて終了...
				b = Encoding.Default.GetBytes(
					"<br><br>"
					+ "<div style=\"font-size:10px;text-align:right\"><a name=\"__end__\">"
					+ Properties.Resources.DIALOG_NAME_1 + "</a></div>"
					+ "</body></html>"
				);
				// The footer anchor named __end__ is the target of the ▼ link in the header.
				fs.Write(b, 0, b.Length);
			}
			catch(IOException e)
			{
				// An IO error is only traced, so the browser shows whatever part of the file was
				// written.
				System.Diagnostics.Trace.WriteLine(e.Message);
			}
			finally
			{
				if(fs != null)
					fs.Close();
			}
		}

		/*
		 * アンカーにリンクを貼る
		 */
		private string makeAncs(string ns, string anc)
		{
			// Replaces each anc marker followed by ASCII digits with a link to that post. For
			// example, ns="see &gt;&gt;12 ok" gives h=4 and num=12, then outputs "see ", a link to
			// #n12 that calls hovtxt('t12'), and " ok". Full-width markers are shown as "&gt;&gt;"
			// in the link text.
			StringBuilder sb = new StringBuilder();
			int i = 0;
			int h = i;

			while((h = ns.IndexOf(anc, i)) >= 0) {
				sb.Append(ns.Substring(i, h - i));
				int ii = h + anc.Length;

				// アンカーに指定された番号を取得
				int num = 0;
				// Only '0'–'9' count, so full-width digits end the number.
				while(ns.Length > ii && (ns[ii] >= '0' && ns[ii] <= '9')) {
					num *= 10;
					num += int.Parse("" + ns[ii]);
					ii++;
				}

				i = ii;

				// 番号のないアンカーは文字のまま残す
				if(ii == h + anc.Length) {
					sb.Append(anc);
					continue;
				}
				sb.Append("<a href=\"#n").Append(num).Append("\""
					+ " onmouseover=\"hovtxt('t" + num + "')\">&gt;&gt;")
					.Append(num)
					.Append("</a>");

			}
			sb.Append(ns.Substring(i));
			return sb.ToString();
		}

		/*
		 * 受け取った文字列を解析して解析用のバッファに格納する
		 */
		private void parseDat()
		{
			/*
			 * リセット
			 */
			if(alLinesTmp == null) {
				// The buffers are made on the first parse and cleared on later ones, so each parse
				// starts empty.
				alLinesTmp = new ArrayList();
				alIdTmp = new ArrayList();
				tmIdPointTmp = new TreeMap();
			} else {
				alLinesTmp.Clear();
				alIdTmp.Clear();
				tmIdPointTmp.Clear();
			}

			/*
			 * utils...
			 */
			int i = 0;	// from
			int j = i;	// next
			int num = 0;

			// Only LF-terminated lines are read, and each becomes one OneRes. num counts every
			// line, so resnum equals the line position plus one.
			while((j = dat.IndexOf(LF, i)) >= 0) {
				OneRes r = new OneRes();

				// get a line including "idtag"
				string line = dat.Substring(i, j - i);
				// The fields are name, mail, date with ID, body and, on the first line only,
				// title; for example "n<>m<>X ID:abc<>body<>T" gives id "abc", date "X" and title
				// "T".
				string[] l = line.Split(new String[]{"<>"}, StringSplitOptions.None);

				// 何かそれっぽくない行があったら残りはデータ以外
				if(l.Length < 4) {
					// A line with fewer than four fields keeps its raw text under UNKNOWN_ID and
					// gets no resnum, name or date, so in the ID tree these lines are grouped
					// under that one ID.
					r.id = Properties.Resources.UNKNOWN_ID;
					r.text = dat.Substring(i, j - i);
				} else {
					// >>1 がスレタイかな
					if(num < 1 && (l.Length > 4)) {
						curTitle = l[4];
					}

					// make res struct ...
					r.resnum = (num + 1);
					r.name = l[0].Trim();
					r.mail = l[1].Trim();
					// Existing anchor tags are stripped before URLs are wrapped, so links are not
					// nested.
					r.text = makeURL(ref r, removeATags(l[3]));

					// IDの取得
					int k = l[2].LastIndexOf("ID:");
					if(k >= 0) {
						r.date = l[2].Substring(0, k).Trim();
						r.id = l[2].Substring(k + 3).Trim();
					} else {
						r.id = Properties.Resources.UNKNOWN_ID;
					}
				}

				// Count before Add is the index the new post gets.
				tmIdPointTmp.Add(r.id, alLinesTmp.Count);
				alLinesTmp.Add(r);
				if(!alIdTmp.Contains(r.id))
					alIdTmp.Add(r.id);

				// next...
				i = j + 1;
				num++;
			}
		}

		/// <summary>
		/// Keeps only the inner text of each "&lt;a" … "&lt;/a&gt;", so "x&lt;a
		/// href=y&gt;z&lt;/a&gt;w" gives "xzw". With no closing "&gt;", the text from "&lt;a" on is
		/// dropped. With "&gt;" but no "&lt;/a&gt;", the rest after "&gt;" is kept and scanning
		/// stops.
		/// </summary>
		private string removeATags(string s)
		{
			StringBuilder sb = new StringBuilder();
			int i = 0;
			int h = 0;
			bool bAppendRest = true;

			while((h = s.IndexOf("<a", i)) >= 0) {
				sb.Append(s.Substring(i, h - i));
				int j = s.IndexOf(">", h);
				if(j < 0) {
					bAppendRest = false;
					break;
				}

				int k = s.IndexOf("</a>", j);
				if(k < 0) {
					i = j + 1;
					break;
				}
				sb.Append(s.Substring(j + 1, k - j - 1));
				i = k + 4;
			}

			if(bAppendRest)
			sb.Append(s.Substring(i));
			return sb.ToString();
		}

		private string makeURL(ref OneRes r, string s)
		{
			StringBuilder sb = new StringBuilder();
			int i = 0;
			int j;

			while((j = s.IndexOf("ttp://", i)) >= 0) {
				int l = 6;
				if(j > 0 && (s[j - 1] == 'h' || s[j - 1] == 'H')) {
					j--;
					l++;
				}
				sb.Append(s.Substring(i, j - i));

				StringBuilder sburl = new StringBuilder();
				int k = j + l;
				while(s.Length > k && (s[k] > 0x20 && s[k] <= 0x7E)) {
					sburl.Append(s[k]);
					k++;
				}
				i = k;

				if(r.alUrls == null)
					r.alUrls = new ArrayList();
				r.alUrls.Add("http://" + sburl.ToString());

				sb.Append("<a href=\"http://")
				  .Append(sburl.ToString())
				  .Append("\" target=\"_blank\">")
				  .Append(s.Substring(j, k - j))
				  .Append("</a>");
			}
			sb.Append(s.Substring(i));
			return sb.ToString();
		}

		private string getFileNameOnly(string s)
		{
			// For "C:\d\x.dat" this returns "x.dat".
			int i = s.LastIndexOf("\\");
			if(i < 0) {
				return s;
			}
			return s.Substring(i + 1);
		}

		private void cm2chStyle_Click(object sender, System.EventArgs e)
		{
			flagsCtrl(VIEW_2CH);
			showDat(false);
		}

		private void cmIdTreeStyle_Click(object sender, System.EventArgs e)
		{
			flagsCtrl(VIEW_ID_TREE);
			showDat(false);
		}

		private void cmHasLink_Click(object sender, System.EventArgs e)
		{
			flagsCtrl(VIEW_HAS_LINK);
			showDat(false);
		}

		private void cmOnlyLinks_Click(object sender, System.EventArgs e)
		{
			flagsCtrl(VIEW_ONLY_LINK);
			showDat(false);
		}

		private void flagsCtrl(int type)
		{
			// Acts like radio items: exactly one view menu entry is checked, and the filter
			// widgets show only in the ID tree.
			viewStyle = type;
			cm2chStyle.Checked = (type == VIEW_2CH);
			cmIdTreeStyle.Checked = (type == VIEW_ID_TREE);
			cmHasLink.Checked = (type == VIEW_HAS_LINK);
			cmOnlyLinks.Checked = (type == VIEW_ONLY_LINK);
			toolStripComboBox1.Visible = (type == VIEW_ID_TREE);
			toolStripTextBox1.Visible = (type == VIEW_ID_TREE);
		}

		private void toolStripComboBox1_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			// Choosing an ID from the list re-renders with that filter; typed text applies only on
			// Enter.
			showDat(false);
		}

		private void toolStripComboBox1_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
		{
			switch(e.KeyCode | e.Modifiers) {

				// Return -> コンボボックスデータの更新
				case System.Windows.Forms.Keys.Return:
					showDat(false);
					break;
				default:
					break;
			}
		}

		private void menuStrip1_DoubleClick(object sender, System.EventArgs e)
		{
			// Clears the ID filter and re-renders, so the ID tree shows every ID again.
			if(dat != null && dat.Length >= 1) {
				toolStripComboBox1.Text = "";
				showDat(false);
			}
		}

		private void webBrowser1_ProgressChanged(object sender, WebBrowserProgressChangedEventArgs e)
		{
			// Waits until the document has fully loaded so Document.All holds every element. An
			// element id can repeat in HTML, so every "idlk" element is found.
			if( b1st
			&& e.CurrentProgress > 0
			&& e.CurrentProgress >= e.MaximumProgress
			&& webBrowser1.ReadyState == WebBrowserReadyState.Complete
			) {
				HtmlElementCollection ec = webBrowser1.Document.All;
				for(int i = 0; i < ec.Count; i++) {
					if("idlk".Equals(ec[i].Id)) {
						ec[i].DoubleClick += new HtmlElementEventHandler(this.idlk_DoubleClick);
					}
				}
				b1st = false;
			}
		}

		private void idlk_DoubleClick(object sender, HtmlElementEventArgs e)
		{
			if(sender.GetType() != typeof(HtmlElement))
				return;

			String sIdLink = ((HtmlElement)sender).GetAttribute("rid");
			String sHref = ((HtmlElement)sender).GetAttribute("name");

			// rid is checked first: double-clicking an ID opens the ID tree filtered to that ID. A
			// post number has only a name, and double-clicking it returns to the 2ch view scrolled
			// to that post.
			if(sIdLink != null && sIdLink.Length > 0) {
				toolStripComboBox1.Text = sIdLink.Trim();
				flagsCtrl(VIEW_ID_TREE);
				showDat(false);
			} else if(sHref != null && sHref.Length > 0) {
				flagsCtrl(VIEW_2CH);
				showDat(false, sHref);
			}
		}
	}
}
