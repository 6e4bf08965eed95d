/*
 * Provides general helpers for the licensing code: string cleanup and replacement, sorting and
 * converting string collections, estimating remaining time, and decoding byte buffers into text.
 * To decode, GetStringFromBytes asks GetEncodingFromBytes for an encoding and a byte order mark
 * length. GetEncodingFromBytes uses the shared preamble arrays and the IsWellFormed checks to
 * choose. EnumeratorLimit caps how many items an enumerator yields. ListSlice exposes a window of
 * another IList, and its edits pass straight through to that list.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Text;
using System.Collections.Specialized;
using System.Security.Cryptography;

namespace DalnoTra.Licensing.Internal
{
    public sealed class Transform
    {
        /// <summary>
        /// The preambles are read once from the framework encodings and shared by every byte order
        /// mark check below.
        /// </summary>
        static byte[] _unicodePreamble = Encoding.Unicode.GetPreamble();
        static byte[] _unicodeBigPreamble = Encoding.BigEndianUnicode.GetPreamble();
        static byte[] _utf8Preamble = Encoding.UTF8.GetPreamble();

        /// <summary>
        /// Keeps only letters and digits, lowered with the invariant culture so the result does not
        /// depend on the current locale; "Ab-1 c" becomes "ab1c".
        /// </summary>
        public static string StripNonAlphaNum(string str)
        {
            StringBuilder sb = new StringBuilder(str.Length);

            foreach (char ch in str)
            {
                if (Char.IsLetterOrDigit(ch))
                {
                    sb.Append(Char.ToLower(ch, CultureInfo.InvariantCulture));
                }
            }

            return sb.ToString();
        }

        public static void Sort(StringCollection list)
        {
            // ArrayList.Adapter wraps the collection instead of copying it, so sorting the adapter
            // reorders the StringCollection in place.
            System.Collections.ArrayList.Adapter(list).Sort();
        }

        public static void Sort(StringCollection list, bool removeDuplicates)
        {
            Sort(list);

            if (removeDuplicates)
            {
                // Relies on the sort above to put equal strings side by side, then walks backward
                // and drops the later string of each equal pair, so indices not yet visited stay
                // valid. For sorted ["a","a","b"], i=2 keeps "b" and i=1 removes the second "a",
                // giving ["a","b"].
                int i = list.Count;
                while ((i = i - 1) > 0)
                {
                    if (list[i] == list[i - 1])
                        list.RemoveAt(i);
                }
            }
        }

        public static string[] StringCollectionToArray(StringCollection strings)
        {
            if (strings == null)
            {
                return null;
            }

            string[] array = new string[strings.Count];

            for (int i = 0; i < array.Length; ++i)
            {
                array[i] = strings[i];
            }

            return array;
        }

        public static TimeSpan EstimateRemainingTime(int totalUnits, int currentUnits, DateTime startTime)
        {
            // Scales elapsed time by total over completed units and subtracts the time already
            // passed: 10 of 40 units done after 30 seconds projects 120 seconds in all, so 90
            // remain. startTime is measured against DateTime.UtcNow, and currentUnits must be
            // non-zero or the integer division throws.
            TimeSpan elapsedTime = DateTime.UtcNow.Subtract(startTime);
            TimeSpan estimatedFinalTime = TimeSpan.FromTicks(elapsedTime.Ticks * totalUnits / currentUnits);
            return estimatedFinalTime.Subtract(elapsedTime);
        }

        public static string Replace(string target, string find, string replace)
        {
            if (target == null || find == null || replace == null)
            {
                throw new NullReferenceException("Replace: can't pass null");
            }

            // An empty find returns the target unchanged; otherwise IndexOf would keep matching
            // the empty string at the same position and the loop would never end.
            if (target.Length == 0 || find.Length == 0)
            {
                return target;
            }

            // The builder is created only on the first match, so a target with no match comes back
            // as the same instance.
            StringBuilder result = null;

            int pos;
            int iter = 0;

            do
            {
                pos = target.IndexOf(find, iter);
                if (pos >= 0)
                {
                    if (result == null)
                    {
                        // Seeds the builder with the text before the first match and reserves room
                        // for about ten replacements when replace is longer than find.
                        result = new StringBuilder(
                            target.Substring(0, pos),
                            Math.Max(target.Length, target.Length + ((replace.Length - find.Length) * 10))
                        );
                    } else if (pos > iter) {
                        // Copies the unmatched text between the previous match and this one;
                        // back-to-back matches have nothing to copy.
                        result.Append(target.Substring(iter, pos - iter));
                    }

                    result.Append(replace);
                    // Searching resumes after the match, so matches never overlap and inserted
                    // text is never searched again: "a-b-c" with "-" to "+" makes two replacements
                    // and then appends the tail "c".
                    iter = pos + find.Length;
                }
            }
            while (pos >= 0);

            if (result == null)
            {
                return target;
            }

            result.Append(target.Substring(iter));
            return result.ToString();
        }

        public static string Replace(string target, char find, char replace)
        {
            return Replace(target, new string(find, 1), new string(replace, 1));
        }

        public static string Remove(string haystack, string needle)
        {
            return Replace(haystack, needle, "");
        }

        public static string Remove(string haystack, string[] needles)
        {
            foreach (string needle in needles)
            {
                // Each needle is removed from the result of the previous one, so a removal can
                // join text into a later needle: needles ["x","ab"] turn "axb" into "ab" and then
                // into "".
                haystack = Remove(haystack, needle);
            }

            return haystack;
        }

        public static string NormalizeLineEndings(string text)
        {
            // CRLF pairs are replaced before lone CRs; in the other order "\r\n" would become
            // "\n\n" and add blank lines.
            return Transform.Replace(
                   Transform.Replace(text, "\r\n", "\n"),
                   '\r', '\n');
        }

        public static string EscapeForCommandLine(string arg)
        {
            // Escapes CR, LF and tab as backslash sequences, backslash-escapes double quotes,
            // doubles percent signs and wraps everything in quotes, so a"b%c becomes "a\"b%%c". No
            // step inserts a character that a later step rewrites.
            return '"'
                 + Transform.Replace(
                   Transform.Replace(
                   Transform.Replace(
                   Transform.Replace(
                   Transform.Replace(arg,
                        "\r", "\\r"),
                        "\n", "\\n"),
                        "\t", "\\t"),
                        "\"", "\\\""),
                        "%", "%%")
                 + '"';
        }

        public static System.Collections.ArrayList CreateArrayList(IEnumerator e)
        {
            System.Collections.ArrayList list = new System.Collections.ArrayList();
            // Reads from the enumerator's current position without resetting it first.
            while (e.MoveNext())
            {
                list.Add(e.Current);
            }

            list.TrimToSize();
            return list;
        }

        public static StringCollection CreateStringCollection(IEnumerator e)
        {
            StringCollection list = new StringCollection();
            while (e.MoveNext())
            {
                // Each element is stored as its ToString text, so a null element throws.
                list.Add(e.Current.ToString());
            }

            return list;
        }

        public static string AbbreviateText(string msg)
        {
            if (msg != null)
            {
                // Trimming first skips leading blank lines. The split at the first CR or LF is
                // made at most once, so "  Error\r\ndetails" yields "Error".
                string[] lines = msg.Trim().Split(new char[] { '\r', '\n' }, 2);
                return lines[0];
            }

            return null;
        }

        public static Encoding GetEncodingFromBytes(byte[] bytes, int offset, int length, Encoding fallBack, out int startOffset)
        {
            // startOffset reports the length of the byte order mark so callers decode after it,
            // and it stays 0 when there is no mark.
            startOffset = 0;

            // Marks are checked before content: little-endian UTF-16 first, then big-endian
            // UTF-16, then UTF-8.
            if (IsWellFormedUnicode(bytes, offset, length))
            {
                startOffset = 2;
                return Encoding.Unicode;
            }

            if (IsWellFormedUnicodeBig(bytes, offset, length))
            {
                startOffset = 2;
                return Encoding.BigEndianUnicode;
            }

            if (length >= 3
                && (bytes[offset] == _utf8Preamble[0]
                && bytes[offset + 1] == _utf8Preamble[1]
                && bytes[offset + 2] == _utf8Preamble[2]))
            {
                startOffset = 3;
                return Encoding.UTF8;
            }

            // Without a mark, any range that passes the UTF-8 structure check counts as UTF-8.
            // Plain ASCII and an empty range both pass, so fallBack is used only when the bytes
            // break UTF-8 rules.
            if (IsWellFormedUtf8(bytes, offset, length))
            {
                return Encoding.UTF8;
            }

            return fallBack;
        }

        public static string GetStringFromBytes(byte[] bytes, int offset, int length, Encoding fallBack)
        {
            int startOffset;

            Encoding enc = GetEncodingFromBytes(bytes, offset, length, fallBack, out startOffset);
            // Null arises only when fallBack is null and nothing was detected.
            if (enc == null)
            {
                return null;
            }

            return enc.GetString(bytes, offset + startOffset, length - startOffset);
        }

        public static string GetStringFromBytes(byte[] bytes, Encoding fallBack)
        {
            return Transform.GetStringFromBytes(bytes, 0, bytes.Length, fallBack);
        }

        internal static bool IsWellFormedUnicode(byte[] bytes, int offset, int length)
        {
            // The length check keeps a range shorter than two bytes from being read past its end.
            if (length >= 2
                && (bytes[offset] == _unicodePreamble[0]
                && bytes[offset + 1] == _unicodePreamble[1]))
            {
                return true;
            }

            return false;
        }

        internal static bool IsWellFormedUnicodeBig(byte[] bytes, int offset, int length)
        {
            if (length >= 2
                && (bytes[offset] == _unicodeBigPreamble[0]
                && bytes[offset + 1] == _unicodeBigPreamble[1]))
            {
                return true;
            }

            return false;
        }

        internal static bool IsWellFormedUtf8(byte[] bytes, int offset, int length)
        {
            int chSize;
            byte ch;
            int end = offset + length;

            // Walks one sequence at a time: the number of leading 1 bits in the lead byte gives
            // the sequence length, and each following byte must match 10xxxxxx.
            for (int i = offset; i < end; )
            {
                ch = bytes[i++];

                // Shifting the byte left drops bits off the top, so the loop always ends; 0xC3
                // counts 2 and 0xFF counts 8.
                for (chSize = 0; (ch & 0x80) != 0; ch <<= 1)
                {
                    chSize++;
                }

                if (chSize != 0)
                {
                    if (chSize > 4)
                    {
                        return false;
                    }

                    // A single leading 1 bit marks a continuation byte, which cannot start a
                    // sequence.
                    if (chSize == 1)
                    {
                        return false;
                    }

                    // The lead byte is already consumed, so one fewer byte follows; for 0xC3 0xA9
                    // one byte is read, and 0xA9 & 0xC0 equals 0x80, so it passes.
                    chSize--;

                    while (chSize-- != 0)
                    {
                        // A sequence cut off by the end of the range is rejected.
                        if (i >= end)
                        {
                            return false;
                        }

                        ch = bytes[i++];

                        if ((ch & 0xc0) != 0x80)
                        {
                            return false;
                        }
                    }
                }
            }

            return true;
        }
    }

    /// <summary>
    /// Passes through at most max items of the inner enumerator; a max of zero or less yields
    /// nothing.
    /// </summary>
    public class EnumeratorLimit : IEnumerator
    {
        IEnumerator _inner;
        int _max;
        int _count;

        public EnumeratorLimit(IEnumerator inner, int max)
        {
            _inner = inner;
            _max = max;
        }

        public bool MoveNext()
        {
            if (_count >= _max)
            {
                return false;
            }

            if (_inner.MoveNext())
            {
                _count++;
                return true;
            }

            // Once the inner enumerator runs dry, _count is pinned at _max, so later calls return
            // false without touching the inner one.
            _count = _max;
            return false;
        }

        public object Current
        {
            get
            {
                return _inner.Current;
            }
        }

        public void Reset()
        {
            // Resetting the inner enumerator as well restarts the limit together with the
            // sequence.
            _inner.Reset();
            _count = 0;
        }
    }

    /// <summary>
    /// Views n items of another list starting at offset: index k maps to inner index _offset + k,
    /// so with offset 3, this[0] is inner[3]. Inserts and removals edit the inner list and adjust
    /// the slice length.
    /// </summary>
    public class ListSlice : IList
    {
        class EnumeratorByIndex : IEnumerator
        {
            IList _list;
            int _idx;

            public EnumeratorByIndex(IList list)
            {
                _list = list;
                _idx = -1;
            }

            public bool MoveNext()
            {
                // Count is read on every step, so the enumerator follows changes in the slice
                // length.
                if ((_idx = _idx + 1) >= _list.Count)
                {
                    return false;
                }

                return true;
            }

            public object Current
            {
                get
                {
                    return _list[_idx];
                }
            }

            public void Reset()
            {
                _idx = -1;
            }
        }

        IList _inner;
        int _offset;
        int _n;

        public ListSlice(IList inner, int offset, int n)
        {
            _inner = inner;
            _offset = offset;
            _n = n;
        }

        public IEnumerator GetEnumerator()
        {
            return new EnumeratorByIndex(this);
        }

        public void CopyTo(Array array, int offset)
        {
            for (int i = 0; i < this.Count; i++)
            {
                array.SetValue(this[i], offset + i);
            }
        }

        public int Count
        {
            get
            {
                return _n;
            }
        }

        public bool IsSynchronized
        {
            get
            {
                return _inner.IsSynchronized;
            }
        }

        public object SyncRoot
        {
            get
            {
                return _inner.SyncRoot;
            }
        }

        public int Add(object x)
        {
            // Appending inserts into the inner list at _offset + Count, which shifts any inner
            // items after the window up by one.
            int offset = this.Count;
            this.Insert(offset, x);
            return offset;
        }

        public void AddRange(ICollection c)
        {
            foreach (object o in c)
            {
                this.Add(o);
            }
        }

        public void Clear()
        {
            while (this.Count > 0)
            {
                this.RemoveAt(0);
            }
        }

        public bool Contains(object x)
        {
            return this.IndexOf(x) >= 0;
        }

        public int IndexOf(object x)
        {
            for (int i = 0; i < this.Count; i++)
            {
                // Equals is called on the stored item, so a null item in the window throws.
                if (this[i].Equals(x))
                {
                    return i;
                }
            }

            return -1;
        }

        public int IndexOf(object x, int offset, int n)
        {
            // offset and n are positions within the slice, not within the inner list.
            for (int i = offset; i < offset + n; i++)
            {
                if (this[i].Equals(x))
                {
                    return i;
                }
            }

            return -1;
        }

        public void Insert(int offset, object x)
        {
            _inner.Insert(_offset + offset, x);
            _n++;
        }

        public void InsertRange(int offset, ICollection c)
        {
            foreach (object o in c)
            {
                // Advancing offset after each insert keeps the items in the collection's order.
                this.Insert(offset++, o);
            }
        }

        public bool IsFixedSize
        {
            get
            {
                return _inner.IsFixedSize;
            }
        }

        public bool IsReadOnly
        {
            get
            {
                return _inner.IsReadOnly;
            }
        }

        public void Remove(object x)
        {
            int offset = this.IndexOf(x);
            if (offset >= 0)
            {
                this.RemoveAt(offset);
            }
        }

        public void RemoveAt(int offset)
        {
            _inner.RemoveAt(_offset + offset);
            _n--;
        }

        public void RemoveRange(int offset, int n)
        {
            while (n-- > 0)
            {
                // Removes at the same position each time because later items shift down after
                // every removal.
                this.RemoveAt(offset);
            }
        }

        public object this[int k]
        {
            get
            {
                return _inner[_offset + k];
            }

            set
            {
                _inner[_offset + k] = value;
            }
        }
    }
}
