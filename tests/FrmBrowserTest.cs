/*
 * Drives the browser form from dat text to rendered HTML. Open hands a dat string to setDat and
 * shows the form, which writes the page to a temporary file whose path is read by reflection from
 * the private tempHtmlPath field. Page reads that file back, and Click presses an item of the
 * second menu's dropdown and then rereads the page, so every assertion checks HTML text rather
 * than the browser control. The first test covers rendering, closing with Escape and an empty dat;
 * the second walks the view modes and the ID filter.
 */
using System;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace TwoChDatGet.Tests
{
	public class FrmBrowserTest
	{
		/// <summary>
		/// Fields are split by "&lt;&gt;", and the first line carries the thread title as its fifth
		/// field. ID AAAA posts twice. One link lacks its leading "h", one anchor points at
		/// read.cgi, and the last line has no separators.
		/// </summary>
		const string DAT =
			"名無しさん<>sage<>2026/12/01(火) 10:00:00 ID:AAAA<> 最初のレス <>テストスレ\n"
			+ "名無しさん<><>2026/12/01(火) 10:01:00 ID:BBBB<> &gt;&gt;1 見て http://example.com/a と ttp://example.org/b <>\n"
			+ "名無しさん<><>2026/12/01(火) 10:02:00 ID:AAAA<> <a href=\"../test/read.cgi/x/1\" target=\"_blank\">&gt;&gt;1</a> どうも <>\n"
			+ "壊れた行\n";

		// setDat で渡された dat を Load で表示させる
		static FrmBrowser Open(string dat)
		{
			FrmBrowser f = new FrmBrowser();
			f.setDat(dat, "test.dat");
			f.Show();
			return f;
		}

		static string TempPath(FrmBrowser f)
		{
			return (string)typeof(FrmBrowser)
				.GetField("tempHtmlPath", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f);
		}

		static string Page(FrmBrowser f)
		{
			return File.ReadAllText(TempPath(f), Encoding.Default);
		}

		// 表示メニューの項目をクリック
		static string Click(FrmBrowser f, int item)
		{
			((ToolStripMenuItem)f.MainMenuStrip.Items[1]).DropDownItems[item].PerformClick();
			return Page(f);
		}

		[Fact]
		public void ShowsDatHandedInOnLoad()
		{
			FrmBrowser f = Open(DAT);
			string page = Page(f);
			string unknownId = new ResourceManager("TwoChDatGet.Properties.Resources", typeof(FrmBrowser).Assembly)
				.GetString("UNKNOWN_ID");

			Assert.Contains("テストスレ", f.Text);
			// The total of 4 counts the line without separators as a response.
			Assert.Contains(">テストスレ</span>&nbsp;(総レス数：4件)", page);
			Assert.Contains("<a href=\"javascript:alert('メール欄：sage')\" title=\"sage\"><b style=\"color:#218A21\">名無しさん</b></a>", page);
			Assert.Contains("title=\"ID:AAAA さんのレス回数は 2回です\">AAAA</span>", page);
			Assert.Contains("<a href=\"#n1\" onmouseover=\"hovtxt('t1')\">&gt;&gt;1</a> 見て", page);
			Assert.Contains("<a href=\"http://example.com/a\" target=\"_blank\">http://example.com/a</a>", page);
			// The href gains the missing "h", but the visible text keeps the link as written.
			Assert.Contains("<a href=\"http://example.org/b\" target=\"_blank\">ttp://example.org/b</a>", page);
			Assert.Contains("<br> <a href=\"#n1\" onmouseover=\"hovtxt('t1')\">&gt;&gt;1</a> どうも", page);
			// Read.cgi anchors are expected to be rewritten into the in-page #n1 form checked just
			// above.
			Assert.DoesNotContain("read.cgi", page);
			// A line without an ID is expected to be tagged with the UNKNOWN_ID resource string.
			Assert.Contains("rid=\"" + unknownId + "\"", page);
			Assert.Contains("壊れた行", page);

			// ブラウザ部分で Esc を押すとフォームが閉じ、一時ファイルが消える
			string path = TempPath(f);
			Control browser = f.Controls["webBrowser1"];
			// 0x100 is the Windows WM_KEYDOWN message, sent straight to the browser control's key
			// handling.
			object[] args = { Message.Create(browser.Handle, 0x100, (IntPtr)Keys.Escape, IntPtr.Zero) };
			typeof(Control).GetMethod("ProcessKeyMessage", BindingFlags.NonPublic | BindingFlags.Instance)
				.Invoke(browser, args);
			Assert.True(f.IsDisposed);
			Assert.False(File.Exists(path));

			// 空の dat は何も表示しない
			f = Open("");
			// An empty dat writes no file and leaves the view menu disabled.
			Assert.Null(TempPath(f));
			Assert.False(f.MainMenuStrip.Items[1].Enabled);
			f.Close();
		}

		[Fact]
		public void ViewMenuAndIdFilter()
		{
			FrmBrowser f = Open(DAT);

			// IDツリー: IDごとにレスをまとめる
			string page = Click(f, 1);
			int a = page.IndexOf("ID:AAAA さんのレス</span>");
			int b = page.IndexOf("ID:BBBB さんのレス</span>");
			// In the ID tree the AAAA group comes first and holds response 3, ahead of the BBBB
			// group.
			Assert.True(a >= 0 && a < page.IndexOf("id=\"t3\"") && page.IndexOf("id=\"t3\"") < b);

			// IDで絞込み: そのIDのレスだけで、アンカーは文字のまま
			ToolStripComboBox cb = (ToolStripComboBox)f.MainMenuStrip.Items[3];
			// Changing the selection rerenders the page without any menu click.
			cb.SelectedItem = "AAAA";
			page = Page(f);
			Assert.Contains("id=\"t3\"", page);
			Assert.DoesNotContain("id=\"t2\"", page);
			Assert.Contains("<br> &gt;&gt;1 どうも", page);

			// メニューバーのダブルクリックで絞込みを解除
			typeof(Control).GetMethod("OnDoubleClick", BindingFlags.NonPublic | BindingFlags.Instance)
				.Invoke(f.MainMenuStrip, new object[] { EventArgs.Empty });
			// After the filter is cleared, the ID tree view comes back with every ID group.
			Assert.Contains("ID:BBBB さんのレス</span>", Page(f));

			// 外部リンクを含むレスのみ
			page = Click(f, 2);
			Assert.Contains("id=\"t2\"", page);
			Assert.DoesNotContain("id=\"t1\"", page);

			// リンクのみ
			page = Click(f, 3);
			// The link-only view drops body text and target attributes and writes the repaired
			// "http" form.
			Assert.Contains("<a href=\"http://example.org/b\">http://example.org/b</a><br>", page);
			Assert.DoesNotContain("見て", page);

			// 2chスタイルに戻す
			page = Click(f, 0);
			Assert.Contains("id=\"t1\"", page);
			Assert.Contains("id=\"t3\"", page);
			f.Close();
		}
	}
}
