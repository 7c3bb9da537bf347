using System;
using System.ComponentModel;
using System.Reflection;

namespace Valdano.ElfToAlf
{
    /// <summary>
    /// Names and dates for what an ALF package describes.
    /// </summary>
    public static class AlfHelper
    {
        /// <summary>
        /// Two revisions whose dates are known: the start of the firmware repository and the
        /// revision of the HWA images this plug-in carries (19678, built in November 2012).
        /// </summary>
        private static readonly int FirstRevision = 0;
        private static readonly DateTime FirstRevisionDate = new DateTime(2006, 1, 1);
        private static readonly int KnownRevision = 19678;
        private static readonly DateTime KnownRevisionDate = new DateTime(2012, 11, 26);

        /// <summary>
        /// The product's name as the factory data spells it, from the model's description.
        /// </summary>
        public static string GetString(ValdanoProductModel model)
        {
            FieldInfo field = typeof(ValdanoProductModel).GetField(model.ToString());
            if (field != null)
            {
                DescriptionAttribute[] descriptions = (DescriptionAttribute[])field.GetCustomAttributes(typeof(DescriptionAttribute), false);
                if (descriptions.Length > 0)
                {
                    return descriptions[0].Description;
                }
            }
            return model.ToString();
        }

        /// <summary>
        /// The date a revision was probably built, placed on the straight line through the two
        /// known revisions.
        /// </summary>
        public static DateTime GetApproximateDateForSvnVersion(ushort svnVersion)
        {
            double ticksPerRevision = (KnownRevisionDate - FirstRevisionDate).Ticks / (double)(KnownRevision - FirstRevision);
            return FirstRevisionDate.AddTicks((long)((svnVersion - FirstRevision) * ticksPerRevision));
        }
    }
}
