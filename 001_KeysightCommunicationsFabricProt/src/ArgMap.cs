using System;
using System.Linq;
using System.Runtime.Serialization;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Threading;

namespace Keysight.CommunicationsFabric.Protocol
{
	//*******************************************************************
	//******************            ArgMap          *********************
	//*******************************************************************
	/// <summary>
	/// An associative map (Dictionary) of ("name", value) pairs used as
	/// generic type for passing (name,value) arguments between software
	/// components. CF requests via HTTP/JSON pass a root ArgMap having
	/// a fixed set of name/value request arguments with different names
	/// for each type of request. The recipient of a JSON message will
	/// generally decode the message into a root ArgMap and then extract values
	/// from by calling map.Get(name) or map.Put(name,value).<p>
	/// 
	/// There are GetArgMap(), GetArgList(), GetBool(), GetInt(), GetString()
	/// and other type-specific Gets at the ArgMap level. If the value is the
	/// wrong type, it is converted if possible; if conversion cannot be done,
	/// a default value is returned.
	/// 
	/// <p>The ArgMap class has some methods to support values that are nested
	/// ArgMaps or ArgLists. These nested value have names specified in a special
	/// style "first|second|third" (names with '|' as delimiters). When a set
	/// is performed with a name that has '|', a nesting ArgMap/ArgList is created and
	/// values inserted into it (and any necessary intermediate ArgMap/ArgLists). When 
	/// ArgMap or ArgList are "deepCopied" using their DeepAdd() or DeepClone() methods, each
	/// sub-ArgMap or sub-ArgList is also deep-copied (so the deep copy does
	/// not have references to the same objects).
	/// 
	/// <p>
	/// 
	/// An ArgMap and all of the values it points to may be made read-only by invoking
	/// the method IncrementReadOnly(). After IncrementReadOnly() has been called n times,
	/// any attempted modification to the ArgMap or any of its contents (via any level of 
	/// nesting) will result in an exception. IncrementReadOnly() will also call IncrementReadOnly()
	/// to any ArgMaps or ArgLists contained within it. This provides a mechanism for ensuring
	/// immutability of data passed between threads by passing only ReadOnly ArgMaps.
	/// Calls to IncrementReadOnly() can be nested, so if for instance an ArgMap has had
	/// IncrementReadOnly() called twice, it must have DecrementReadOnly() called twice to restore it
	/// to being modifiable. The method IsReadOnly() will return true if IncrementReadOnly has
	/// been called more times than DecrementReadOnly.
	/// 
	/// Note: the shared static ArgMap.Empty has ReadOnly permanently enabled.
	/// </summary>

    [Serializable, DebuggerDisplay("{ToJsonDebugString,nq}")]
	public class ArgMap : IDictionary<String, Object>, IDictionary, ISerializable, IReferenceCounted, IReadOnly {

		/// <summary>
		/// Built through a helper so the shared instance is read-only before any caller can reach
		/// it; any write to Empty throws NotSupportedException.
		/// </summary>
		private static ArgMap _empty = InitializeEmptyArgmap();
		private static readonly ReadOnlyCollection<Object> ReadOnlyEmptyList = new List<Object>(0).AsReadOnly();
		private EventHandler<EventArgs> OnNoReferences;
		private EventHandler<EventArgs> OnWritable;
		private Dictionary<String, Object> _dict;
		long _refCount;
		long _readOnlyCount;
		
		/// <summary>
		/// an empty ArgMap that is read-only and thus thread safe to ber used as a default value able to be shared
		/// </summary>
		public static ArgMap Empty { get { return _empty; } }
		
		/// <summary>
		/// The read-only count is left at 1 and never decremented here, so Empty stays read-only
		/// for the life of the process.
		/// </summary>
		static ArgMap InitializeEmptyArgmap() {
			ArgMap result = new ArgMap();
			result.IncrementReadOnly();
			return result;
		}
		
		ICollection<KeyValuePair<string, object>> Collection { get { return _dict; } }
		IDictionary Dictionary { get { return _dict; } }

		/// <summary>
		/// Empty constructor
		/// </summary>
		public ArgMap() {
			_dict = new Dictionary<String, Object>();
		}
        
        public ArgMap(int capacity)
		{
			_dict = new Dictionary<String, Object>(capacity);
		}

		/// <summary>
		/// Copy constructor 
		/// </summary>
		/// <param name="dictionary">-Values to copy</param>
        public ArgMap(ArgMap dictionary)
		{
			// Shallow copy: nested ArgMaps, lists and arrays are shared with the source, and the
			// new map starts with zero reference and read-only counts.
			_dict = new Dictionary<String, Object>(dictionary);
		}

		/// <summary>
		/// Create an ArgMap from an (possibly untyped) Hashtable or Map. Entries whose key is not a string are ignored.
		/// </summary>
		/// <param name="dictionary"></param>
        public ArgMap(IDictionary dictionary)
		{
			_dict = new Dictionary<String, Object>();
			// Keys that are not strings are skipped, and a null value is stored as is, unlike the
			// indexer, where a null value removes the key.
			foreach (object key in dictionary.Keys) {
				object val = dictionary[key];
				string keyStr = key as string;
				if (keyStr != null) {
					_dict[keyStr] = val;
				}
			}
		}

		/// <summary>
		/// Deserialization constructor
		/// </summary>
		/// <param name="info">serialization information</param>
		/// <param name="context">serialization context</param>
        protected ArgMap(SerializationInfo info, StreamingContext context)
		{
			// The key name must match the one written in GetObjectData, or deserializing throws.
			_dict = (Dictionary<String, object>)info.GetValue("ArgMap.Dictionary", typeof(Dictionary<String, object>));
		}

		void ISerializable.GetObjectData(SerializationInfo info, StreamingContext context) {
			GetObjectData(info, context);
		}

		/// <summary>
		/// Serialization for objects that derive from ArgMap. Override to support serialization 
		/// of subclass-specific fields.
		/// </summary>
		/// <param name="info">target for serialization</param>
		/// <param name="context">serialization context</param>
        protected virtual void GetObjectData(SerializationInfo info, StreamingContext context) {
			// Only the dictionary is written; the reference count, read-only count and event
			// handlers are not serialized, so a deserialized map starts writable.
			info.AddValue("ArgMap.Dictionary", _dict, _dict.GetType());
		}

		/// <summary>
		/// Set <paramref name="key"/> to <paramref name="value"/>. Call fails if this ArgMap isReadOnly()
		/// </summary>
		/// <param name="key">key to set</param>
		/// <param name="value">value to set</param>
        public void Add(String key, Object value)
		{
			if (IsReadOnly) {
				throw new NotSupportedException("Add called on readonly ArgMap");
			}
			this[key] = value;
		}

		/// <summary>
		/// Answer whether this ArgMap contains <paramref name="key"/> as a
		/// key in its values.
		/// </summary>
		/// <param name="key">key to check</param>
		/// <returns>whether <paramref name="key"/> is a key in this ArgMap</returns>
        public virtual Boolean ContainsKey(String key)
		{
			if (key == null)
				return false;
			return _dict.ContainsKey(key);
		}

		/// <summary>
		/// The list of keys in this ArgMap.
		/// </summary>
        public ICollection<String> Keys
		{
			get { return _dict.Keys; }
		}
		/// <summary>
		/// Remove a value for a key. Call fails if this ArgMap isReadOnly()
		/// </summary>
		/// <param name="key">key of entry to delete</param>
		/// <returns><code>true</code> if the value was removed</returns>
        public Boolean Remove(String key)
		{
			if (IsReadOnly) {
				throw new NotSupportedException("Remove called on readonly ArgMap");
			}
			if (key == null) {
				return false;
			}
			// A path key is resolved to its parent container and last name. For "a|b" this removes
			// "b" from the map at "a"; for "list|2" it removes element 2 of the list at "list".
			if (key.Contains("|")) {
				object[] lastTwo = GetLast2ByPath(key, this, false);
				// When the parent is a map, true is returned even if the last name was absent. The
				// nested map's own read-only check still applies.
				if (lastTwo[0] is ArgMap) {
					((ArgMap)lastTwo[0]).Remove((string)lastTwo[1]);
					return true;
				}
				// A last name that does not parse as an int, and an index outside the list, both
				// leave the list unchanged.
				if (lastTwo[0] is IList) {
					int index;
					if (int.TryParse((string)lastTwo[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out index)) {
						try {
							((IList)lastTwo[0]).RemoveAt(index);
						} catch (Exception) {
							return false;
						}
					}
					return true;
				}
			}
			// Reached for plain keys, and for path keys whose parent is missing or is neither a
			// map nor a list. The literal key is then removed if present.
			return _dict.Remove(key);
		}

		/// <summary>
		/// See if there is a value for the key, and if there is, return it into value as
		/// an out parameter and return true, and if not found, return false.
		/// </summary>
		/// <param name="key">key to look up</param>
		/// <param name="value">value associated with key</param>
		/// <returns>true if value found, false if not</returns>
        public Boolean TryGetValue(String key, out Object value)
		{
			// A key that is missing, or whose value is null, reports false. Path keys are resolved
			// through the indexer.
			value = this[key];
			return (value != null);
		}

		/// <summary>
		/// See if there is a value for the key, and if there is, return it into value as
		/// an out parameter and return true, and if not found, return false.
		/// </summary>
		/// <param name="key">key to look up</param>
		/// <param name="value">value returned</param>
		/// <typeparam name="T">type of value expected to be returned by key lookup value</typeparam>
		/// <returns>true if value found, false if not</returns>
        public Boolean TryGetValue<T>(String key, out T value)
		{
			object found = this[key];
			// A stored value of another type throws InvalidCastException; the value is never
			// converted.
			value = found != null ? (T)found : default(T);
			return (found != null);
		}

		/// <summary>
		/// The list of values in this ArgMap.
		/// </summary>
        public ICollection<Object> Values
		{
			get { return _dict.Values; }
		}

		/// <summary>
		/// Get the value associated with a name. Additionally if there is
		/// no value with this exact name and it contains '|' delimiters, parse
		/// the name as a 'path name' and use the first string up to '|' as a
		/// key to get an embedded ArgMap, then the next string up to the '|' as
		/// a key to that intermediate ArgMap, a further deeper string as a key
		/// another deeper ArgMap, until the last string, which gets the value 
		/// from the eventual level ArgMap.
		/// </summary>
		/// <param name="key">key (possibly path-style with names seperated by a '|') to get value associated with.</param>
		/// <returns>value associated with name, or null</returns>
        public virtual Object this[String key]
		{
			get
			{
				if (key == null)
					return null;
				Object val;
				// An exact match on the whole key comes first, so a key that itself contains '|'
				// can still be read when it was stored under that exact name.
				if (_dict.TryGetValue(key, out val)) {
					return val;
				}
				// Path lookup is tried only after the exact lookup fails. A missing step along the
				// path gives null, not an exception.
				return (key.IndexOf('|') >= 0) ? GetByPath(key, this) : null;
			}

			/// <summary>
			/// Set a value for a given name. Additionally if the name contains '|' delimiters, parse
			/// the name as a 'path name' and use the first string up to '|' as a
			/// key to get an embedded ArgMap, then the next string up to the '|' as
			/// a key to that intermediate ArgMap, a further deeper string as a key
			/// another deeper ArgMap, until the last string, which gets the value 
			/// from the eventual level ArgMap. Creates intermediate maps or lists as needed.
			///  A null value removes the entry.
			///  Call fails if this ArgMap IsReadOnly()
			/// </summary>
			/// <param name="key">key (possible path-style name) to associate with value.</param>
			/// <param name="value">value to associate with <paramref name="key"/></param>
            set
			{
				// Only this map's read-only count is checked here. A nested map reached by a path
				// runs its own check, because SetByPath writes through its indexer.
				if (IsReadOnly) {
					throw new NotSupportedException("set called on readonly ArgMap");
				}
				if (key == null) {
					return;
				}
				// A key with '|' is always treated as a path, so it can never be stored literally
				// at this level. Intermediate maps or lists are created as needed.
				if (key.IndexOf('|') >= 0) {
					SetByPath(key, this ,value);
				} else if (value == null) {
					// Storing null removes the key, so a map never holds a null value that it set
					// itself.
					_dict.Remove(key);
				} else {
					_dict[key] = value;
				}
			}
		}

		void ICollection<KeyValuePair<string, object>>.Add(KeyValuePair<string, object> item) {
			// Goes through the indexer, so the read-only check, path handling and null-removal all
			// apply.
			this[item.Key] = item.Value;
		}

		/// <summary>
		/// Clear all fields. Call fails if this ArgMap isReadOnly()
		/// </summary>
        public void Clear()
		{
			if (IsReadOnly) {
				throw new NotSupportedException("Clear called on readonly ArgMap");
			}
			_dict.Clear();
		}

        bool ICollection<KeyValuePair<string, object>>.Contains(KeyValuePair<string, object> item) {
			// Compares key and value together, using the value's default equality, not deep
			// equality.
			return Collection.Contains(item);
		}

		void ICollection<KeyValuePair<string, object>>.CopyTo(KeyValuePair<string, object>[] array, int arrayIndex) {
			CopyTo(array, arrayIndex);
		}

        protected void CopyTo(KeyValuePair<string, object>[] array, int arrayIndex) {
			Collection.CopyTo(array, arrayIndex);
		}

		/// <summary>
		/// The number of entries in this ArgMap.
		/// </summary>
        public int Count
		{
			get { return _dict.Count; }
		}

		/// <summary>
		/// Increment the reference count of this ArgMap and of any reference counted
		/// values it contains (including nested ArgMaps).
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void AddReference()
		{
			// The increment is atomic, but walking the children is not synchronized against
			// concurrent writes to _dict.
			Interlocked.Increment(ref _refCount);

			// Call recursively on any referenced references as well
			foreach (var pair in _dict.Where(kvp => kvp.Value is IReferenceCounted)) {
				((IReferenceCounted)pair.Value).AddReference();
			}
		}

		/// <summary>
		/// Release a reference to this ArgMap and to any reference counted values it contains.
		/// If the refCount drops to zero, the OnNoReferences handler is invoked.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void ReleaseReference()
		{
			// Decrement any referenced references as well
			foreach (var pair in _dict.Where(kvp => kvp.Value is IReferenceCounted)) {
				((IReferenceCounted)pair.Value).ReleaseReference();
			}
			// An extra release drops the count to -1. The count is reset to 0 before throwing, so
			// the object stays usable for later calls.
			var count = Interlocked.Decrement(ref _refCount);
			if (count < 0) {
				_refCount = 0;
				throw new InvalidOperationException("ArgMap.ReleaseReference called when refCount = 0");				
			}
			// OnNoReferences is copied to a local before the null check, so the handler cannot be
			// removed between the check and the call.
			if (count == 0) {
				var delegateCopy = OnNoReferences;
				if (delegateCopy != null) {
					delegateCopy(this, EventArgs.Empty);
				}
			}
		}

		/// <summary>
		/// Increment the read only reference count of this ArgMap. Throw an exception if the read-only
		/// specification is written to. See the documentation of this class for more information on
		/// read-only'ing ArgMaps and their contents (including nested ArgMaps) 
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void IncrementReadOnly()
		{
			// Nested read-only values are locked too. Values added after this call are not walked,
			// but the setter rejects any writes while the count is above zero.
			Interlocked.Increment(ref _readOnlyCount);

			// Call recursively on any referenced IReadOnly's as well
			foreach (var pair in _dict.Where(kvp => kvp.Value is IReadOnly)) {
				((IReadOnly)pair.Value).IncrementReadOnly();
			}
		}

		/// <summary>
		/// Decrement the read only reference count of this ArgMap. When it passes through
		/// zero, ArgMap becomes read-write again.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void DecrementReadOnly()
		{
			// this needs to be called first before the readonly count is decremented
			foreach (var pair in _dict.Where(kvp => kvp.Value is IReadOnly)) {
				((IReadOnly)pair.Value).DecrementReadOnly();
			}

			// Same rule as ReleaseReference: an extra call resets the count to 0 and throws.
			var count = Interlocked.Decrement(ref _readOnlyCount);
			if (count < 0) {
				_readOnlyCount = 0;
				throw new InvalidOperationException("ArgMap.DecrementReadOnly called when readOnlyCount = 0");				
			}
			if (count == 0) {
				var delegateCopy = OnWritable;
				if (delegateCopy != null) {
					delegateCopy(this, EventArgs.Empty);
				}
			}
		}

		/// <summary>
		/// Whether the ArgMap has more ReadOnly counts than Writable ones
		/// (meaning no r/w access).
		/// </summary>
		public bool IsReadOnly
		{
			// The count is never negative after a completed call, so any value other than zero
			// means read-only.
			get { return _readOnlyCount != 0; }
		}

		bool ICollection<KeyValuePair<string, object>>.Remove(KeyValuePair<string, object> item) {
			// Fails on a read-only map, like Remove(string).
			if (IsReadOnly) {
				throw new NotSupportedException("Remove called on readonly ArgMap");
			}
			return Collection.Remove(item);
        }

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator()
		{
			// Enumerates top-level entries only. Nested values appear as ArgMap/ArgList entries,
			// not as path keys.
			return _dict.GetEnumerator();
		}

        IEnumerator IEnumerable.GetEnumerator() {
			return _dict.GetEnumerator();
		}

        /// <summary>
        /// Only string keys are accepted here, whereas the IDictionary constructor silently skips
        /// other keys.
        /// </summary>
        void IDictionary.Add(object key, object value) {
			string strKey = key as string;
			if (strKey == null) {
				throw new ArgumentException("Invalid key type in ArgMap.Add");
			}
			this[strKey] = value;
		}

		/// <summary>
		/// Whether the ArgMap contains a specific key. Keys that are not strings are rejected with an exception.
		/// </summary>
		/// <param name="key">key to check for</param>
		/// <returns>true if this ArgMap has a value for that key</returns>
        public bool Contains(object key) {
			string strKey = key as string;
			if (strKey == null) {
				// A null or non-string key throws here, while ContainsKey(string) returns false
				// for null.
				throw new ArgumentException("Invalid key type in ArgMap.Contains");
			}
			// Exact key match only; a '|' path is not resolved by ContainsKey.
			return ContainsKey(strKey);
		}

        IDictionaryEnumerator IDictionary.GetEnumerator() {
			// Enumerates the inner dictionary directly; no path or read-only logic applies.
			return Dictionary.GetEnumerator();
		}

		bool IDictionary.IsFixedSize {
			get { return Dictionary.IsFixedSize; }
		}

		bool IDictionary.IsReadOnly {
			get { return IsReadOnly; }
		}

        ICollection IDictionary.Keys
		{
			get { return Dictionary.Keys; }
		}

        void IDictionary.Remove(object key)
		{
			string strKey = key as string;
			if (strKey == null) {
				throw new ArgumentException("Invalid key type in ArgMap.Contains");
			}
			Remove(strKey);
		}

        object IDictionary.this[object key]
		{
			get
			{
				string strKey = key as string;
				if (strKey == null) {
					throw new ArgumentException("Invalid key type in ArgMap[key]");
				}
				return this[strKey];
			}
			set
			{
				string strKey = key as string;
				if (strKey == null) {
					throw new ArgumentException("Invalid key type in ArgMap[key]");
				}
				this[strKey] = value;
			}
		}

        void ICollection.CopyTo(Array array, int arrayIndex) {
			CopyTo(array, arrayIndex);
		}

        protected void CopyTo(Array array, int arrayIndex) {
			Dictionary.CopyTo(array, arrayIndex);
		}

        bool ICollection.IsSynchronized
		{
			get { return Dictionary.IsSynchronized; }
		}

        object ICollection.SyncRoot
		{ 
			get { return SyncRoot; } 
		}

        protected object SyncRoot
		{
			get { return Dictionary.SyncRoot; }
		}

        ICollection IDictionary.Values
		{ 
			get { return Dictionary.Values; } 
		}

        public object Get(string key) {
			return Get(key, null);
		}

		/// <summary>
		/// Get the value associated with name, or if value not found, return <paramref name="defaultValue"/>.
		/// </summary>
		/// <param name="key">key to try and look up</param>
		/// <param name="defaultValue">value to return</param>
		/// <returns>value from dictionary if found, or <paramref name="defaultValue"/> if no value for that key in dictionary</returns>
        public object Get(string key, object defaultValue) {
			// A stored value that is null, or missing, both give defaultValue.
			return this[key] ?? defaultValue;
		}

		/// <summary>
		/// Get the value associated with this path name. If that value is an ArgMap, its "value" entry
		/// is used instead. If null, return defaultValue
		/// </summary>
		/// <param name="key">key to look up</param>
		/// <param name="defaultValue">value to return if nothing found for path key</param>
		/// <returns>value associated with path name, or defaultValue</returns>
        public object GetValue(string key, object defaultValue = null) {
			object valueMap = this[key];
			// A map stored under the key is unwrapped to its "value" entry. Every typed getter
			// below goes through this, so a map of the form {"value": 5} reads as 5.
			if (valueMap != null && valueMap is ArgMap) {
				valueMap = ((ArgMap) valueMap).Get("value");
			}
			return valueMap ?? defaultValue;
		}		

		/// <summary>
		/// Return the value associated with <paramref name="key"/> as an ArgMap, or null if no value. 
		/// </summary>
		/// <param name="key">key to look up</param>
		/// <returns>value associated with key, or null</returns>
        public ArgMap GetArgMap(string key)
		{
			return GetArgMap(key, null);
		}

		/// <summary>
		/// Return the value associated with <paramref name="key"/> as an ArgMap, or, if no value,
		/// then return <paramref name="defaultValue"/>.
		/// </summary>
		/// <param name="key">key to look up</param>
		/// <param name="defaultValue">value to return</param>
		/// <returns>value associated with key, or null</returns>
        public ArgMap GetArgMap(string key, ArgMap defaultValue)
		{
			object value = this[key];
			if (value != null) {
				// Conversion is left to CFConvert.ToArgMap; what it returns for a value it cannot
				// convert depends on that method.
				return CFConvert.ToArgMap(value);
			}
			return defaultValue;
		}		

		/// <summary>
		/// Return the value associated with <paramref name="key"/> as an ArgList, or null if no value.
		/// </summary>
		/// <param name="key">key to look up</param>
		/// <returns>value associated with key, or null if no value found</returns>
        public ArgList GetArgList(string key)
		{
			return GetArgList(key, null);
		}

		/// <summary>
		/// Return the value associated with <paramref name="key"/> as an ArgList, or if no value, then
		/// return <paramref name="defaultValue"/>.
		/// </summary>
		/// <param name="key">key to look up</param>
		/// <param name="defaultValue">value to return</param>
		/// <returns>value associated with key, or null</returns>
        public ArgList GetArgList(string key, ArgList defaultValue)
		{
			object value = this[key];
			if (value != null) {
				return CFConvert.ToArgList(value);
			}
			return defaultValue;
		}

		/// <summary>
		/// Return the value associated with <paramref name="key"/> as a boolean value (using CFConvert.ToBool conversion).
		/// Returns false if no value.
		/// </summary>
		/// <param name="key">key to lookup</param>
		/// <returns>value associated with key converted to boolean, or false if no value found</returns>
        public bool GetBool(string key)
		{
			return GetBool(key, false);
		}

		/// <summary>
		/// Return the value associated with <paramref name="key"/> as a boolean value (using CFConvert.ToBool conversion).
		/// Returns <paramref name="defaultValue"/> if no value.
		/// </summary>
		/// <param name="key">key to look up</param>
		/// <param name="defaultValue">value to return if no value for key, or value is wrong type and cannot be converted</param>
		/// <returns>value associated with key converted to boolean, or <paramref name="defaultValue"/> if no value found</returns>
        public bool GetBool(string key, bool defaultValue)
		{
			// GetValue is passed null as its default, so defaultValue is applied by the converter
			// both when the key is missing and when conversion fails.
			return CFConvert.ToBool(GetValue(key, null), defaultValue);
		}

		/// <summary>
		/// Return the value associated with <paramref name="key"/> as a float value (using CFConvert.ToFloat32 conversion).
		/// Returns <paramref name="defaultValue"/> if no value.
		/// </summary>
		/// <param name="key">key to look up</param>
		/// <param name="defaultValue">value to return if no value for key, or value is wrong type and cannot be converted</param>
		/// <returns>value associated with key converted to a float, or <paramref name="defaultValue"/> if no value found</returns>
        public float GetFloat32(string key, float defaultValue) {
			return CFConvert.ToFloat32(GetValue(key, null), defaultValue);
		}

		/// <summary>
		/// Return the value associated with <paramref name="key"/> as a double value (using CFConvert.ToFloat64 conversion).
		/// Returns 0.0 if no value.
		/// </summary>
		/// <param name="key">key to look up</param>
		/// <returns>value associated with key converted to a double, or 0.0 if no value found</returns>
        public double GetFloat64(string key)
		{
			return GetFloat64(key, 0.0);
		}

		/// <summary>
		/// Return the value associated with <paramref name="key"/> as a double value (using CFConvert.ToFloat64 conversion).
		/// Returns <paramref name="defaultValue"/> if no value.
		/// </summary>
		/// <param name="key">key to look up</param>
		/// <param name="defaultValue">value to return if no value for key, or value is wrong type and cannot be converted</param>
		/// <returns>value associated with key converted to a double, or <paramref name="defaultValue"/> if no value found</returns>
        public double GetFloat64(string key, double defaultValue) {
			
			return CFConvert.ToFloat64(GetValue(key, null), defaultValue);
		}

		/// <summary>
		/// Return the value associated with <paramref name="key"/> as a short value (using CFConvert.ToShort conversion).
		/// Returns <paramref name="defaultValue"/> if no value.
		/// </summary>
		/// <param name="key">key to look up</param>
		/// <param name="defaultValue">value to return if no value for key, or value is wrong type and cannot be converted</param>
		/// <returns>value associated with key converted to a short, or <paramref name="defaultValue"/> if no value found</returns>
        public short GetShort(string key, short defaultValue)
		{
			return CFConvert.ToShort(GetValue(key, null), defaultValue);
		}

		/// <summary>
		/// Return the value associated with <paramref name="key"/> as an int value (using CFConvert.ToInt conversion) or 0 if no value.
		/// </summary>
		/// <param name="key">key to look up int value for</param>
		/// <returns>value to return if no value for key, or value is wrong type and cannot be converted</returns>
        public int GetInt(string key)
		{
			return GetInt(key, 0);
		}

		/// <summary>
		/// Return the value associated with <paramref name="key"/> as an int value (using CFConvert.ToInt conversion) or <paramref name="defaultValue"/> if no value.
		/// </summary>
		/// <param name="key">key to look up int value for</param>
		/// <param name="defaultValue">value to return if no value for key, or value is wrong type and cannot be converted</param>
		/// <returns>value to return if no value for key, or value is wrong type and cannot be converted</returns>
        public int GetInt(string key, int defaultValue) {
			return CFConvert.ToInt(GetValue(key, null), defaultValue);
		}

		/// <summary>
		/// Give value of <paramref name="key"/> as a 64 bit long value (using <see cref="CFConvert.ToLong"/> conversion), or 0 if no value.
		/// </summary>
		/// <param name="key">key to look up a long (64 bit) in</param>
		/// <returns>value to return if no value for <paramref name="key"/>, or value is wrong type and cannot be converted</returns>
        public long GetLong(string key)
		{
			return GetLong(key, 0);
		}

		/// <summary>
		/// Give value of <paramref name="key"/> as a 64 bit long value 
		/// (using <see cref="CFConvert.ToLong"/> conversion), or <paramref name="defaultValue"/> if no value.
		/// </summary>
		/// <param name="key">key to look up a long (64 bit) in</param>
		/// <param name="defaultValue">value to return if no value for <paramref name="key"/>, or value is wrong type and cannot be converted</param>
		/// <returns>value to return if no value for <paramref name="key"/>, or value is wrong type and cannot be converted</returns>
        public long GetLong(string key, long defaultValue) {
			return CFConvert.ToLong(GetValue(key, null), defaultValue);
		}

		/// <summary>
		///  Give value of <paramref name="key"/> as a string value (using <see cref="CFConvert.ToString"/> conversion), 
		///  or null if no value.
		/// </summary>
		/// <param name="key">key to look up a string in</param>
		/// <returns>value to return if no value for <paramref name="key"/>, or value is wrong type and cannot be converted</returns>
        public String GetString(string key)
		{
			return GetString(key, null);
		}

		/// <summary>
		///   Give value of <paramref name="key"/> as a string value (using <see cref="CFConvert.ToString"/> conversion), 
		///   or <paramref name="defaultValue"/> if no value.
		/// </summary>
		/// <param name="key">key to look up a string in</param>
		/// <param name="defaultValue">returned if no value for <paramref name="key"/>, or value is wrong type and cannot be converted</param>
		/// <returns>value to return if no value for <paramref name="key"/>, or value is wrong type and cannot be converted</returns>
        public String GetString(string key, String defaultValue) {
			object value = GetValue(key, null);
			if (value != null) {
				// Only a missing value returns defaultValue; a value that is present is always
				// passed to CFConvert.ToString.
				return CFConvert.ToString(value);
			}
			return defaultValue;
		}
		
		/// <summary>
		/// Give a <paramref name="key"/>, which names a value that is a list, and a type name describing
		/// the type of the objects the list should contain, returns a <see cref="List{T}"/>
		/// of objects of that type. If the name is not mapping to a list, or the named value is the wrong type,
		/// returns null. See also <see cref="CFConvert.ToList{T}"/>. Do not modify the list after conversion, since it
		/// may be the same object stored in the ArgMap, not a copy.
		/// </summary>
		/// <param name="key">key to look up a list in the hashtable for</param>
		/// <typeparam name="T">type of items in list</typeparam>
		/// <returns>List of items of type T</returns>
        public IList<T> GetList<T>(string key) {

			return GetList(key, default(List<T>));
		}

		/// <summary>
		/// Give a <paramref name="key"/>, which names a value that is a list, and a type name describing
		/// the type of the objects the list should contain, returns a ArgList
		/// of objects of that type. If the name is not mapping to a list, or the named value is the wrong type,
		/// returns <paramref name="defaultValue"/>. See also <see cref="CFConvert.ToList{T}"/>. Do not modify the list after conversion, since it
		/// may be the same object stored in the ArgMap, not a copy.
		/// </summary>
		/// <typeparam name="T">type of items in ArgList</typeparam>
		/// <param name="key">key to look up a list in the hashtable for</param>
		/// <param name="defaultValue">value to return when there is no value associated with name or a type conversion fails</param>
		/// <returns>value associated with name as an ArgList, or since there is no name array entry <paramref name="defaultValue"/></returns>
        public IList<T> GetList<T>(string key, IList<T> defaultValue)
		{
			// Uses Get, not GetValue, so a map with a "value" entry is not unwrapped here, unlike
			// the scalar getters.
			object value = Get(key);
			if (value == null) {
				return defaultValue;
			}
			IList<T> result = CFConvert.ToList<T>(value);
			// A failed list conversion also falls back to defaultValue.
			return result ?? defaultValue;
		}

		/// <summary>
		/// Associate a value with a name. A null value removes the name.
		/// </summary>
		/// <param name="key">key to specify value for</param>
		/// <param name="value">value to asoociate with key</param>
		/// <returns>The Object that was put</returns>
        public object Put(String key, object value)
		{
			this[key] = value;
			// Returns the argument as passed, even null, which removed the key.
			return value;
		}

		/// <summary>
		/// Add the values in a map to this map. The keys of the map must be strings.
		/// See also DeepAdd and DeepClone for versions that do a multi-level copy
		/// of nested maps and lists. Call fails if this ArgMap IsReadOnly.
		/// </summary>
		/// <param name="toAdd">items to add</param>
        public void Add(IDictionary toAdd)
		{
			if (toAdd == null) {
				return;
			}
			// Each key is cast to string, so a non-string key throws InvalidCastException partway
			// through and leaves earlier keys already added. The read-only check comes from the
			// indexer.
			foreach (string key in toAdd.Keys) {
				this[key] = toAdd[key];
			}
		}

		/// <summary>
		/// In the toAdd ArgMap, for each key/value in the map, if receiving map also has a value for
		/// that key, and both values are maps, then add again with the two values (which have
		/// overlapping keys). Otherwise just replace any existing value
		/// with the new value. Nested maps and lists that are added are deep copies
		/// of the map or list in toAdd.
		/// </summary>
		/// <param name="toAdd">dictionary to 'clone' into this ArgMap'</param>
		/// <param name="copyArray"> if non-null, will be called whenever an array is encountered, so custom
		/// code can be written to copy or safely reference any array. See CopyArrayCallback for more
		/// information</param>
        public void DeepAdd(IDictionary toAdd, CopyArrayCallback copyArray) {
			// The path list starts empty and grows with the key names as nesting deepens, so the
			// callback can see where an array sits.
			DeepAdd(new List<Object>(), toAdd, copyArray);
		}

		/// <summary>
		/// In the toAdd ArgMap, for each key/value in the map, if receiving map also has a value for
		/// that key, and both values are maps, then add again with the two values (which have
		/// overlapping keys). Otherwise just replace any existing value
		/// with the new value. Nested maps and lists that are added are deep copies
		/// of the map or list in toAdd. Call fails if this ArgMap IsReadOnly();
		/// </summary>
		/// <param name="toAdd">map to add to this map</param>
		/// <param name="copyArray"> if non-null, will be called whenever an array is encountered, so custom
		/// code can be written to copy or safely reference any array. See CopyArrayCallback for more
		/// information</param>
		/// <param name="keyPathList">list of keys leading from root object down to the value that we're adding</param>
        internal void DeepAdd(List<Object> keyPathList, IDictionary toAdd, CopyArrayCallback copyArray) {
			// Iterates toAdd's keys, so toAdd must not be this map or share a dictionary with it.
			foreach (string key in toAdd.Keys) {
				object thisValue = this[key];
				object newValue = toAdd[key];
				if (newValue == null) {
					// A null in toAdd deletes the key here instead of being copied.
					Remove(key);
				} else if (newValue.GetType().IsArray) {
					// An array is not pushed onto keyPathList. The callback receives the path of
					// its container plus the key, and is expected to return the value to store.
					this[key] = copyArray != null ? 
						copyArray(keyPathList.AsReadOnly(), this, toAdd, key, newValue) :
						newValue;
				} else {
					// Pushed here and popped at the end of this branch, so keyPathList matches the
					// recursion depth again for the next key.
					keyPathList.Add(key);
					if (newValue is IDictionary) {
						if (thisValue is IDictionary) {
							// An existing plain IDictionary is first turned into a shallow ArgMap
							// so it can be merged recursively.
							if (thisValue is IDictionary && !(thisValue is ArgMap)) {
								thisValue = new ArgMap((IDictionary) thisValue);
								this[key] = thisValue;
							}
							// ReSharper disable once PossibleNullReferenceException
							((ArgMap)thisValue).DeepAdd(keyPathList, (IDictionary) newValue, copyArray);
						} else {
							if (!(newValue is ArgMap)) {
								newValue = new ArgMap((IDictionary) newValue);
							}
							// No existing value, or one that is not a map, means the new map is
							// deep-cloned whole. Merging happens only when both sides hold maps.
							this[key] = ((ArgMap)newValue).DeepClone(keyPathList, copyArray);
						}
					} else if (newValue is IList) {
						if (!(newValue is ArgList)) {
							newValue = new ArgList((IList) newValue);
						}
						// A list always replaces the existing value; lists are never merged
						// element by element.
						this[key] = ((ArgList)newValue).DeepClone(keyPathList, copyArray);
					} else {
						this[key] = newValue;
					}
					keyPathList.RemoveAt(keyPathList.Count - 1);
				}
			}
		}
		/// <summary>
		/// Add values in the toAdd IDictionary to this ArgMap. This is not a strict copy, in that any
		/// arrays are taken by reference, not deep-copied, and any HashTable or List are converted
		/// to an ArgMap or ArgList. Call fails if this ArgMap IsReadOnly();
		/// </summary>
		/// <param name="toAdd">IDictionary to copy</param>
        public void DeepAdd(IDictionary toAdd) {
			DeepAdd(toAdd, null);
		}

		/// <summary>
		/// Return true if this is equal to another object. Two ArgMaps are equal if both are ArgMaps or
		/// both implement the <see cref="IDictionary"/> interface, and they have the same values with the
		/// complext object structure (value-equal recursively.) Otherwise null, Byte Array, and primitive types
		/// just need to be (a.equals(b)).
		/// </summary>
		/// <param name="other">object to compare against for equality</param>
		/// <returns>true if two objects are pair-wise "value equals" or (a.ArgMap.DeepEquals(b)</returns>
        public bool DeepEquals(Object other)
		{
			return CommunicationUtilities.DeepEquals(this, other);
		}

        internal ArgMap DeepClone(List<Object> keyPathList, CopyArrayCallback copyArray)
		{
			ArgMap result = new ArgMap();
			// Keys holds no null values, so calling GetType on val cannot throw, provided the map
			// only ever stored values through the indexer.
			foreach (string key in Keys) {
				object val = this[key];
				// Arrays are shared unless a callback copies them. Other leaf values are assumed
				// immutable and shared as well.
				if (val.GetType().IsArray) {
					result[key] = copyArray != null ? 
						copyArray(keyPathList.AsReadOnly(), result, this, key, val) :
						val;
				} else {
					keyPathList.Add(key);
					if (val is ArgMap) {
						var valMap = (ArgMap)val;
						result[key] = valMap.DeepClone(keyPathList, copyArray);
					} else if (val is ArgList) {
						var valList = (ArgList)val;
						result[key] = valList.DeepClone(keyPathList, copyArray);
					} else if (val is IDictionary) {
						// A foreign dictionary or list is wrapped first so that the ArgMap/ArgList
						// clone logic applies. The clone never contains the original foreign type.
						result[key] = new ArgMap((IDictionary) val).DeepClone(keyPathList, copyArray);
					} else if (val is IList) {
						result[key] = new ArgList((IList) val).DeepClone(keyPathList, copyArray);
					} else {
						result[key] = val;
					}
					keyPathList.RemoveAt(keyPathList.Count - 1);
				}
			}
			return result;
		}

		/// <summary>
		/// Clones a ArgMap deeply. I.e. all nested objects are copies, not references to the same objects.
		/// </summary>
		/// <returns>copy of this object</returns>
        public ArgMap DeepClone()
		{
			// The static overload is given no array callback, so arrays in the clone are the same
			// instances as in the source.
			return (ArgMap)DeepClone(this, null);
		}

		/// <summary>
		/// Deep-clone a value by using runtime type identification. For an array, ArgMap, ArgList, call
		/// their specialized methods, else check to see if the value is some common type like
		/// IDictionary or IList, and wrap with ArgMap/ArgList. For any IList or IMap not assignable to ArgMap or ArgList,
		/// use ArgMap and ArgList to wrap them before cloning (since ArgMap and ArgList are the specialized deep clone implementations). Lastly, assume the value
		/// is immutable and just return the reference to the value itself
		/// </summary>
		/// <param name="toConvert">map to convert</param>
		/// <param name="copyArray"> if non-null, will be called whenever an array is encountered, so custom
		/// code can be written to copy or safely reference any array. See CopyArrayCallback for more
		/// information</param>
		/// <returns>copy of ArgMap passed in with all nested objects copied as well</returns>
        public static object DeepClone(object toConvert, CopyArrayCallback copyArray) {

			if (toConvert == null) {
				return null;
			}
			if (toConvert.GetType().IsArray) {
				if (copyArray == null) {
					return toConvert;
				}
				// A top-level array has no container or key, so the callback gets an empty
				// read-only path and null for container, source and key.
				return copyArray(ReadOnlyEmptyList, null, null, null, toConvert);
			} 
			if (toConvert is ArgMap) {
				return ((ArgMap) toConvert).DeepClone(new List<Object>(), copyArray);
			} 
			if (toConvert is ArgList) {
				return ((ArgList) toConvert).DeepClone(new List<Object>(), copyArray);
			} 
			if (toConvert is IDictionary) {
				return new ArgMap((IDictionary) toConvert).DeepClone(new List<Object>(), copyArray);
			} 
			if (toConvert is IList) {
				return new ArgList((IList) toConvert).DeepClone(new List<Object>(), copyArray);
			}
			// Anything that is not a collection is returned by reference.
			return toConvert;
		}
		
		/// <summary>
		/// Returns the value associated with a given path within an object. The "path"
		/// name has a different format of "firstPartName|nextPart|nextPart2", where keys that name maps
		/// are just strings and keys that name ArgMaps or ArgLists are path names with
		/// '|' as the delimiter. Nested Maps and Lists are created as needed on Set operations
		/// within an ArgMap. This is how ArgMaps can be sensibly nested within ArgMaps.
		/// </summary>
		/// <param name="path">path within <paramref name="array"/> to get value for (where elements into lists and dictionaries seperated by '|')</param>
		/// <param name="array">array to look within using <paramref name="path"/> for value</param>
		/// <returns>value found in <paramref name="array"/> at path <paramref name="path"/>, or null</returns>
        public static object GetByPath(string path, object array)
		{
			object[] lastTwo = GetLast2ByPath(path, array, false);
			// For a key with no '|', GetLast2ByPath returns the object itself and the key, so the
			// lookup is a single GetFromObj call.
			return lastTwo != null ? GetFromObj(lastTwo[0], (string)lastTwo[1], null, false) : null;
		}

		/// <summary>
		/// Sets the value at a certain path within an IDictionary (ArgMap) or IList
		/// as with the <see cref="ArgMap.GetByPath(string,object)"/>, and set's the value for the
		/// final path element.
		/// </summary>
		/// <param name="path">path within array to set value for (elements of lists and dictionaries seperated by '|')</param>
		/// <param name="array">array to find value within using path</param>
		/// <param name="value">value to set array at path <paramref name="path"/> to</param>
        public static void SetByPath(string path, object array, object value)
		{
			// createObjs is true, so missing intermediate maps or lists are built along the way.
			// For "a|0|b" on an empty map, "a" becomes an ArgList, element 0 becomes an ArgMap,
			// and "b" is set in it.
			object[] lastTwo = GetLast2ByPath(path, array, true);
			object last = lastTwo[0];
			string name = (string)lastTwo[1];
			if (last is IDictionary) {
				if (value == null) {
					((IDictionary)last).Remove(name);
				} else {
					((IDictionary)last)[name] = value;
				}
			} else {
				// For a list parent the value is inserted, not replaced, shifting later elements
				// up. "l|1" on [x,y] gives [x,value,y]. A non-numeric name throws FormatException,
				// and an index past Count throws.
				int index = int.Parse(name, CultureInfo.InvariantCulture);
				((IList) last).Insert(index, value);
			}
		}

        private static object[] GetLast2ByPath(string key, object val, bool createObjs) {
			// ReSharper disable once PossibleNullReferenceException
			var names = key.Split('|');
			if (names.Length < 2)
			{
				return new[] { val, key };
			}
			object[] lastTwo = new object[2];
			// Each step gets the following name so that, when it has to create a container, it can
			// choose a list for a numeric next name and a map otherwise.
			for (int ndx = 0; ndx < names.Length - 1; ndx++) {	// iterate to one before end
				// Once any step returns null, all further steps also return null, so a broken path
				// gives a null parent instead of throwing.
				val = GetFromObj(val, names[ndx], names[ndx + 1], createObjs);
			}
			lastTwo[0] = val;	// the object (ie, dictionary or list) that the last name seperated by '|'	 is found within
			lastTwo[1] = names[names.Length - 1];	// last name, which could be an index (int value converted to a string) or a keyname
			return lastTwo;
		}
// ReSharper disable once MethodTooLong
        private static object GetFromObj(object val, string name, string nextName, bool createObjs) {
			object newValue = null;
			if (val is IDictionary) {
				newValue = ((IDictionary)val)[name];
				// Nothing is created for the last step (nextName is null), so only intermediate
				// containers are made.
				if (createObjs && newValue == null && nextName != null) {
					int index;
					if (int.TryParse(nextName, NumberStyles.Integer, CultureInfo.InvariantCulture, out index)) {
						newValue = new ArgList();
					} else {
						newValue = new ArgMap();
					}
					((IDictionary)val)[name] = newValue;
				}
			} else if (val is IList) {
				IList list = (IList)val;
				int index = 0;
				// A non-numeric name inside a list stops the walk.
				if (!int.TryParse(name, NumberStyles.Integer, CultureInfo.InvariantCulture, out index)) {
					return null;
				}
				// A negative index is never read; it skips this and yields null unless a container
				// is created.
				if (index >= 0 && list.Count > index) {
					newValue = list[index];
				}
				if (createObjs && newValue == null && nextName != null) {
					int nextIndex;
					if (int.TryParse(nextName, NumberStyles.Integer, CultureInfo.InvariantCulture, out nextIndex)) {
						newValue = new ArgList();
					} else {
						newValue = new ArgMap();
					}
				}
				if (createObjs && newValue != null) {
					// Pads with nulls up to the index. For a list of 1 and index 3, two nulls are
					// added and then slot 3 is appended and set.
					while (list.Count <= index) {
						list.Add(null);
					}
					// Only a walk that creates containers writes here; an existing element is
					// written back to itself. A plain read leaves the list as it is.
					list[index] = newValue;
				}
			} else {
				newValue = null;
			}
			return newValue;
		}

		/// <summary>
		/// Return the path names ('|' delimited) of all leaf values within a nested map or list.
		/// Null map values are skipped; arrays are treated as leaf values.
		/// </summary>
		/// <param name="value">map or list to collect the path names of</param>
		/// <returns>list of path names</returns>
		public static IEnumerable DeepKeys(object value) {
			List<string> result = new List<string>();
			if (value is IDictionary) {
				IDictionary dict = (IDictionary)value;
				foreach (string key in dict.Keys) {
					object val = dict[key];
					if (val == null) {
						continue;
					}
					// Arrays count as leaves even though they implement IList, so their elements
					// get no path names.
					if (!val.GetType().IsArray && (val is IDictionary || val is IList)) {
						string prefix = key + "|";
						// An empty nested map or list contributes no keys at all, so it disappears
						// from the result.
						foreach (string subKey in DeepKeys(val)) {
							result.Add(prefix + subKey);
						}
						continue;
					}
					result.Add(key);
				}
			} else if (value is IList) {
				IList list = (IList)value;
				for (int ndx = 0; ndx < list.Count; ndx++) {
					string key = Convert.ToString(ndx, CultureInfo.InvariantCulture);
					object val = list[ndx];
					// Unlike map entries, null list elements are kept as leaf keys, so indexes
					// stay aligned with positions.
					if (val != null && !val.GetType().IsArray && (val is IDictionary || val is IList)) {
						string prefix = key + "|";
						foreach (string subKey in DeepKeys(val)) {
							result.Add(prefix + subKey);
						}
						continue;
					}
					result.Add(key);
				}
			}
			return result;
		}

		public override string ToString() {
			ArgMap prettyPrint = new ArgMap();
			// These options limit output so ToString stays short for large maps: at most 5 array
			// and list items, and no recursion.
			prettyPrint["maxArrayLen"] = 5;
			prettyPrint["maxListLen"] = 5;
			prettyPrint["indentOffset"] = 1;
            prettyPrint["recurse"] = false;
			return Json.Encode(this, prettyPrint);
		}
	}
}
