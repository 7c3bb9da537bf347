namespace Valdano.Utility.ResourceManagement
{
    using System;
    using System.ComponentModel;
    using System.Windows.Forms;
    /// =-----------------------------------------------------------------------------------------------=
    /// <summary>
    ///     This class is extremely light-weight and is useful for taking more complex types and
    ///     flattening them out to a really simple string with some backing data used for
    ///     binding to complex objects.  This is especially handy when binding to controls
    ///     and displaying more user-friendly formatted test for properties (like controls)
    ///     and think something like an enum.  You could easily have this class take a raw
    ///     unformatted value (such as an int) and have it represent a complex object with
    ///     a more friendly text string (i.e.: a bit-mask user permission level: 0x3F3F3F3F.
    ///     This can also be used in situations where the reference (the tag, or second param
    ///     controls flow logic.  Instead of basing something such as a library of images off
    ///     of a string key (which always requires a hashtable lookup under the covers) you
    ///     could have the underlying data event (Char based with this tag bound to an ImageCharter
    ///     reference.  This spawns the next event immediately with nothing to do other than a property
    ///     get.
    /// </summary>
    /// =-----------------------------------------------------------------------------------------------=
    public class ComboboxItemContainer : IDisposable, IComparable
    {
        /// <summary>
        /// Display text; shown by both the Text property and ToString.
        /// </summary>
        private String _text;
        /// <summary>
        /// Bound object; the UI never reads it, and it is fixed once constructed.
        /// </summary>
        private Object _tag;
        private bool _alreadyDisposed;

        /// =-------------------------------------------------------------------------------------------=
        /// <summary>
        ///     The constructor used.  You should always provide a valid text string and the
        ///     underlying object it should represent.  The text is what is going to be rendered
        ///     into the text areas of the controls bound to this object all the the UI will
        ///     see is 'text'.
        /// </summary>
        /// <param name="text">The 'preferred' test for this object being referenced.</param>
        /// <param name="tag">The aggregated object to associate with the string/text property.</param>
        /// =-------------------------------------------------------------------------------------------=
        public ComboboxItemContainer(String text, object tag)
        {
            _text = text;
            _tag = tag;
        }

        /// =---------------------------------------------------------------------------------------------=
        /// <summary>
        ///     The standard finalizer for this class.
        /// </summary>
        /// =---------------------------------------------------------------------------------------------=
        ~ComboboxItemContainer()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            // Dispose(true) has already released everything, so the finalizer would only repeat
            // the work.
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool isDisposing)
        {
            // Repeat calls return here, so Dispose may be called any number of times.
            if (_alreadyDisposed) return;

            // Only the explicit Dispose path sets the flag and drops the text and tag; the
            // finalizer path changes nothing.
            if (isDisposing)
            {
                _alreadyDisposed = true;
                _tag = null;
                _text = null;
            }
        }

        /// <summary>
        /// Orders items only when this item's tag is an enum, by comparing the underlying values as
        /// UInt64 (tags 2 and 5 give a negative result). Any other tag, or a null one, always
        /// returns -1. obj must be a ComboboxItemContainer with a tag that converts to UInt64, and
        /// a negative enum value makes the conversion throw OverflowException.
        /// </summary>
        public int CompareTo(Object obj)
        {
            ComboboxItemContainer cObj = obj as ComboboxItemContainer;
            if (Tag != null && Tag.GetType().IsEnum)
            {
                var s1 = Convert.ToUInt64(Tag);
                var s2 = Convert.ToUInt64(cObj.Tag);
                return s1.CompareTo(s2);
            }
            return -1;
        }

        /// =---------------------------------------------------------------------------------------------=
        /// <summary>
        ///     The display text shown for this item.
        /// </summary>
        /// =---------------------------------------------------------------------------------------------=
        [ReadOnly(true)]
        [Browsable(true)]
        public string Text
        {
            // Changing this changes what ToString returns, because both read the same field.
            get { return _text; }
            set { _text = value; }
        }

        /// =---------------------------------------------------------------------------------------------=
        /// <summary>
        ///     The 'tag' is the actual object being referenced.  The important thing to remember
        ///     here is that _text property get/set are auto-bound by the UI.  The tag is opaque (by
        ///     definition) to the UI.
        /// </summary>
        /// =---------------------------------------------------------------------------------------------=
        [Browsable(true)]
        public object Tag
        {
            get { return _tag; }
        }

        /// =---------------------------------------------------------------------------------------------=
        /// <summary>
        ///     This overloaded method returns the _text string I set to the text property.  I did this
        ///     to override the to_string method because other languages (such as Java and Ruby) have no
        ///     concept (syntatically) of properties (as we do in .NET).  It is instead defined as x.get<>/set<>
        ///     and the actual var usage might be x.get<param>() /x.set_<param>(val);  In .NET, if the object we're
        ///     populating is bound against a member call of get/set, we have to employ the concept of a
        ///     lamda within the binding which is DOG slow and not 100% reliable (at least in terms of this app
        ///     domains requirements.  Since the exception here is that a binding.GetObj() call _has_ to call
        ///     ToString() because this object has no idea what we're handling for class types, it should
        ///     be assumed that wiring up string returns here is the best route.  This allows us to wire
        ///     up a direct binder pointed a string property and get the lamda call when there is explicit
        ///     member references in the object being rendered.
        /// </summary>
        /// <returns>string;</returns>
        /// =---------------------------------------------------------------------------------------------=
        public override string ToString()
        {
            // List controls with no display member call ToString, so this text is what they show.
            return _text;
        }
    }
}
