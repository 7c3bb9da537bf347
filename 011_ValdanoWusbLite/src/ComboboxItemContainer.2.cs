/*
 * Pairs a display string with an arbitrary tag object, and ToString returns the string. Sorting
 * orders items by the numeric value of enum tags, converted with Convert.ToUInt64. Disposal
 * follows the standard pattern and clears both fields once.
 */
using System;

namespace Valdano.WusbLite
{
    public class ComboboxItemContainer : IDisposable, IComparable
    {
        string _text;
        object _tag;
        bool _alreadyDisposed = false;

        public ComboboxItemContainer(string text, object tag)
        {
            _text = text;
            _tag = tag;
        }

        #region Disposal
        /// <summary>
        /// Destructor which calls Dispose.
        /// </summary>
        ~ComboboxItemContainer()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            // Instruction that the garbage collector should not call the object destructor
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool isDisposing)
        {
            if (_alreadyDisposed)
                return;
            // Only an explicit Dispose call marks the item disposed and clears its fields; the
            // finalizer path changes nothing.
            if (isDisposing)
            {
                _alreadyDisposed = true;
                _tag = null;
                _text = null;
            }
        }
        #endregion

        #region IComparable Members

        public int CompareTo(object obj)
        {
            ComboboxItemContainer otherCic = obj as ComboboxItemContainer;
            if ((this.Tag != null) && this.Tag.GetType().IsEnum)
            {
                // For enum tags with underlying values 1 and 3, the ulongs 1 and 3 compare to a
                // negative result, so this item sorts first.
                ulong thisUInt = Convert.ToUInt64(this.Tag);
                ulong otherUInt = Convert.ToUInt64(otherCic.Tag);
                return thisUInt.CompareTo(otherUInt);
            }
            else
            {
                // An item whose tag is null or not an enum always reports itself as smaller.
                return -1;
            }
        }
        #endregion

        public string Text
        {
            get
            {
                return _text;
            }
            set
            {
                _text = value;
            }
        }

        /// <summary>
        /// Tag is set only through the constructor, while Text can be reassigned.
        /// </summary>
        public object Tag 
        {
            get
            {
                return _tag;
            }
        }

        /// <summary>
        /// Returns null after Dispose, because Dispose clears _text.
        /// </summary>
        public override string ToString()
        {
            return _text;
        }

    }
}
