using System;
using System.Collections;

namespace TwoChDatGet
{
	/// <summary>
	/// datの1レス分
	/// </summary>
	public struct OneRes
	{
		public int resnum;		// レス番号
		public string name;		// 名前
		public string mail;		// メール欄
		public string date;		// 投稿日
		public string id;		// ID
		public string text;		// 本文
		public ArrayList alUrls;	// 本文中の外部リンク
	}
}
