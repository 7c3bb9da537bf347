/*
 * Wraps ImageHandler so the forms can get image leases, animation leases and icons from the
 * CompactWusbImages resources, and maps each UsbDeviceType to an image enum value read from an
 * embedded XML file. Start must run before any lookup by device type: it starts ImageHandler with
 * the form, registers the resource directory, then builds UsbMapList. Stop undoes those steps in
 * reverse order and drops the map. The Started flag makes a repeated Start or Stop do nothing.
 */
using System;
using System.Xml;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using System.Collections.Generic;

using Valdano.Utility;
using Valdano.Utility.Log;
using Valdano.Wireless.API.Ultrawideband;
using Valdano.Wireless.Core;
using Valdano.Utility.ResourceManagement;

namespace Valdano.WusbLite
{
    static class CompactWusbImagesHelper
    {
        /// <summary>
        /// Set only after LoadUsbImageMap returns, so if loading throws, Started stays false and
        /// the next Start repeats every step, ImageHandler.Start included.
        /// </summary>
        private static bool Started = false;
        const string ImagesFileDirectory = "Valdano.WusbLite.Images";
        const string UsbImageMapName = "UsbImageMap.xml";
        /// <summary>
        /// Null before Start and after Stop; GetImage by device type locks on it, so it may only be
        /// called between the two, as lock on a null reference throws ArgumentNullException.
        /// </summary>
        static Dictionary<UsbDeviceType, Enum> UsbMapList;
        
        public static void Start(Form form) 
        {
            if (!Started)
            {
                ImageHandler.Start(form);

                ImageHandler.InitializeAssemblyResources(typeof(CompactWusbImages), ImagesFileDirectory);
                
                LoadUsbImageMap();
                
                Started = true;
            }
        }

        public static void Stop()
        {
            if (Started)
            {
                Started = false;

                // Resources are unregistered before ImageHandler.Stop, the reverse of the order
                // Start registers them in.
                ImageHandler.UninitializeAssemblyResources(typeof(CompactWusbImages));

                ImageHandler.Stop();

                if (UsbMapList != null)
                {
                    UsbMapList.Clear();
                    UsbMapList = null;
                }
            }
        }
        
        /// <summary>
        /// This method acquires an animation for us, we let the caller release the animation, this allows the caller
        /// to make sure it always gets relased.
        /// </summary>
        public static AnimationLease GetAnimation(CompactWusbImages img)
        {
            return ImageHandler.GetAnimationLease(img);
        }

        public static ImageLease GetImage(SignalStrength ss)
        {
            switch (ss)
            {
                // Icon numbers run one below the level: Level6 uses Signal5 down to Level3 using
                // Signal2, and Level1 and Level2 share Signal1. None and any other value
                // use the unknown icon.
                case Valdano.Wireless.Core.SignalStrength.Level6:
                    return ImageHandler.GetImageLease(CompactWusbImages.NewIcon_Signal5);
                case Valdano.Wireless.Core.SignalStrength.Level5:
                    return ImageHandler.GetImageLease(CompactWusbImages.NewIcon_Signal4);
                case Valdano.Wireless.Core.SignalStrength.Level4:
                    return ImageHandler.GetImageLease(CompactWusbImages.NewIcon_Signal3);
                case Valdano.Wireless.Core.SignalStrength.Level3:
                    return ImageHandler.GetImageLease(CompactWusbImages.NewIcon_Signal2);
                case Valdano.Wireless.Core.SignalStrength.Level1:
                case Valdano.Wireless.Core.SignalStrength.Level2:
                    return ImageHandler.GetImageLease(CompactWusbImages.NewIcon_Signal1);
                case Valdano.Wireless.Core.SignalStrength.None:
                default:
                    return ImageHandler.GetImageLease(CompactWusbImages.RemoteDevice_Status_SignalUnknown);
            }
        }

        /// <summary>
        /// Throws when the type has no entry; after a Start that completed, the final check in
        /// LoadUsbImageMap has proven that every UsbDeviceType value is mapped.
        /// </summary>
        public static ImageLease GetImage(UsbDeviceType usbDevice, ImageState imageState)
        {
            Enum img;

            lock (UsbMapList)
            {
                if (!UsbMapList.ContainsKey(usbDevice))
                {
                    throw new Exception("This usb device type was not found within our mapped list.");
                }

                img = UsbMapList[usbDevice];
            }

            return ImageHandler.GetImageLease(img, imageState);
        }

        public static ImageLease GetImage(CompactWusbImages image)
        {
            // Uses ImageState.Normal as the default state.
            return CompactWusbImagesHelper.GetImage(image, ImageState.Normal);
        }

        public static ImageLease GetImage(CompactWusbImages image, ImageState state)
        {
            return ImageHandler.GetImageLease(image, state);
        }

        public static ManagedIcon GetIcon(CompactWusbImages image)
        {
            return ImageHandler.GetIcon(image);
        }

        /// <summary>
        /// Walks every usb start element of the XML and reads its id, imagetype, image and assembly
        /// attributes. It loads the named assembly from the executable's folder, finds imagetype as
        /// a type in it, and parses image as a member of that enum and id as a UsbDeviceType name.
        /// A bad entry is logged and skipped, or a message box is shown for a missing assembly
        /// file, and the loop goes on.
        /// </summary>
        private static void LoadUsbImageMap()
        {
            Assembly ExternalAssembly = null;
            Assembly currentAssembly = Assembly.GetExecutingAssembly();

            Stream BundleStream = null;
            XmlDocument BundleList = null;
            XmlNodeReader ImageMap = null;

            string usbId, imageType, imageName;
            string oldAssemblyName = null;
            string newAssemblyName = null;

            Type someType;
            Enum imageRef;
            UsbDeviceType usbEnumID;

            try
            {
                // A fresh dictionary on each load, so a later Start replaces the map instead of
                // merging into it.
                UsbMapList = new Dictionary<UsbDeviceType, Enum>();

                // Map/Copy stream into a usable variable
                BundleStream = currentAssembly.GetManifestResourceStream(typeof(CompactWusbImages), UsbImageMapName);

                // The Type overload prefixes the name with the type's namespace, so the XML must
                // be embedded in the same namespace as CompactWusbImages.
                if (BundleStream == null)
                {
                    throw new Exception("Stream could not be found.");
                }

                BundleList = new XmlDocument();
                BundleList.Load(BundleStream);

                ImageMap = new XmlNodeReader(BundleList);
                while (ImageMap.Read())
                {
                    // moved this up here since we need the assembly in there to determine
                    // the type from the string, we are getting the assmebly name every loop...
                    // its not safe to cache this because we could have many entries of many
                    // image types from many assemblies.  this is more safe but its 
                    // easier to rewrite the file if it needs updating or configuring..
                    newAssemblyName = string.Empty;

                    if (ImageMap.Name == "usb" && ImageMap.IsStartElement())
                    {
                        usbId = ImageMap.GetAttribute("id");
                        imageType = ImageMap.GetAttribute("imagetype");
                        imageName = ImageMap.GetAttribute("image");

                        newAssemblyName = ImageMap.GetAttribute("assembly");

                        try
                        {
                            // The assembly is reloaded only when the name differs, ignoring case,
                            // from the previous entry's; for example, three entries in a row
                            // naming one file load it once.
                            if (!String.Equals(newAssemblyName, oldAssemblyName, StringComparison.OrdinalIgnoreCase))
                            {
                                oldAssemblyName = newAssemblyName;
                                // Assembly.LoadFile needs an absolute path, so the name is joined
                                // to the executable's directory.
                                ExternalAssembly = Assembly.LoadFile(Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), oldAssemblyName));
                            }

                            someType = ExternalAssembly.GetType(imageType);
                            // Enum.Parse throws if imageName is not a member of the type; the
                            // general handler below logs it and the entry is skipped.
                            imageRef = (Enum)Enum.Parse(someType, imageName);

                            usbEnumID = (UsbDeviceType)Enum.Parse(typeof(UsbDeviceType), usbId);

                            lock (UsbMapList)
                            {
                                // Dictionary.Add throws ArgumentException on a repeated id, which
                                // the general handler logs, so the first entry for an id is the
                                // one kept.
                                UsbMapList.Add(usbEnumID, imageRef);
                            }
                        }
                        catch (System.IO.FileNotFoundException)
                        {
                            // The dialog reports the failure, and the entry is skipped without
                            // stopping the remaining entries.
                            MessageBox.Show("UsbImageMap: Invalid Assembly", "Your assembly was invalid", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                        catch (Exception ex)
                        {
                            Logging.Add(ex);
                        }
                    }
                }

            }
            finally
            {
                // just free up our memory as needed..
                if (ImageMap != null)
                {
                    ImageMap.Close();
                }
                ImageMap = null;
                BundleList = null;
            }

            lock (UsbMapList)
            {
                // Any UsbDeviceType value left without an entry, for example after a skipped bad
                // line, throws out of Start before Started is set.
                foreach (UsbDeviceType id in Enum.GetValues(typeof(UsbDeviceType)))
                {
                    if (!UsbMapList.ContainsKey(id))
                    {
                        throw new Exception("This exception must be handled by developers.. not all usb device types were set within our mapped list file.");
                    }
                }
            }
        }
    }
}
