using System;
using System.Runtime.InteropServices;

namespace OSIsoft.Setup.AdPicker
{
    #region adPicker enums
    /// <summary>
    /// DSOP_FLAG_ options of the object picker.
    /// </summary>
    [Flags]
    enum adPickerOptions
    {
        DSOP_FLAG_MULTISELECT = 0x1,
        DSOP_FLAG_SKIP_TARGET_COMPUTER_DC_CHECK = 0x2,
    }

    /// <summary>
    /// DSOP_SCOPE_TYPE_ values: the entries of the "Look In" list.
    /// </summary>
    [Flags]
    enum adPickerScopeType
    {
        DSOP_SCOPE_TYPE_TARGET_COMPUTER = 0x1,
        DSOP_SCOPE_TYPE_UPLEVEL_JOINED_DOMAIN = 0x2,
        DSOP_SCOPE_TYPE_DOWNLEVEL_JOINED_DOMAIN = 0x4,
        DSOP_SCOPE_TYPE_ENTERPRISE_DOMAIN = 0x8,
        DSOP_SCOPE_TYPE_GLOBAL_CATALOG = 0x10,
        DSOP_SCOPE_TYPE_EXTERNAL_UPLEVEL_DOMAIN = 0x20,
        DSOP_SCOPE_TYPE_EXTERNAL_DOWNLEVEL_DOMAIN = 0x40,
    }

    /// <summary>
    /// DSOP_SCOPE_FLAG_ values: the starting scope, the path format and the default filters.
    /// </summary>
    [Flags]
    enum adPickerScopeFormat
    {
        DSOP_SCOPE_FLAG_STARTING_SCOPE = 0x1,
        DSOP_SCOPE_FLAG_WANT_PROVIDER_WINNT = 0x2,
        DSOP_SCOPE_FLAG_WANT_SID_PATH = 0x10,
        DSOP_SCOPE_FLAG_WANT_DOWNLEVEL_BUILTIN_PATH = 0x20,
        DSOP_SCOPE_FLAG_DEFAULT_FILTER_USERS = 0x40,
        DSOP_SCOPE_FLAG_DEFAULT_FILTER_GROUPS = 0x80,
        DSOP_SCOPE_FLAG_DEFAULT_FILTER_SERVICE_ACCOUNTS = 0x400,
    }

    /// <summary>
    /// DSOP_FILTER_ values for uplevel scopes.
    /// </summary>
    [Flags]
    enum adPickerUplevelFilter
    {
        DSOP_FILTER_INCLUDE_ADVANCED_VIEW = 0x1,
        DSOP_FILTER_USERS = 0x2,
        DSOP_FILTER_BUILTIN_GROUPS = 0x4,
        DSOP_FILTER_WELL_KNOWN_PRINCIPALS = 0x8,
        DSOP_FILTER_UNIVERSAL_GROUPS_SE = 0x20,
        DSOP_FILTER_GLOBAL_GROUPS_SE = 0x80,
        DSOP_FILTER_DOMAIN_LOCAL_GROUPS_SE = 0x200,
        DSOP_FILTER_COMPUTERS = 0x800,
        DSOP_FILTER_SERVICE_ACCOUNTS = 0x1000,
    }

    /// <summary>
    /// DSOP_DOWNLEVEL_FILTER_ values without their high bit: the picker properties add the 2^31
    /// shift when they store them.
    /// </summary>
    [Flags]
    enum adPickerDownlevelFilter
    {
        DSOP_DOWNLEVEL_FILTER_USERS = 0x1,
        DSOP_DOWNLEVEL_FILTER_LOCAL_GROUPS = 0x2,
        DSOP_DOWNLEVEL_FILTER_GLOBAL_GROUPS = 0x4,
        DSOP_DOWNLEVEL_FILTER_ALL_WELLKNOWN_SIDS = 0x20000,
    }

    /// <summary>
    /// Which field of each selection ReturnValues holds.
    /// </summary>
    enum adPickerReturnFormat
    {
        Name,
        ADsPath,
        Class,
        Object,
        UPN,
    }
    #endregion

    #region dsop structs
    /// <summary>
    /// DSOP_INIT_INFO.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    unsafe struct dsopInitInfo
    {
        public int cbSize;
        public string pwzTargetComputer;
        public int cDsScopeInfos;
        public IntPtr aDsScopeInfos;
        public int flOptions;
        public int cAttributesToFetch;
        public char** apwzAttributeNames;
    }

    /// <summary>
    /// DSOP_SCOPE_INIT_INFO. hr is pointer-sized so the layout matches the native one, padding
    /// included, and the HRESULT that the picker writes there is never freed as a string.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    unsafe struct dsopScopeInitInfo
    {
        public int cbSize;
        public int flType;
        public int flScope;
        public dsopFilterFlags FilterFlags;
        public string pwzDcName;
        public string pwzADsPath;
        public int* hr;
    }

    /// <summary>
    /// DSOP_FILTER_FLAGS.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct dsopFilterFlags
    {
        public dsopUplevelFilterFlags Uplevel;
        public int flDownlevel;
    }

    /// <summary>
    /// DSOP_UPLEVEL_FILTER_FLAGS.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct dsopUplevelFilterFlags
    {
        public int flBothModes;
        public int flMixedModeOnly;
        public int flNativeModeOnly;
    }
    #endregion

    #region OLE structs
    /// <summary>
    /// FORMATETC. cfFormat is a WORD natively; the int's upper half lies in the padding after it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct formatetc
    {
        public int cfFormat;
        public IntPtr ptd;
        public int dwAspect;
        public int lindex;
        public int tymed;
    }

    /// <summary>
    /// STGMEDIUM with its HGLOBAL member.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct stgMedium
    {
        public int tymed;
        public IntPtr hGlobal;
        public IntPtr pUnk;
    }
    #endregion
}
