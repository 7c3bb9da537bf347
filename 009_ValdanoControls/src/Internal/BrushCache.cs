/*
 * Keeps one SolidBrush per ARGB value in a lazily created singleton dictionary, so repeated
 * requests for the same color return the same brush instance. Every overload reduces its color to
 * the ARGB integer used as key. ClearCache disposes every cached brush and empties the dictionary,
 * and the finalizer calls it as well.
 */
using System.Collections.Generic;
using System.Drawing;

namespace Valdano.Controls.Internal {
    internal sealed class BrushCache {
        private Dictionary<int,SolidBrush> _brushList = new Dictionary<int,SolidBrush>();
        private static BrushCache _brushes = null;

        ~BrushCache() {
            ClearCache();
        }

        public static void ClearCache() {
            lock(Instance._brushList) {
                foreach(KeyValuePair<int,SolidBrush> p in Instance._brushList) {
                    p.Value.Dispose();
                }
                Instance._brushList.Clear();
            }
        }

        public static SolidBrush GetBrush(Color color) {
            return GetBrush(color.ToArgb());
        }
        /// <summary>
        /// Color.FromArgb with three components gives alpha 255, so this matches an opaque Color.
        /// </summary>
        public static SolidBrush GetBrush(int red,int green,int blue) {
            return GetBrush(Color.FromArgb(red,green,blue).ToArgb());
        }

        /// <summary>
        /// The returned brush is shared with later callers and is disposed by ClearCache.
        /// </summary>
        public static SolidBrush GetBrush(int argb) {
            if(!Instance._brushList.ContainsKey(argb)) {
                Instance._brushList.Add(argb,new SolidBrush(Color.FromArgb(argb)));
            }
            return Instance._brushList[argb];
        }

        public static BrushCache Instance {
            get {
                if(_brushes == null) {
                    _brushes = new BrushCache();
                }
                return _brushes;
            }
        }


    }
}
