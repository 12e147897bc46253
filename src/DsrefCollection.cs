/*
 * Ordered list of Dsref entries plus one server URL shared by all of them, which RenderTaskPanes
 * passes along with each entry it lists.
 */
using System.Collections;
using System.Collections.Generic;

namespace GarneRa
{
    public class DsrefCollection : IEnumerable<Dsref>
    {
        List<Dsref> myList;

        string _Url;

        // ctor
        public DsrefCollection()
        {
            myList = new List<Dsref>();
        }

        // interface

        public void Add(string handle, Dsref dsref)
        {
            // Entries are appended in call order and duplicates are kept; only the Dsref itself is
            // stored.
            myList.Add(dsref);
        }

        public int Count { get { return myList.Count; } }

        public string Url
        {
            get { return _Url; }
            set { _Url = value; }
        }

        public Dsref this[int index]
        {
            get { return myList[index]; }
        }

        // ---- IEnumerator ----

        public IEnumerator<Dsref> GetEnumerator()
        {
            // The iterator walks the live list, so adding entries during enumeration makes List
            // throw.
            foreach (Dsref i in myList)
                yield return i;
        }

        /// <summary>
        /// The non-generic enumerator delegates to the generic iterator.
        /// </summary>
        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
       
    }

}
