/*
 * These tests pin down TreeMap as a map from each string key to a list of values. Add appends to
 * the key's list in insertion order, and the indexer and CountOf read that list. Lookups of
 * missing keys, values and indexes give null, false or zero.
 */
using System;
using System.Collections;
using Xunit;

// フォームを2つのスレッドで同時に作ると Mono が落ちるので並列実行しない
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TwoChDatGet.Tests
{
	public class TreeMapTest
	{
		// FrmBrowser が頼るキーごとのまとめ方
		[Fact]
		public void AddGroupsValuesUnderTheirKey()
		{
			TreeMap tm = new TreeMap();
			tm.Add("AAAA", 0);
			tm.Add("BBBB", 1);
			tm.Add("AAAA", 2);

			Assert.Equal(new object[] { 0, 2 }, tm["AAAA"].ToArray());
			Assert.Equal(2, tm.CountOf("AAAA"));
			Assert.Equal(1, tm.CountOf("BBBB"));

			tm.Clear();
			Assert.False(tm.ContainsKey("AAAA"));
			Assert.Equal(0, tm.CountOf("AAAA"));
		}

		// 境界の決まりごと
		[Fact]
		public void EdgeRules()
		{
			TreeMap tm = new TreeMap();
			tm.Add("a", 1);
			tm.Add("a", 2);
			tm.Add("b", 3);

			Assert.Null(tm.Get("x", 0));
			// Index 2 is past the end of the two values under "a", so the result is null, not an
			// exception.
			Assert.Null(tm.Get("a", 2));
			Assert.Equal(2, tm.Get("a", 1));

			// Contains searches values and returns the key that holds the value.
			Assert.Equal("b", tm.Contains(3));
			Assert.Null(tm.Contains(9));
			Assert.True(tm.ContainsOf("b", 3));
			Assert.False(tm.ContainsOf("b", 1));
			Assert.False(tm.ContainsOf("x", 1));

			// Count の大きさの配列に CopyTo がすべての値を書き込める
			ICollection c = tm;
			// Count sums the values under all keys, here 3.
			object[] all = new object[c.Count];
			c.CopyTo(all, 0);
			Array.Sort(all);
			Assert.Equal(new object[] { 1, 2, 3 }, all);

			// ClearOf empties one key's list but keeps the key.
			tm.ClearOf("a");
			Assert.True(tm.ContainsKey("a"));
			Assert.Equal(0, tm.CountOf("a"));
		}
	}
}
