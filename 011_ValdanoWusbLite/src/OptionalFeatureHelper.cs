/*
 * Works out once, in a static constructor, which optional features this installation may use. It
 * reads a vendor number from the local-machine registry, maps it to the Vendor enum, and takes the
 * OptionalFeatures flags attached to that enum member by OptionalFeatureSupportedAttribute.
 * IsFeatureSupported then tests requested flags against that cached set, so registry changes are
 * not seen until the process restarts.
 */
using System;
using Microsoft.Win32;
using Valdano.Utility.Log;
using Valdano.Wireless.API.Ultrawideband;

namespace Valdano.WusbLite
{
  [AttributeUsage(System.AttributeTargets.Field)]
  class OptionalFeatureSupportedAttribute : Attribute
  {
    OptionalFeatures _features;

    public OptionalFeatureSupportedAttribute(OptionalFeatures features)
    {
      _features = features;
    }

    public OptionalFeatures SupportedFeatures
    {
      get
      {
        return _features;
      }
    }
  }

  static class OptionalFeatureHeler
  {
    const string VendorRegistryPath = "Software\\Valdano\\WusbManager";
    const string VendorRegistryKeyName = "Vendor";

    static Vendor CurrentVendor;
    static OptionalFeatures SupportedFeatures;

    /// <summary>
    /// The attribute is looked up through reflection on the enum field with the vendor's name.
    /// Failures are logged and leave SupportedFeatures at its default, in which no flags are set.
    /// </summary>
    static OptionalFeatureHeler()
    {
      try 
      {
        GetCurrentVendor();

        foreach (OptionalFeatureSupportedAttribute attrib in CurrentVendor.GetType().GetField(CurrentVendor.ToString()).GetCustomAttributes(typeof(OptionalFeatureSupportedAttribute), false))
        {
          SupportedFeatures = attrib.SupportedFeatures;
        }

        Logging.Add(String.Format("OptionalFeatureHeler.IsFeatureSupported: CurrentVendor    : {0}", CurrentVendor), MessageLevel.Informational);
        Logging.Add(String.Format("OptionalFeatureHeler.IsFeatureSupported: SupportedFeatures: {0}", SupportedFeatures), MessageLevel.Informational);
      }
      catch (Exception x)
      {
        Logging.Add(x);
      }
    }

    //--- This method gets the current vendor from the registry //
    // AG-1148: We ran this details every time you ask for something about optional features.  This really should be set once at the begining

    private static void GetCurrentVendor()
    {
      RegistryKey key = null;
      UInt32 vendor = 0;

      try
      {
        key = Registry.LocalMachine.OpenSubKey(VendorRegistryPath, RegistryKeyPermissionCheck.ReadSubTree);

        if (key != null)
        {
          // A missing value reads as 0. Any other numeric value is converted, and one that does
          // not fit a UInt32 throws and is logged.
          object val = key.GetValue(VendorRegistryKeyName, (UInt32)0);

          if (val != null)
            vendor = Convert.ToUInt32(val);

          key.Close();
        }      
      }
      catch (Exception x)
      {
        Logging.Add(x);
      }

      try
      {
        // A number with no matching Vendor member leaves CurrentVendor at its default and is
        // logged as unsupported.
        if (Enum.IsDefined(typeof(Vendor), vendor))
        {
          CurrentVendor = (Vendor)vendor;
        }
        else
        {
          Logging.Add(String.Format("OptionalFeatureHeler.GetCurrentVendor: Vendor is not supported: {0}", vendor), MessageLevel.Error);
        }
      }
      catch (Exception x)
      {
        Logging.Add(x);
      }
    }

    public static bool IsFeatureSupported(OptionalFeatures feature)
    {
      // Every requested flag must be present. Example: with A|B supported, asking for A passes but
      // asking for A|C fails. Asking for no flags always passes.
      bool bSupported = (feature & SupportedFeatures) == feature;
      return bSupported;
    }

  }
}
