using System;
using System.Windows.Forms;

namespace TwoChDatGet
{
	static class Program
	{
		/// <summary>
		/// アプリケーションのメイン エントリ ポイントです。
		/// </summary>
		[STAThread]
		static void Main()
		{
			Application.Run(new FrmBrowser());
		}
	}
}
