/*
 * Defines a configuration section holding a "features" collection of flag elements. Each element
 * is keyed by its required "feature" attribute and carries optional "enabled" and "value"
 * attributes. The collection builds elements through CreateNewElement and identifies them through
 * GetElementKey, so lookups by string key match the feature name.
 */
using System.Configuration;

namespace MeldaRix.Client.Windows.Ui.CustomConfig.FeatureFlag
{
    public class FeatureFlagConfig : ConfigurationSection
    {
        [ConfigurationProperty("features")]
        [ConfigurationCollection(typeof(FeatureFlagsCollection))]
        public FeatureFlagsCollection Features
        {
            get
            {
                return (FeatureFlagsCollection)base["features"];
            }
        }
    }

    public class FeatureFlagElement : ConfigurationElement
    {
        [ConfigurationProperty("feature", IsKey = true, IsRequired = true)]
        public string Feature
        {
            get
            {
                return ((string)this["feature"]);
            }
            set
            {
                this["feature"] = value;
            }
        }

        /// <summary>
        /// Nullable with a null default, so an omitted attribute reads as null rather than false,
        /// letting callers tell an unset flag from a disabled one.
        /// </summary>
        [ConfigurationProperty("enabled", IsRequired = false, DefaultValue = null)]
        public bool? Enabled
        {
            get
            {
                return ((bool?)this["enabled"]);
            }
            set
            {
                this["enabled"] = value;
            }
        }

        /// <summary>
        /// Likewise null when the attribute is absent, rather than 0.
        /// </summary>
        [ConfigurationProperty("value", IsRequired = false, DefaultValue = null)]
        public int? Value
        {
            get
            {
                return ((int?)this["value"]);
            }
            set
            {
                this["value"] = value;
            }
        }


    }

    public class FeatureFlagsCollection : ConfigurationElementCollection
    {
        public FeatureFlagElement this[int index]
        {
            get
            {
                return (FeatureFlagElement)BaseGet(index);
            }
            // Replaces whatever sits at the index by removing it and inserting the new element at
            // that same index.
            set
            {
                if (BaseGet(index) != null)
                {
                    BaseRemoveAt(index);
                }
                BaseAdd(index, value);
            }
        }

        new public FeatureFlagElement this[string key]
        {
            get
            {
                return (FeatureFlagElement)BaseGet(key);
            }
            // Removes any element already stored under this key before adding the new one, so the
            // key ends up mapped to the given element.
            set
            {
                if (BaseGet(key) != null)
                {
                    BaseRemoveAt(BaseIndexOf(BaseGet(key)));
                }
                BaseAdd(value);
            }
        }


        protected override ConfigurationElement CreateNewElement()
        {
            return new FeatureFlagElement();
        }

        protected override object GetElementKey(ConfigurationElement element)
        {
            return ((FeatureFlagElement)element).Feature;
        }

    }
}
