using System;

/// <summary>
/// This class handles containing data that is to sit within a combo box, it allows us
/// to sort the list however we cant as it allows making a combobox item for some
/// natural type, then letting us sort it by that natural type.  Example: Make an item list
/// for some enum, then sort it the enum.
/// </summary>
namespace Valdano.WusbLite
{
    public class ComboboxItemContainer : IDisposable, IComparable
    {
        string _text = null;
        object _tag = null;
        bool _alreadyDisposed = false;

        public ComboboxItemContainer(string text, object tag)
        {
            _text = text;
            _tag = tag;
        }

        ~ComboboxItemContainer()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool isDisposing)
        {
            // The finalizer path does nothing. Only an explicit Dispose clears the fields, and
            // later calls are no-ops.
            if (!_alreadyDisposed)
            {
                // This prevents this object from being re-disposed if it was already disposed

                if (isDisposing)
                {
                    // This indicates that this method was called as a result of a direct Dispose call, as opposed to a 
                    // resurrected object Finalizer call

                    _alreadyDisposed = true;
                    _tag = null;
                    _text = null;
                }
            }
        }

        /// <summary>
        /// This method is inserted so we can sort these by items of like..
        /// </summary>
        public int CompareTo(object obj)
        {
            // When Tag is an enum, obj must be a ComboboxItemContainer; otherwise _item is null
            // and a NullReferenceException is thrown.
            ComboboxItemContainer _item = obj as ComboboxItemContainer;

            if (Tag != null)
            {
                // Enum tags sort by numeric value. A null or non-enum tag always returns -1, so
                // such items have no consistent order.
                if (Tag.GetType().IsEnum)
                {
                    // compare as unsigned int 64.
                    UInt64 myobj = Convert.ToUInt64(Tag);
                    // A negative enum value makes Convert.ToUInt64 throw OverflowException.
                    UInt64 otherobj = Convert.ToUInt64(_item.Tag);
                    return myobj.CompareTo(otherobj);
                }
            }

            // otherwise there was a comparison problem.
            return -1;
        }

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

        public object Tag
        {
            get
            {
                return _tag;
            }
        }

        public override string ToString()
        {
            // ComboBox displays ToString, so this text is what the list shows; it is null after
            // Dispose.
            return _text;
        }
    }
}
