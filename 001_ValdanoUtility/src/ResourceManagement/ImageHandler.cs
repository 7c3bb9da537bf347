using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace Valdano.Utility.ResourceManagement
{
    /// <summary>
    /// Hands out leases on the images embedded in an assembly. An image enum's fields name their
    /// files with [EmbeddedImage] and [EmbeddedAnimation]; InitializeAssemblyResources registers
    /// the resource prefix of the enum type. Each image is loaded once and shared by all its
    /// leases; a charter that no lease holds any more is released by ForceManualResourceCleanup.
    /// </summary>
    public static class ImageHandler
    {
        private static readonly object _sync = new object();
        private static readonly Dictionary<Type, string> _resourcePrefixes = new Dictionary<Type, string>();
        private static readonly Dictionary<string, ImageCharter> _images = new Dictionary<string, ImageCharter>();
        private static readonly Dictionary<Enum, AnimationCharter> _animations = new Dictionary<Enum, AnimationCharter>();
        private static Form _form;

        /// <summary>
        /// The form whose dpi the images are drawn for, until Stop.
        /// </summary>
        public static void Start(Form form)
        {
            _form = form;
        }

        /// <summary>
        /// Releases every cached image and animation.
        /// </summary>
        public static void Stop()
        {
            lock (_sync)
            {
                foreach (ImageCharter charter in _images.Values)
                    charter.Dispose();
                _images.Clear();
                foreach (AnimationCharter charter in _animations.Values)
                    charter.Dispose();
                _animations.Clear();
                _form = null;
            }
        }

        public static void InitializeAssemblyResources(Type enumType, string resourcePrefix)
        {
            lock (_sync)
                _resourcePrefixes[enumType] = resourcePrefix;
        }

        public static void UninitializeAssemblyResources(Type enumType)
        {
            lock (_sync)
                _resourcePrefixes.Remove(enumType);
        }

        public static string ConvertBaseNameToCompleteResourceName(Enum image, EmbeddedAnimationAttribute attribute)
        {
            return ConvertBaseNameToCompleteResourceName(image, attribute.FileName);
        }

        private static string ConvertBaseNameToCompleteResourceName(Enum image, string fileName)
        {
            string prefix;
            lock (_sync)
            {
                if (!_resourcePrefixes.TryGetValue(image.GetType(), out prefix))
                    prefix = image.GetType().Namespace;
            }
            return prefix + "." + fileName;
        }

        public static EmbeddedAnimationAttribute[] GetAnimationAttributes(Enum image)
        {
            return (EmbeddedAnimationAttribute[])GetAttributes(image, typeof(EmbeddedAnimationAttribute));
        }

        private static Attribute[] GetAttributes(Enum image, Type attributeType)
        {
            FieldInfo field = image == null ? null : image.GetType().GetField(image.ToString());
            if (field == null)
                return (Attribute[])Array.CreateInstance(attributeType, 0);
            return (Attribute[])field.GetCustomAttributes(attributeType, false);
        }

        /// <summary>
        /// A lease on the named manifest resource of the assembly; a missing resource gives the
        /// red X placeholder of ImageCharter.
        /// </summary>
        public static ImageLease GetImageLease(string resourceName, Assembly assembly)
        {
            string key = (assembly == null ? string.Empty : assembly.FullName) + "|" + resourceName;
            lock (_sync)
            {
                ImageCharter charter;
                if (!_images.TryGetValue(key, out charter) || charter.Disposed)
                {
                    charter = new ImageCharter(resourceName, ImageState.Normal, assembly);
                    _images[key] = charter;
                }
                return new ImageLease(charter);
            }
        }

        public static ImageLease GetImageLease(Enum image)
        {
            return GetImageLease(image, ImageState.Normal);
        }

        /// <summary>
        /// The image the field declares for the state; without one, its Normal image, and
        /// without that, its first image.
        /// </summary>
        public static ImageLease GetImageLease(Enum image, ImageState state)
        {
            EmbeddedImageAttribute chosen = null;
            foreach (EmbeddedImageAttribute attribute in (EmbeddedImageAttribute[])GetAttributes(image, typeof(EmbeddedImageAttribute)))
            {
                if (attribute.State == state)
                {
                    chosen = attribute;
                    break;
                }
                if (chosen == null || (attribute.State == ImageState.Normal && chosen.State != ImageState.Normal))
                    chosen = attribute;
            }
            if (chosen == null)
                return GetImageLease(null, null);
            return GetImageLease(ConvertBaseNameToCompleteResourceName(image, chosen.FileName), image.GetType().Assembly);
        }

        public static AnimationLease GetAnimationLease(Enum image)
        {
            lock (_sync)
            {
                AnimationCharter charter;
                if (!_animations.TryGetValue(image, out charter) || charter.Disposed)
                {
                    charter = new AnimationCharter(image);
                    _animations[image] = charter;
                }
                return new AnimationLease(charter);
            }
        }

        /// <summary>
        /// An icon of the image's Normal state; the caller disposes it.
        /// </summary>
        public static ManagedIcon GetIcon(Enum image)
        {
            using (ImageLease lease = GetImageLease(image))
            {
                Bitmap bitmap;
                lease.CopyBitmap(out bitmap);
                using (bitmap)
                    return new ManagedIcon(bitmap);
            }
        }

        /// <summary>
        /// A new image of the given width, filled by repeating the source image across it; it
        /// is not cached, and disposing its lease releases it.
        /// </summary>
        public static ImageLease CreateImageLeaseWidth(ImageLease source, int width, SizeF dpi)
        {
            Bitmap bitmap = new Bitmap(Math.Max(width, 1), Math.Max(source.Height, 1));
            using (Graphics g = Graphics.FromImage(bitmap))
            {
                for (int x = 0; x < width && source.Width > 0; x += source.Width)
                    source.DrawImage(g, new Rectangle(x, 0, source.Width, source.Height));
            }
            return new ImageLease(new ImageCharter(source.ImageName, bitmap, dpi));
        }

        /// <summary>
        /// Releases the cached images and animations that no lease holds.
        /// </summary>
        public static void ForceManualResourceCleanup()
        {
            lock (_sync)
            {
                foreach (string key in new List<string>(_images.Keys))
                {
                    if (!_images[key].HasLeases)
                    {
                        _images[key].Dispose();
                        _images.Remove(key);
                    }
                }
                foreach (Enum key in new List<Enum>(_animations.Keys))
                {
                    if (!_animations[key].HasLeases)
                    {
                        _animations[key].Dispose();
                        _animations.Remove(key);
                    }
                }
            }
        }
    }
}
