/*
 * Declares assembly-level attributes that carry per-product settings: service name, display name
 * and description, brand id and color, a GTIN string, web addresses, and on/off switches. Each one
 * copies its constructor argument into a property with a private setter, so the value is fixed
 * once the runtime builds the attribute from assembly metadata through reflection. AttributeUsage
 * leaves AllowMultiple at its default of false, so each attribute can appear at most once per
 * assembly.
 */
using System;

namespace ObnoTec {

    [AttributeUsage(AttributeTargets.Assembly)]
    public class AssemblyServiceDescriptionAttribute : Attribute {

        public string Description { get; private set; }

        public AssemblyServiceDescriptionAttribute(string description)
        {
            Description = description;
        }
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public class AssemblyServiceDisplayNameAttribute : Attribute {

        public string DisplayName { get; private set; }

        public AssemblyServiceDisplayNameAttribute(string displayName)
        {
            DisplayName = displayName;
        }
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public class AssemblyServiceNameAttribute : Attribute {

        public string Name { get; private set; }

        public AssemblyServiceNameAttribute(string name) 
        {
            Name = name;
        }
    }


    /// <summary>
    /// The three Bluetooth attributes each hold a single bool named On, so a reader knows which
    /// switch it has only from the attribute type. An absent attribute yields no instance at all,
    /// and a reader has to handle that separately from On being false.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public class AssemblyBluetoothDisableLE : Attribute {

        public bool On { get; private set; }

        public AssemblyBluetoothDisableLE(bool on)
        {
            On = on;
        }
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public class AssemblyBluetoothDisableClassic : Attribute {

        public bool On { get; private set; }

        public AssemblyBluetoothDisableClassic(bool on)
        {
            On = on;
        }
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public class AssemblyBluetoothAttribute : Attribute {

        public bool On { get; private set; }

        public AssemblyBluetoothAttribute(bool on)
        {
            On = on;
        }
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public class AssemblyBrandColorAttribute : Attribute {

        public int Color { get; private set; }

        /// <summary>
        /// Takes uint so callers can write full 32-bit hex literals. Under C#'s default unchecked
        /// context the cast keeps the bits, so arguments of 0x80000000 and above are stored as
        /// negative numbers; for example, 0xFFFFFFFF becomes -1.
        /// </summary>
        public AssemblyBrandColorAttribute(uint color)
        {
            Color = (int)color;
        }
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public class AssemblyBrandIdAttribute : Attribute {

        public string BrandId { get; private set; }

        public AssemblyBrandIdAttribute(string brandId)
        {
            // This is the only attribute here that refuses null. Attribute arguments are
            // compile-time constants, so the exception appears when reflection instantiates the
            // attribute, not at build time.
            BrandId = brandId ?? throw new ArgumentNullException(nameof(brandId));
        }
    }




    [AttributeUsage(AttributeTargets.Assembly)]
    public class AssemblyEnableZmqProxy : Attribute {

        public bool On { get; private set; }

        public AssemblyEnableZmqProxy(bool on)
        {
            On = on;
        }
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public class AssemblyGTINAttribute : Attribute {

        public string GTIN { get; private set; }

        public AssemblyGTINAttribute(string gtin)
        {
            GTIN = gtin;
        }
    }

    /// <summary>
    /// The URL attributes store their text unchanged, with no format check, so null or malformed
    /// strings pass through.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public class AssemblyMirrorReleasesUrlAttribute : Attribute {

        public string Url { get; private set; }

        public AssemblyMirrorReleasesUrlAttribute(string url)
        {
            Url = url;
        }
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public class AssemblySupportUrlAttribute : Attribute {

        public string Url { get; private set; }

        public AssemblySupportUrlAttribute(string url)
        {
            Url = url;
        }
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public class AssemblyUrlAttribute : Attribute {

        public string Url { get; private set; }

        public AssemblyUrlAttribute(string url)
        {
            Url = url;
        }
    }


    [AttributeUsage(AttributeTargets.Assembly)]
    public class AssemblyRalveTro : Attribute {

        public bool IsRalveTro { get; private set; }

        public AssemblyRalveTro(bool isRalveTro)
        {
            IsRalveTro = isRalveTro;
        }
    }
}
