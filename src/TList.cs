using System.Collections.Generic;

namespace OBRAZOServices {
    // A list that the caller's thread and PanaPLC's worker thread use at once: every member
    // takes one lock, and foreach walks a copy taken under that lock.
    public class TList<T> {
        private List<T> mList = new List<T>();

        public int Count {
            get {
                lock (mList) {
                    return mList.Count;
                }
            }
        }

        public T this[int index] {
            get {
                lock (mList) {
                    return mList[index];
                }
            }
        }

        public void Add(T item) {
            lock (mList) {
                mList.Add(item);
            }
        }

        public void Clear() {
            lock (mList) {
                mList.Clear();
            }
        }

        public void RemoveAt(int index) {
            lock (mList) {
                mList.RemoveAt(index);
            }
        }

        public IEnumerator<T> GetEnumerator() {
            lock (mList) {
                return new List<T>(mList).GetEnumerator();
            }
        }
    }
}
