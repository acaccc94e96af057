/*
 * Maps each key to an ArrayList of its values, so one key can hold many values in the order added,
 * kept in a Hashtable with no key order. Add creates a key's list on first use, while Get, CountOf
 * and ContainsOf answer missing keys with null, 0 or false. As an ICollection it counts and copies
 * values but enumerates keys.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace TwoChDatGet {
	public class TreeMap : ICollection {
		private Hashtable ht = new Hashtable();
		public TreeMap() {
		}

		public void Add(Object key, Object value) {
			// The Hashtable indexer gives null for a missing key, so a new list is started here.
			ArrayList oldList = (ArrayList) ht[key];
			if (oldList == null) oldList = new ArrayList();
			oldList.Add(value);
			if (ht.ContainsKey(key)) {
				ht[key] = oldList;
				return;
			}
			ht.Add(key, oldList);
		}
		public Object Get(Object key, int index) {
			ArrayList gotList = (ArrayList)ht[key];
			// An index past the end, such as 2 on a two-value list, returns null instead of
			// throwing.
			if (gotList==null || gotList.Count<=index)  return null;
			return gotList[index] ;
		}
		public ICollection getAllKeys() {
			return ht.Keys ;
		}
		public ArrayList this[Object key] {
			get {
				return (ArrayList) ht[key];
			}
		}
		public void Clear() {
			ht.Clear();
		}
		public bool ContainsKey(Object key) {
			return ht.ContainsKey(key);
		}
		/// <summary>
		/// Returns the first key, in Hashtable order, whose list holds the value, or null if none
		/// does.
		/// </summary>
		public Object Contains(Object value) {
			foreach (Object key in ht.Keys) {
				if (((ArrayList)ht[key]).Contains(value))
					return key;
			}
			return null;
		}
		public int CountOf(Object key) {
			ArrayList list = (ArrayList)ht[key];
			if (list == null) return 0;
			return list.Count;
		}
		public bool ContainsOf(Object key,Object value) {
			ArrayList list = (ArrayList)ht[key];
			if (list == null) return false;
			return list.Contains(value);

		}
		/// <summary>
		/// Empties the list but keeps the key, so ContainsKey stays true and CountOf returns 0.
		/// </summary>
		public void ClearOf(Object key) {
			ArrayList list = (ArrayList)ht[key];
			if (list == null) return ;
			list.Clear();
			ht[key] = list;
		}

		void ICollection.CopyTo(Array array, int index) {
			foreach (Object key in ht.Keys) {
				ArrayList list = (ArrayList)ht[key];
				// Each list is written after the previous one, so lists of 2 and 3 values fill
				// slots index through index+4.
				list.ToArray(typeof(Object)).CopyTo(array, index);
				index += list.Count;
			}
		}

		/// <summary>
		/// Counts the values of every key, as many as CopyTo writes.
		/// </summary>
		int ICollection.Count {
			get {
				int count = 0;
				foreach (ArrayList list in ht.Values)
					count += list.Count;
				return count;
			}
		}

		bool ICollection.IsSynchronized {
			get {
				return false;
			}
		}

		object ICollection.SyncRoot {
			get {
				return null;
			}
		}

		/// <summary>
		/// Yields keys, whereas Count and CopyTo deal in values.
		/// </summary>
		IEnumerator IEnumerable.GetEnumerator() {
			return ht.Keys.GetEnumerator();
		}
	}
}
