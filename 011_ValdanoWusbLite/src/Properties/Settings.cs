/*
 * Exposes the window's stored choices as typed properties over the indexer of
 * ApplicationSettingsBase, keyed by each property's name, through one shared instance. Every
 * getter unboxes what the indexer holds, so a stored value must already be of the property's type.
 * The two enum settings get their defaults from the name strings in their default attributes.
 * Changes stay in memory until Save is called on the instance.
 */
namespace Valdano.WusbLite.Properties
{
    /// <summary>
    /// The user settings of the window, in the form the Visual Studio settings designer writes
    /// them. Every setting is user scoped, because the window changes and saves each of them; the
    /// defaults here are also the values in app.config.
    /// </summary>
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wraps the single instance so that reads and writes from several threads are
        /// serialised; every caller shares it through Default.
        /// </summary>
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        /// <summary>
        /// Returns the same object on each read, so a value set through one reference is seen
        /// through all of them.
        /// </summary>
        public static Settings Default
        {
            get
            {
                return defaultInstance;
            }
        }

        /// <summary>
        /// The key in each indexer call has to equal the property name, since the settings base
        /// finds the setting by that name; renaming one without the other makes the read fail.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool UseSystemTray
        {
            get
            {
                // The cast unboxes; with the default attribute above, a user who never saved gets
                // true.
                return ((bool)(this["UseSystemTray"]));
            }
            set
            {
                // The setter only changes the in-memory value held by the settings base.
                this["UseSystemTray"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool ShowMinimizeDialog
        {
            get
            {
                return ((bool)(this["ShowMinimizeDialog"]));
            }
            set
            {
                this["ShowMinimizeDialog"] = value;
            }
        }

        /// <summary>
        /// Each bool setting from here on defaults to true, like the two before, so a fresh profile
        /// starts with all of them on.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool ShowConnectNots
        {
            get
            {
                return ((bool)(this["ShowConnectNots"]));
            }
            set
            {
                this["ShowConnectNots"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool ShowDisconnectNots
        {
            get
            {
                return ((bool)(this["ShowDisconnectNots"]));
            }
            set
            {
                this["ShowDisconnectNots"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool ShowConnReqNots
        {
            get
            {
                return ((bool)(this["ShowConnReqNots"]));
            }
            set
            {
                this["ShowConnReqNots"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool ShowAssociationNots
        {
            get
            {
                return ((bool)(this["ShowAssociationNots"]));
            }
            set
            {
                this["ShowAssociationNots"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool ShowErrorNots
        {
            get
            {
                return ((bool)(this["ShowErrorNots"]));
            }
            set
            {
                this["ShowErrorNots"] = value;
            }
        }

        /// <summary>
        /// The default string is turned into View.Tile by the enum member's name, so it must stay a
        /// member name of System.Windows.Forms.View.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Tile")]
        public global::System.Windows.Forms.View DeviceView
        {
            get
            {
                return ((global::System.Windows.Forms.View)(this["DeviceView"]));
            }
            set
            {
                this["DeviceView"] = value;
            }
        }

        /// <summary>
        /// Likewise the default string must name a member of SortBy, here LastConnected; renaming
        /// that member breaks the default.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("LastConnected")]
        public global::Valdano.WusbLite.SortBy DeviceSortBy
        {
            get
            {
                return ((global::Valdano.WusbLite.SortBy)(this["DeviceSortBy"]));
            }
            set
            {
                this["DeviceSortBy"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool DeviceAscending
        {
            get
            {
                return ((bool)(this["DeviceAscending"]));
            }
            set
            {
                this["DeviceAscending"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool DockDisconnectWarning
        {
            get
            {
                return ((bool)(this["DockDisconnectWarning"]));
            }
            set
            {
                this["DockDisconnectWarning"] = value;
            }
        }
    }
}
