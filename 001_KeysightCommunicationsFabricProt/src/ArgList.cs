/*
 * ArgList keeps an ordered list of arbitrary values, passing the generic and non-generic list
 * members straight to a private List<object>. On top of the list it keeps two counters, references
 * and read-only holds. Each counter pushes its increments and decrements down to any element that
 * supports the same counting, so nested lists and maps follow the outer one. Typed getters read an
 * index with a fallback value and convert it through CFConvert. DeepClone copies nested ArgMap and
 * ArgList trees recursively while tracking the index path, and serialization stores the inner list
 * under one key that the protected constructor reads back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Versioning;
using System.Threading;
using System.ComponentModel;

namespace Keysight.CommunicationsFabric.Protocol
{
    // This is a version of List<object> that knows how to use reference counting.
    // It wraps List<object> with a bunch of forwarding methods. The second overload of the
    // constructor creates the underlying list with the specified size, avoiding the need for
    // successive reallocations that might take place if that list were allowed to grow using
    // normal List<object> mechanisms.
    [Serializable]
    public class ArgList : IList<object>, System.Collections.IList, ISerializable, IReferenceCounted, IReadOnly
    {
        /// <summary>
        /// Gives the inner list as a non-generic IList, so the explicit IList and ICollection
        /// members can use its int-returning Add and Array-based CopyTo.
        /// </summary>
        private System.Collections.IList List
        {
            get { return _list; }
        }

        public ArgList()
        {
            this._list = new List<object>();
        }

        public ArgList(int count)
        {
	        this._list = new List<object>(count);
	    }

        public ArgList(IEnumerable initialValue)
        {
	        // A null source throws ArgumentException rather than yielding an empty list.
	        if (object.ReferenceEquals(initialValue, null))
	            throw new ArgumentException("Can't convert null to an ArgList.");
	        this._list = new List<object>();
            foreach (object item in initialValue)
                this._list.Add(item);
	    }

        public ArgList(ICollection initialValue)
        {
	        if (object.ReferenceEquals(initialValue, null))
	            throw new ArgumentException("Can't convert null to an ArgList.");
	        // Taking capacity from Count means the list needs no reallocation while the items are
	        // copied in.
	        this._list = new List<object>(initialValue.Count);
            foreach (object item in initialValue)
                this._list.Add(item);
        }

        protected ArgList(SerializationInfo info, StreamingContext context)
        {
            // The key must match the one GetObjectData writes, or deserialization fails to find
            // the list.
            this._list = (List<object>) info.GetValue("ArgList.List", typeof(List<object>));
        }

        private readonly List<object> _list;
        
        /// <summary>
        /// Net count of AddReference calls minus ReleaseReference calls on this list alone, changed
        /// atomically through Interlocked.
        /// </summary>
        private long _refCount = 0;

        #region IList<object> Members

        public int IndexOf(object item)
        {
            return this._list.IndexOf(item);
        }

        public void Insert(int index, object item)
        {
            this._list.Insert(index, item);
        }

        public void RemoveAt(int index)
        {
            this._list.RemoveAt(index);
        }

        public object this[int index]
        {
            get
            {
                return this._list[index];
            }
            set
            {
                this._list[index] = value;
            }
        }

        #endregion

        #region ICollection<object> Members

        public void Add(object item)
        {
           this._list.Add(item);
        }

        public void Clear()
        {
            this._list.Clear();
        }

        public bool Contains(object item)
        {
            return this._list.Contains(item);
        }

        public void CopyTo(object[] array, int arrayIndex)
        {
            this._list.CopyTo(array, arrayIndex);
        }

        public int Count
        {
            get { return this._list.Count; }
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public void AddReference() {
            Interlocked.Increment(ref _refCount);
            // Elements that are null or don't implement IReferenceCounted are skipped by OfType,
            // and nested ArgLists recurse through this same method.
            foreach (IReferenceCounted referenceCounted in this._list.OfType<IReferenceCounted>())
                referenceCounted.AddReference();
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public void ReleaseReference() {
            // Children are released before this list's own count drops, so by the time
            // OnNoReferences fires every contained element has already been released.
            foreach (IReferenceCounted referenceCounted in this._list.OfType<IReferenceCounted>())
                referenceCounted.ReleaseReference();
            long newRefCount = Interlocked.Decrement(ref _refCount);
            // An extra release (count 0 goes to -1) resets the count to 0 and throws, but the
            // children have already been decremented by then.
            if (newRefCount < 0) {
                _refCount = 0;
                throw new InvalidOperationException("ArgList.ReleaseReference called when refCount = 0");
            }
            // Fires only on the step to exactly zero. For example, two AddReference calls then two
            // releases raise it once, on the second release.
            if (newRefCount == 0 && OnNoReferences != null)
                OnNoReferences(this, EventArgs.Empty);
        }

        // IReadOnly interface
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void IncrementReadOnly()
        {
            Interlocked.Increment(ref _readOnlyCount);
            // This follows the same pattern as AddReference: this list's count goes up first, then
            // each IReadOnly element is incremented in turn.
            foreach (IReadOnly readOnly in this._list.OfType<IReadOnly>())
                readOnly.IncrementReadOnly();
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public void DecrementReadOnly()
        {
            foreach (IReadOnly readOnly in this._list.OfType<IReadOnly>())
                readOnly.DecrementReadOnly();
            // Children are decremented first. A decrement that takes the count below zero resets
            // it to 0 and throws.
            long newReadOnlyCount = Interlocked.Decrement(ref _readOnlyCount);
            if (newReadOnlyCount < 0)
            {
                _readOnlyCount = 0;
                throw new InvalidOperationException("ArgList.DecrementReadOnly called when readOnlyCount = 0");
            }
            if (newReadOnlyCount == 0 && OnWritable != null)
                OnWritable(this, EventArgs.Empty);
        }

        private long _readOnlyCount = 0;

        public bool IsReadOnly
        {
            // The holds nest. After two IncrementReadOnly calls and one DecrementReadOnly the list
            // is still read-only, and OnWritable fires only when the last hold is released.
            get { return this._readOnlyCount != 0; }
        }

        private EventHandler<EventArgs> OnNoReferences;
        // IReadOnly event
        private EventHandler<EventArgs> OnWritable;

        public bool Remove(object item)
        {
            return this._list.Remove(item);
        }

        #endregion

        #region IEnumerable<object> Members

        public IEnumerator<object> GetEnumerator()
        {
            return this._list.GetEnumerator();
        }

        #endregion

        #region IEnumerable Members

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return this._list.GetEnumerator();
        }

        #endregion

        #region IList Members

        int System.Collections.IList.Add(object value)
        {
            // Returns the index at which the inner list placed the value.
            return this.List.Add(value);
        }

        void System.Collections.IList.Remove(object value)
        {
            // The non-generic Remove returns nothing, so the generic Remove's success flag is
            // dropped here.
            this.Remove(value);
        }

        bool System.Collections.IList.IsFixedSize
        {
            get { return false; }
        }

        #endregion

        #region ICollection Members

        void System.Collections.ICollection.CopyTo(System.Array array, int index)
        {
            this.List.CopyTo(array, index);
        }

        bool System.Collections.ICollection.IsSynchronized
        {
            get { return this.List.IsSynchronized; }
        }

        object System.Collections.ICollection.SyncRoot
        {
            get { return this.SyncRoot; }
        }

        /// <summary>
        /// Derived classes can lock on the inner list's SyncRoot, the same object that
        /// ICollection.SyncRoot hands out.
        /// </summary>
        protected object SyncRoot
        {
            get { return this.List.SyncRoot; }
        }

        #endregion
        
        public void AddRange(IEnumerable<object> collection)
        {
            this._list.AddRange(collection);
        }

        public object Get(int index, object defaultValue)
        {
            object result;
            // Any exception from the indexer, such as a negative or too-large index, becomes the
            // default. On a 3-element list, Get(5, "x") returns "x".
            try
            {
                result = this[index];
            }
            catch
            {
               result = defaultValue;
            }
            // A stored null is also replaced, so Get never returns null unless defaultValue is
            // null.
            return (result ?? defaultValue);
        }

        public ArgMap GetArgMap(int index)
        {
            return GetArgMap(index, null);
        }

        public ArgMap GetArgMap(int index, ArgMap defaultValue)
        {
            // The fallback goes through CFConvert.ToArgMap along with any stored value.
            return CFConvert.ToArgMap(Get(index, defaultValue));
        }

        public float GetFloat32(int index)
        {
            return GetFloat32(index, 0);
        }

        public float GetFloat32(int index, float defaultValue)
        {
       	    // Null is passed as Get's fallback so that a missing or null entry reaches ToFloat32,
       	    // which then applies defaultValue.
       	    return CFConvert.ToFloat32(Get(index, null), defaultValue);
        }

        /// <summary>
        /// keyPathList holds the indices and keys leading from the root to this list. copyArray
        /// decides how array elements are copied, and it receives a read-only view of that path
        /// plus the target list, the source list and the index.
        /// </summary>
        internal ArgList DeepClone(List<object> keyPathList, CopyArrayCallback copyArray)
        {
            ArgList result = new ArgList(this.Count);
            for (int i = 0; i < this.Count; i++)
            {
                object val = this[i];
                if (val == null)
                {
                    result.Add(null);
                }
                else if (val.GetType().IsArray)
                {
                    // The index is not pushed for arrays; the callback receives it separately.
                    // Without a callback the clone shares the same array instance.
                    result.Add(copyArray != null ? copyArray(keyPathList.AsReadOnly(), result, this, i, val) : val);
                }
                else
                {
                    // The index is pushed so that nested clones see their full path. It is popped
                    // after the element is handled, so siblings start from the same path.
                    keyPathList.Add(i);
                    // ArgMap and ArgList are tested before IDictionary and IList because ArgList
                    // itself implements IList. The more general branches would otherwise wrap it
                    // again needlessly.
                    if (val is ArgMap)
                    {
                        ArgMap valMap = (ArgMap)val;
                        result.Add(valMap.DeepClone(keyPathList, copyArray));
                    }
                    else if (val is ArgList)
                    {
                        ArgList valList = (ArgList)val;
                        result.Add(valList.DeepClone(keyPathList, copyArray));
                    }
                    else if (val is IDictionary)
                    {
                        // Plain dictionaries and lists come out of the clone as ArgMap and
                        // ArgList, not their original types.
                        result.Add(new ArgMap((IDictionary)val).DeepClone(keyPathList, copyArray));
                    }
                    else if (val is IList)
                    {
                        result.Add(new ArgList((IList)val).DeepClone(keyPathList, copyArray));
                    }
                    else
                    {
                        // All other values, strings included, are added as they are, so
                        // reference-type values are shared with the source.
                        result.Add(val);
                    }
                    keyPathList.RemoveAt(keyPathList.Count - 1);
                }
            }
            return result;
        }

        public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // The list's runtime type is recorded with it, under the same key the serialization
            // constructor reads.
            info.AddValue("ArgList.List", this._list, this._list.GetType());
        }
    }
}
