/*
 * Presents the diagnosis elements from one native callback as a read-only IDictionary keyed by
 * tag. Lookups scan the array in order. Each value read copies the element's bytes from its native
 * pointer at that moment, so values must be read while that memory is still valid. Every mutating
 * member, plus Contains and CopyTo, throws NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Simulator.Net
{
    using DiagnosisDataElement = NativeSimulator.DiagnosisDataElement;

    public class ReferencedDataElements : IDictionary<uint, byte[]>
    {
        /// <summary>
        /// Stored as given, without copying, and may be null. Lookups then report absence, Keys and
        /// Values return null, and enumeration yields nothing.
        /// </summary>
        private readonly DiagnosisDataElement[] data;

        public ReferencedDataElements(DiagnosisDataElement[] data)
        {
            this.data = data;
        }

        /// <summary>
        /// Tags are listed in array order and appear more than once if the array repeats a tag.
        /// </summary>
        public ICollection<uint> Keys
        {
            get
            {
                if (data == null)
                {
                    return null;
                }
                var result = new List<uint>();
                foreach (var de in data)
                {
                    result.Add(de.tag);
                }
                return result;
            }
        }

        /// <summary>
        /// Copies every element's bytes each time the property is read, in the same order as Keys.
        /// A zero-length element gives an empty array.
        /// </summary>
        public ICollection<byte[]> Values
        {
            get
            {
                if (data == null)
                {
                    return null;
                }
                var result = new List<byte[]>();
                foreach (var de in data)
                {
                    var array = new byte[de.data.length];
                    Marshal.Copy(de.data.ptr, array, 0, (int)de.data.length);
                    result.Add(array);
                }
                return result;
            }
        }

        /// <summary>
        /// Counts array entries, with repeated tags included.
        /// </summary>
        public int Count
        {
            get
            {
                return data.Length;
            }
        }

        public bool IsReadOnly
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Returns null for a missing tag instead of throwing KeyNotFoundException, and returns the
        /// first match when a tag repeats. Each call yields a fresh copy, so changing it leaves the
        /// native bytes untouched.
        /// </summary>
        public byte[] this[uint key]
        {
            get
            {
                if (data == null)
                {
                    return null;
                }
                foreach (var de in data)
                {
                    if (de.tag == key)
                    {
                        var array = new byte[de.data.length];
                        Marshal.Copy(de.data.ptr, array, 0, (int)de.data.length);
                        return array;
                    }
                }
                return null;
            }
            set
            {
                throw new NotSupportedException();
            }
        }

        public bool ContainsKey(uint key)
        {
            if (data == null)
            {
                return false;
            }
            foreach (var x in data)
            {
                if (x.tag == key)
                {
                    return true;
                }
            }
            return false;
        }

        public void Add(uint key, byte[] value)
        {
            throw new NotSupportedException();
        }

        public bool Remove(uint key)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Uses the same first-match scan as the indexer. value is set to null before the search,
        /// so it is null whenever false is returned.
        /// </summary>
        public bool TryGetValue(uint key, out byte[] value)
        {
            value = null;
            if (data == null)
            {
                return false;
            }
            foreach (var de in data)
            {
                if (de.tag == key)
                {
                    var array = new byte[de.data.length];
                    Marshal.Copy(de.data.ptr, array, 0, (int)de.data.length);
                    value = array;
                    return true;
                }
            }
            return false;
        }

        public void Add(KeyValuePair<uint, byte[]> item)
        {
            throw new NotSupportedException();
        }

        public void Clear()
        {
            throw new NotSupportedException();
        }

        public bool Contains(KeyValuePair<uint, byte[]> item)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Because this throws, the List&lt;T&gt; constructor, which copies an ICollection&lt;T&gt;
        /// through CopyTo, cannot copy this dictionary; a foreach over it works.
        /// </summary>
        public void CopyTo(KeyValuePair<uint, byte[]>[] array, int arrayIndex)
        {
            throw new NotSupportedException();
        }

        public bool Remove(KeyValuePair<uint, byte[]> item)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// As an iterator, the null check and the copies run lazily as enumeration advances, one
        /// copy per element. Repeated tags are yielded as separate pairs.
        /// </summary>
        public IEnumerator<KeyValuePair<uint, byte[]>> GetEnumerator()
        {
            if (data == null)
                yield break;
            foreach (var de in data)
            {
                var array = new byte[de.data.length];
                Marshal.Copy(de.data.ptr, array, 0, (int)de.data.length);
                yield return new KeyValuePair<uint, byte[]>(de.tag, array);
            }
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
