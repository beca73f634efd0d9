/*
 * Lets a caller pick one Windows account in the directory object picker dialog and turns the
 * selection into an account name string. AdPicker builds an ADPickerInternal from scope and filter
 * flags chosen by its three switches, shows it owned by an optional WPF window through
 * Wpf32Window, and converts the first returned path into account form, through a binary SID when
 * the path carries one. ADPickerInternal keeps two scope records and an options record in managed
 * form, copies them to unmanaged memory before each run, initializes the COM picker on the first
 * run and again only after a setting changed, and reads the selection back from the returned data
 * object. FlagsUIEditor and FlagsEditorControl give the flag-enum properties a checkbox drop-down
 * in a designer property grid.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Forms;

namespace OSIsoft.Setup.AdPicker
{
    #region AdPicker class
    /// <summary>
    /// Description of AdPicker.
    /// </summary>
    public class AdPicker
    {
        /// <summary>
        /// Configured once in the constructor and reused by every ShowDialog call; its COM picker
        /// is created on the first run and then kept.
        /// </summary>
        readonly ADPickerInternal _adPicker;

        /// <summary>
        /// AdPicker constructor.
        /// </summary>
        /// <param name="includeGroups">Whether or not to include Groups in the search.</param>
        /// <param name="includeComputers">Whether or not to include Computers in the search.</param>
        /// <param name="includeServiceAccounts">Whether or not to include Service Accounts in the search.</param>
        public AdPicker(bool includeGroups, bool includeComputers, bool includeServiceAccounts = true)
        {
            // Starts empty, so a caller reading it before any dialog gets an empty string rather
            // than null.
            SidString = string.Empty;
            // Scope 0 (the plain properties) and scope 1 (the Default properties) get separate
            // flag sets, and only scope 1 carries the starting-scope flag. includeGroups adds the
            // group filters, includeComputers adds computers to scope 1's uplevel filter only, and
            // includeServiceAccounts adds service-account flags to both scopes. ReturnFormat
            // ADsPath makes ReturnValues hold path strings, which TranslateDialogResultToSidString
            // parses.
            _adPicker = new ADPickerInternal
            {
                DefaultDownlevelFilter = adPickerDownlevelFilter.DSOP_DOWNLEVEL_FILTER_USERS
                                       | adPickerDownlevelFilter.DSOP_DOWNLEVEL_FILTER_LOCAL_GROUPS
                                       | adPickerDownlevelFilter.DSOP_DOWNLEVEL_FILTER_ALL_WELLKNOWN_SIDS
                                       | (includeGroups ? adPickerDownlevelFilter.DSOP_DOWNLEVEL_FILTER_GLOBAL_GROUPS : 0),

                DefaultScopeFormat = adPickerScopeFormat.DSOP_SCOPE_FLAG_STARTING_SCOPE
                                   | adPickerScopeFormat.DSOP_SCOPE_FLAG_WANT_PROVIDER_WINNT
                                   | adPickerScopeFormat.DSOP_SCOPE_FLAG_WANT_SID_PATH
                                   | adPickerScopeFormat.DSOP_SCOPE_FLAG_DEFAULT_FILTER_USERS
                                   | adPickerScopeFormat.DSOP_SCOPE_FLAG_DEFAULT_FILTER_GROUPS
                                   | (includeServiceAccounts ? adPickerScopeFormat.DSOP_SCOPE_FLAG_DEFAULT_FILTER_SERVICE_ACCOUNTS : 0),

                DefaultScopeType = adPickerScopeType.DSOP_SCOPE_TYPE_UPLEVEL_JOINED_DOMAIN,

                DefaultUplevelFilter = adPickerUplevelFilter.DSOP_FILTER_INCLUDE_ADVANCED_VIEW
                                     | adPickerUplevelFilter.DSOP_FILTER_USERS
                                     | adPickerUplevelFilter.DSOP_FILTER_WELL_KNOWN_PRINCIPALS
                                     | (includeServiceAccounts ? adPickerUplevelFilter.DSOP_FILTER_SERVICE_ACCOUNTS : 0)
                                     | (includeComputers ? adPickerUplevelFilter.DSOP_FILTER_COMPUTERS : 0)
                                     | (includeGroups ? adPickerUplevelFilter.DSOP_FILTER_BUILTIN_GROUPS : 0)
                                     | (includeGroups ? adPickerUplevelFilter.DSOP_FILTER_UNIVERSAL_GROUPS_SE : 0)
                                     | (includeGroups ? adPickerUplevelFilter.DSOP_FILTER_GLOBAL_GROUPS_SE : 0)
                                     | (includeGroups ? adPickerUplevelFilter.DSOP_FILTER_DOMAIN_LOCAL_GROUPS_SE : 0),

                DownlevelFilter = adPickerDownlevelFilter.DSOP_DOWNLEVEL_FILTER_USERS
                                | adPickerDownlevelFilter.DSOP_DOWNLEVEL_FILTER_LOCAL_GROUPS
                                | adPickerDownlevelFilter.DSOP_DOWNLEVEL_FILTER_ALL_WELLKNOWN_SIDS
                                | (includeGroups ? adPickerDownlevelFilter.DSOP_DOWNLEVEL_FILTER_GLOBAL_GROUPS : 0),

                ReturnFormat = adPickerReturnFormat.ADsPath,

                ScopeFormat = adPickerScopeFormat.DSOP_SCOPE_FLAG_WANT_PROVIDER_WINNT
                            | adPickerScopeFormat.DSOP_SCOPE_FLAG_WANT_SID_PATH
                            | adPickerScopeFormat.DSOP_SCOPE_FLAG_WANT_DOWNLEVEL_BUILTIN_PATH
                            | adPickerScopeFormat.DSOP_SCOPE_FLAG_DEFAULT_FILTER_USERS
                            | (includeServiceAccounts ? adPickerScopeFormat.DSOP_SCOPE_FLAG_DEFAULT_FILTER_SERVICE_ACCOUNTS : 0)
                            | (includeGroups ? adPickerScopeFormat.DSOP_SCOPE_FLAG_DEFAULT_FILTER_GROUPS : 0),

                ScopeType = adPickerScopeType.DSOP_SCOPE_TYPE_TARGET_COMPUTER
                          | adPickerScopeType.DSOP_SCOPE_TYPE_DOWNLEVEL_JOINED_DOMAIN
                          | adPickerScopeType.DSOP_SCOPE_TYPE_ENTERPRISE_DOMAIN
                          | adPickerScopeType.DSOP_SCOPE_TYPE_GLOBAL_CATALOG
                          | adPickerScopeType.DSOP_SCOPE_TYPE_EXTERNAL_UPLEVEL_DOMAIN
                          | adPickerScopeType.DSOP_SCOPE_TYPE_EXTERNAL_DOWNLEVEL_DOMAIN,

                TargetComputer = null,
                UplevelFilter = adPickerUplevelFilter.DSOP_FILTER_INCLUDE_ADVANCED_VIEW
                              | adPickerUplevelFilter.DSOP_FILTER_USERS
                              | adPickerUplevelFilter.DSOP_FILTER_WELL_KNOWN_PRINCIPALS
                              | (includeServiceAccounts ? adPickerUplevelFilter.DSOP_FILTER_SERVICE_ACCOUNTS : 0)
                              | (includeGroups ? adPickerUplevelFilter.DSOP_FILTER_BUILTIN_GROUPS : 0)
                              | (includeGroups ? adPickerUplevelFilter.DSOP_FILTER_UNIVERSAL_GROUPS_SE : 0)
                              | (includeGroups ? adPickerUplevelFilter.DSOP_FILTER_GLOBAL_GROUPS_SE : 0)
                              | (includeGroups ? adPickerUplevelFilter.DSOP_FILTER_DOMAIN_LOCAL_GROUPS_SE : 0),
            };
        }

        /// <summary>
        /// The account name of the principal found by the picker.
        /// </summary>
        public string SidString { get; set; }

        /// <summary>
        /// Shows the picker.
        /// </summary>
        /// <param name="parent">The parent of this window used to attach the window</param>
        /// <returns>Whether or not a user was selected.</returns>
        public bool ShowDialog(Window parent)
        {
            // With no parent the dialog runs without an owner; otherwise the WPF window's native
            // handle is passed as owner. CommonDialog.ShowDialog calls RunDialog and reports OK
            // only when it returned true, that is when at least one object was read.
            var result = parent is null ? _adPicker.ShowDialog() : _adPicker.ShowDialog(new Wpf32Window(parent));
            // Cancel, or any failure that RunDialog turned into false, clears SidString so a value
            // from an earlier pick does not survive this call.
            if (result != DialogResult.OK)
            {
                SidString = string.Empty;
                return false;
            }

            // GetUpperBound(0) is -1 for an empty array, so this rejects both a missing and an
            // empty selection list.
            if (_adPicker.ReturnValues is null || _adPicker.ReturnValues.GetUpperBound(0) < 0)
            {
                SidString = string.Empty;
                return false;
            }

            try
            {
                // Only the first selected object is used; any further selections are ignored.
                SidString = TranslateDialogResultToSidString(_adPicker.ReturnValues[0].ToString());
            }
            catch (IdentityNotMappedException)
            {
                // A SID that no account name answers to counts as nothing selected.
                SidString = string.Empty;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Turns one ADs path into an account name. A path containing SID= has its hex digits
        /// decoded into a binary SID and resolved by Windows; any other path loses its provider
        /// prefix and leading slashes, is cut to at most its last two slash-separated segments, and
        /// has its slashes turned into backslashes.
        /// </summary>
        string TranslateDialogResultToSidString(string rawSid)
        {
            // Case-insensitive, so sid= and SID= both match; only the first occurrence is used.
            var startPos = rawSid.IndexOf("SID=", StringComparison.InvariantCultureIgnoreCase);

            if (startPos != -1)
            {
                // Skips the four characters of SID= and also drops the final character of the
                // whole string. For example "<SID=0A1B>" has startPos 1, so Substring(5, 10 - 6)
                // gives "0A1B".
                rawSid = rawSid.Substring(startPos + 4, rawSid.Length - (startPos + 4 + 1));

                // Ensure the length is even.
                if (rawSid.Length % 2 == 1)
                {
                    // For example "ABC" becomes "0ABC" and pairs as 0A and BC; without this the
                    // byte count would round down and the last digit would be dropped.
                    rawSid = "0" + rawSid;
                }

                // Convert the hexadecimal bytes into a real byte array.
                var realSid = new byte[rawSid.Length / 2];
                for (var i = 0; i < realSid.Length; i++)
                {
                    // Each pair of hex digits becomes one byte, so "0A1B" yields the bytes 0x0A
                    // and 0x1B; a pair that is not hex makes Convert.ToByte throw FormatException,
                    // which ShowDialog does not catch.
                    realSid[i] = Convert.ToByte(rawSid.Substring(i * 2, 2), 16);
                }
                // Offset 0 means the SID starts at the first byte of the array; bytes that do not
                // form a valid SID make this constructor throw ArgumentException.
                var si = new SecurityIdentifier(realSid, 0);
                // Translate throws IdentityNotMappedException when the SID cannot be resolved to
                // an account name, for example an orphaned SID or an unreachable domain;
                // ShowDialog catches it.
                return si.Translate(typeof(NTAccount)).Value;
            }

            if (rawSid.Contains(":"))
            {
                rawSid = rawSid.Substring(rawSid.IndexOf(':') + 1);
            }

            // Strips every leading "//" pair, leaving "DOMAIN/user"; the loop body is empty
            // because the iterator part does the stripping.
            for (; rawSid.StartsWith("//"); rawSid = rawSid.Substring(2))
            {
            }

            // Position of the slash before the last segment; -1 means the name has no slash and is
            // passed on unchanged.
            var domainIndex = rawSid.LastIndexOf('/');

            if (domainIndex != -1)
            {
                // This next bit strips the domain or server name, if any
                var slashIndex = rawSid.LastIndexOf('/', domainIndex - 1, domainIndex);

                // For "DOMAIN/COMPUTER/user" domainIndex is 15 and the backward search from index
                // 14 finds the slash at 6, so the name becomes "COMPUTER/user"; for "DOMAIN/user"
                // there is no earlier slash and the string is kept whole.
                if (slashIndex != -1)
                {
                    rawSid = rawSid.Substring(slashIndex + 1);
                }
            }

            // An account name separates domain or computer and user with a backslash.
            var ntAccount = new NTAccount(rawSid.Replace('/', '\\'));
            // NTAccount.ToString returns the name as given; unlike the SID branch, no lookup
            // against Windows accounts is made here.
            return ntAccount.ToString();
        }
    }
    #endregion

    #region Wpf32Window class

    /// <summary>
    /// Adapts a WPF Window to the WinForms IWin32Window owner type that CommonDialog.ShowDialog
    /// accepts.
    /// </summary>
    class Wpf32Window : System.Windows.Forms.IWin32Window
    {
        public IntPtr Handle { get; }

        internal Wpf32Window(Window wpfWindow)
        {
            // The native handle is read once, when the wrapper is created, not each time Handle is
            // read.
            Handle = new WindowInteropHelper(wpfWindow).Handle;
        }
    }
    #endregion

    #region ADPickerInternal class
    /// <summary>
    /// Wraps the directory object picker dialog.
    /// </summary>
    internal class ADPickerInternal : CommonDialog
    {
        /// <summary>
        /// Designer-style constructor: adding the dialog to the container makes the container
        /// dispose it. Otherwise it matches the parameterless constructor line for line, so a
        /// change to the defaults has to be made in both.
        /// </summary>
        internal unsafe ADPickerInternal(System.ComponentModel.IContainer container)
        {
            container.Add(this);
            InitializeComponent();
            // Forces Initialize on the first RunDialog.
            m_MustInit = true;
            // Name is only the default; AdPicker sets ReturnFormat to ADsPath.
            m_ReturnFormat = adPickerReturnFormat.Name;
            // The options record carries its own marshaled size, set before it is first passed to
            // Initialize.
            m_Options.cbSize = Marshal.SizeOf(m_Options);
            m_Options.cDsScopeInfos = ScopeInfoCount;
            m_Options.cAttributesToFetch = 0;
            m_Options.apwzAttributeNames = null;
            // The array index ties each record to properties: index 0 backs UplevelFilter,
            // DownlevelFilter, ScopeType and ScopeFormat, index 1 the Default variants.
            // m_Options.cDsScopeInfos above must equal this length.
            m_Scope = new dsopScopeInitInfo[ScopeInfoCount];
            m_Scope[0].cbSize = Marshal.SizeOf(typeof(dsopScopeInitInfo));
            m_Scope[0].pwzADsPath = null;
            m_Scope[0].pwzDcName = null;
            m_Scope[0].hr = null;
            m_Scope[0].flType = (int)adPickerScopeType.DSOP_SCOPE_TYPE_TARGET_COMPUTER | (int)adPickerScopeType.DSOP_SCOPE_TYPE_UPLEVEL_JOINED_DOMAIN;
            m_Scope[0].flScope = (int)adPickerScopeFormat.DSOP_SCOPE_FLAG_STARTING_SCOPE;
            // flDownlevel holds the flag value minus 2^31, and the DownlevelFilter getters add it
            // back; for a flag value of 5 the field holds -2147483643 and the getter returns 5.
            m_Scope[0].FilterFlags.flDownlevel = (int)((int)adPickerDownlevelFilter.DSOP_DOWNLEVEL_FILTER_USERS - 2147483648L);
            m_Scope[0].FilterFlags.Uplevel.flBothModes = (int)adPickerUplevelFilter.DSOP_FILTER_USERS;
            m_Scope[0].FilterFlags.Uplevel.flMixedModeOnly = (int)adPickerUplevelFilter.DSOP_FILTER_USERS;
            m_Scope[0].FilterFlags.Uplevel.flNativeModeOnly = (int)adPickerUplevelFilter.DSOP_FILTER_USERS;
            m_Scope[1].cbSize = Marshal.SizeOf(typeof(dsopScopeInitInfo));
            m_Scope[1].pwzADsPath = null;
            m_Scope[1].pwzDcName = null;
            m_Scope[1].hr = null;
            m_Scope[1].flType = (int)adPickerScopeType.DSOP_SCOPE_TYPE_TARGET_COMPUTER | (int)adPickerScopeType.DSOP_SCOPE_TYPE_UPLEVEL_JOINED_DOMAIN;
            m_Scope[1].flScope = (int)adPickerScopeFormat.DSOP_SCOPE_FLAG_STARTING_SCOPE;
            m_Scope[1].FilterFlags.flDownlevel = (int)((int)adPickerDownlevelFilter.DSOP_DOWNLEVEL_FILTER_USERS - 2147483648L);
            m_Scope[1].FilterFlags.Uplevel.flBothModes = (int)adPickerUplevelFilter.DSOP_FILTER_USERS;
            m_Scope[1].FilterFlags.Uplevel.flMixedModeOnly = (int)adPickerUplevelFilter.DSOP_FILTER_USERS;
            m_Scope[1].FilterFlags.Uplevel.flNativeModeOnly = (int)adPickerUplevelFilter.DSOP_FILTER_USERS;
            // m_ArrayPointer is still IntPtr.Zero at this point; RunDialog allocates the block and
            // assigns the pointer again before Initialize.
            m_Options.aDsScopeInfos = m_ArrayPointer;
            // The clipboard format id is registered only outside design mode; in the designer
            // m_Clipboard stays 0.
            if (!DesignMode)
            {
                m_Clipboard = UnmanagedCode.RegisterClipboardFormat(CFSTR_DSOP_DS_SELECTION_LIST);
            }
        }

        /// <summary>
        /// Form used by AdPicker: the same options and two scope records, without joining a
        /// container.
        /// </summary>
        internal unsafe ADPickerInternal()
        {
            InitializeComponent();
            m_MustInit = true;
            m_ReturnFormat = adPickerReturnFormat.Name;
            m_Options.cbSize = Marshal.SizeOf(m_Options);
            m_Options.cDsScopeInfos = ScopeInfoCount;
            m_Options.cAttributesToFetch = 0;
            m_Options.apwzAttributeNames = null;
            m_Scope = new dsopScopeInitInfo[ScopeInfoCount];
            m_Scope[0].cbSize = Marshal.SizeOf(typeof(dsopScopeInitInfo));
            m_Scope[0].pwzADsPath = null;
            m_Scope[0].pwzDcName = null;
            m_Scope[0].hr = null;
            m_Scope[0].flType = (int)adPickerScopeType.DSOP_SCOPE_TYPE_TARGET_COMPUTER | (int)adPickerScopeType.DSOP_SCOPE_TYPE_UPLEVEL_JOINED_DOMAIN;
            m_Scope[0].flScope = (int)adPickerScopeFormat.DSOP_SCOPE_FLAG_STARTING_SCOPE;
            m_Scope[0].FilterFlags.flDownlevel = (int)((int)adPickerDownlevelFilter.DSOP_DOWNLEVEL_FILTER_USERS - 2147483648L);
            m_Scope[0].FilterFlags.Uplevel.flBothModes = (int)adPickerUplevelFilter.DSOP_FILTER_USERS;
            m_Scope[0].FilterFlags.Uplevel.flMixedModeOnly = (int)adPickerUplevelFilter.DSOP_FILTER_USERS;
            m_Scope[0].FilterFlags.Uplevel.flNativeModeOnly = (int)adPickerUplevelFilter.DSOP_FILTER_USERS;
            m_Scope[1].cbSize = Marshal.SizeOf(typeof(dsopScopeInitInfo));
            m_Scope[1].pwzADsPath = null;
            m_Scope[1].pwzDcName = null;
            m_Scope[1].hr = null;
            m_Scope[1].flType = (int)adPickerScopeType.DSOP_SCOPE_TYPE_TARGET_COMPUTER | (int)adPickerScopeType.DSOP_SCOPE_TYPE_UPLEVEL_JOINED_DOMAIN;
            m_Scope[1].flScope = (int)adPickerScopeFormat.DSOP_SCOPE_FLAG_STARTING_SCOPE;
            m_Scope[1].FilterFlags.flDownlevel = (int)((int)adPickerDownlevelFilter.DSOP_DOWNLEVEL_FILTER_USERS - 2147483648L);
            m_Scope[1].FilterFlags.Uplevel.flBothModes = (int)adPickerUplevelFilter.DSOP_FILTER_USERS;
            m_Scope[1].FilterFlags.Uplevel.flMixedModeOnly = (int)adPickerUplevelFilter.DSOP_FILTER_USERS;
            m_Scope[1].FilterFlags.Uplevel.flNativeModeOnly = (int)adPickerUplevelFilter.DSOP_FILTER_USERS;
            m_Options.aDsScopeInfos = m_ArrayPointer;
            if (!DesignMode)
            {
                m_Clipboard = UnmanagedCode.RegisterClipboardFormat(CFSTR_DSOP_DS_SELECTION_LIST);
            }
        }

        /// <summary>
        /// Only creates the components container; the dialog has no visual parts of its own.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
        }

        /// <summary>
        /// Resets the properties to their default values.
        /// </summary>
        public override void Reset()
        {
            // Restores scope 0 to the constructor defaults, clears the target computer and marks
            // the picker for re-initialization; ReturnFormat is left as it is.
            m_Scope[0].flType = (int)adPickerScopeType.DSOP_SCOPE_TYPE_TARGET_COMPUTER | (int)adPickerScopeType.DSOP_SCOPE_TYPE_UPLEVEL_JOINED_DOMAIN;
            m_Scope[0].flScope = (int)adPickerScopeFormat.DSOP_SCOPE_FLAG_STARTING_SCOPE;
            // Stored with the same 2^31 shift as in the constructors and the DownlevelFilter
            // setter. Scope 1 is not touched at all.
            m_Scope[0].FilterFlags.flDownlevel = (int)((int)adPickerDownlevelFilter.DSOP_DOWNLEVEL_FILTER_USERS - 2147483648L);
            m_Scope[0].FilterFlags.Uplevel.flBothModes = (int)adPickerUplevelFilter.DSOP_FILTER_USERS;
            m_Scope[0].FilterFlags.Uplevel.flMixedModeOnly = (int)adPickerUplevelFilter.DSOP_FILTER_USERS;
            m_Scope[0].FilterFlags.Uplevel.flNativeModeOnly = (int)adPickerUplevelFilter.DSOP_FILTER_USERS;
            m_Options.pwzTargetComputer = string.Empty;
            m_MustInit = true;
        }

        /// <summary>
        /// Invokes the dialog box.
        /// </summary>
        /// <param name="hwndOwner">The handle of the owner window.</param>
        /// <returns></returns>
        protected override bool RunDialog(IntPtr hwndOwner)
        {
            // Clears the results of any earlier run first, so a failure below leaves ReturnValues
            // null instead of the previous selection.
            m_dsObject = null;
            // The COM object is created once per instance and reused by later runs until Dispose
            // drops it.
            if (m_Picker is null)
            {
                try
                {
                    Guid CLSID_DsObjectPicker = CLSID;
                    Guid IID_IDsObjectPicker = IID;
                    // Accepts either an in-process or a local server, InprocServer and LocalServer
                    // ORed into 0x5. CoCreateInstance is declared with PreserveSig false, so a
                    // failing HRESULT arrives here as COMException.
                    m_Picker = (IDSObjectPicker)UnmanagedCode.CoCreateInstance(ref CLSID_DsObjectPicker, null, UnmanagedCode.InprocServer | UnmanagedCode.LocalServer, ref IID_IDsObjectPicker);
                }
                catch (System.Runtime.InteropServices.COMException ex)
                {
                    // Rewrapped as ApplicationException with the COM message, keeping the
                    // COMException as InnerException; it propagates out of ShowDialog.
                    throw new ApplicationException($"COMError = ADPicker class generates COM exception that returns: {ex.Message}", ex);
                }
            }

            // The scope records lie back to back in one block: record i starts at m_ArrayPointer +
            // size * i.
            var size = Marshal.SizeOf(typeof(dsopScopeInitInfo));
            // The unmanaged block is allocated on the first run and reused on later ones, where
            // StructureToPtr first frees the strings of the previous copy. Dispose frees it.
            var reused = m_ArrayPointer != IntPtr.Zero;
            if (!reused)
            {
                // One block holds all ScopeInfoCount records and is kept for the object's
                // lifetime.
                m_ArrayPointer = Marshal.AllocHGlobal(size * ScopeInfoCount);
            }
            for (var i = 0; i < ScopeInfoCount; i++)
            {
                unsafe
                {
                    var pointer = (byte*)m_ArrayPointer;
                    // On the first run reused is false, because the fresh block holds
                    // uninitialized bytes that must not be freed as if they were string pointers.
                    Marshal.StructureToPtr(m_Scope[i], (IntPtr)(pointer + size * i), reused);
                }
            }

            m_Options.aDsScopeInfos = m_ArrayPointer;
            // The picker reads the options and scope block only at Initialize, which runs when a
            // setting changed since the last call; each setter sets m_MustInit, so a later change
            // takes effect on the next run.
            if (m_MustInit)
            {
                m_Picker.Initialize(ref m_Options);
                m_MustInit = false;
            }

            IDataObject data = null;
            try
            {
                // Blocks until the user closes the dialog; if no data object comes back, data
                // stays null and the run below ends with false.
                m_Picker.InvokeDialog(hwndOwner, ref data);
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                throw new ApplicationException($"COMError = ADPicker class generates COM exception that returns: {ex.Message}", ex);
            }

            try
            {
                // Asks for the selection list in the registered clipboard format as HGLOBAL
                // content; lindex -1 requests all of the data.
                var fe = new formatetc();
                var stg = new stgMedium();
                stg.hGlobal = IntPtr.Zero;
                stg.tymed = UnmanagedCode.TYMED_HGLOBAL;
                stg.pUnk = IntPtr.Zero;
                fe.cfFormat = m_Clipboard;
                fe.ptd = IntPtr.Zero;
                fe.lindex = -1;
                fe.dwAspect = UnmanagedCode.DVASPECT_CONTENT;
                fe.tymed = UnmanagedCode.TYMED_HGLOBAL;
                if (data != null)
                {
                    // GetData fills stg.hGlobal; a failing HRESULT throws, and the catch below
                    // turns the run into false.
                    data.GetData(ref fe, ref stg);

                    // GlobalLock gives the address of the returned memory; IntPtr.Zero skips the
                    // reading, while the unlock and release below still run.
                    IntPtr p = UnmanagedCode.GlobalLock(stg.hGlobal);
                    if (p != IntPtr.Zero)
                    {
                        // The first 32-bit value is the number of selected objects; the entries
                        // begin at byte 8.
                        var count = Marshal.ReadInt32(p);
                        m_dsObject = new object[count];
                        // 4 in a 32-bit process and 8 in a 64-bit one, so every entry offset below
                        // follows the process bitness.
                        var pointerSize = Marshal.SizeOf(typeof(IntPtr));
                        for (var i = 0; i < count; i++)
                        {
                            // ReturnFormat picks the field read from each entry: Name at the entry
                            // start, ADsPath and Object one pointer in, Class two, UPN three; any
                            // other value leaves the element null.
                            switch (m_ReturnFormat)
                            {
                                case adPickerReturnFormat.ADsPath:
                                    // Each entry is six pointer-sized fields: name, ADs path,
                                    // class, UPN, fetched attributes and scope type. For 64-bit
                                    // (pointerSize = 8), entry 1's path is at 8 + 8 + 48 = 64.
                                    m_dsObject[i] = Marshal.PtrToStringUni(Marshal.ReadIntPtr(p, pointerSize + 8 + i * (6 * pointerSize)));
                                    break;
                                case adPickerReturnFormat.Class:
                                    m_dsObject[i] = Marshal.PtrToStringUni(Marshal.ReadIntPtr(p, pointerSize * 2 + 8 + i * (6 * pointerSize)));
                                    break;
                                case adPickerReturnFormat.Name:
                                    // In a 64-bit process entry 0's name is read at offset 8 and
                                    // entry 1's at 56.
                                    m_dsObject[i] = Marshal.PtrToStringUni(Marshal.ReadIntPtr(p, 8 + i * (6 * pointerSize)));
                                    break;
                                case adPickerReturnFormat.Object:
                                    m_dsObject[i] = Marshal.PtrToStringUni(Marshal.ReadIntPtr(p, pointerSize + 8 + i * (6 * pointerSize)));
                                    try
                                    {
                                        object result;
                                        var IID_IADs = UnmanagedCode.IID_IADs;
                                        // Opens the path as an IADs object with secure
                                        // authentication and null user and password, that is the
                                        // caller's own credentials; on success the object replaces
                                        // the path string.
                                        UnmanagedCode.ADsOpenObject((string)m_dsObject[i], null, null, UnmanagedCode.ADS_AUTHENTICATION_SECURE, ref IID_IADs, out result);
                                        m_dsObject[i] = result;
                                    }
                                    catch
                                    {
                                    }
                                    // When ADsOpenObject throws, the empty catch leaves the path
                                    // string in this element.
                                    break;
                                case adPickerReturnFormat.UPN:
                                    m_dsObject[i] = Marshal.PtrToStringUni(Marshal.ReadIntPtr(p, pointerSize * 3 + 8 + i * (6 * pointerSize)));
                                    break;
                            }
                        }
                    }
                    // Unlock pairs with the GlobalLock above; ReleaseStgMedium then frees the
                    // memory the data object handed over, so stg must not be used afterwards.
                    _ = UnmanagedCode.GlobalUnlock(stg.hGlobal);
                    UnmanagedCode.ReleaseStgMedium(ref stg);
                }
            }
            catch
            {
                // Any failure while reading discards partial results, and the run counts as
                // cancelled.
                m_dsObject = null;
            }

            // An empty list also counts as no selection, so CommonDialog reports Cancel.
            if (m_dsObject is null || m_dsObject.GetLength(0) == 0)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Frees the unmanaged scope block only on an explicit Dispose, after DestroyStructure has
        /// released the strings that StructureToPtr allocated inside each record.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (m_ArrayPointer != IntPtr.Zero)
                {
                    var size = Marshal.SizeOf(typeof(dsopScopeInitInfo));
                    for (var i = 0; i < ScopeInfoCount; i++)
                    {
                        unsafe
                        {
                            var pointer = (byte*)m_ArrayPointer;
                            Marshal.DestroyStructure((IntPtr)(pointer + size * i), typeof(dsopScopeInitInfo));
                        }
                    }
                    Marshal.FreeHGlobal(m_ArrayPointer);
                }
                // Drops the managed reference to the COM picker.
                m_Picker = null;
            }
            base.Dispose(disposing);
        }



        #region Properties

        /// <summary>
        /// Class id passed to CoCreateInstance in RunDialog; each read builds a new Guid.
        /// </summary>
        protected static Guid CLSID => new Guid("17d6ccd8-3b7b-11d2-b9e0-00c04fd8dbf7");

        /// <summary>
        /// Same value as the Guid attribute on IDSObjectPicker, so the created object is asked for
        /// that interface.
        /// </summary>
        protected static Guid IID => new Guid("0c87e64e-3b7a-11d2-b9e0-00c04fd8dbf7");

        /// <summary>
        /// Object picker options.
        /// </summary>
        [Description("The object picker options")]
        [DefaultValue(typeof(adPickerOptions), "0")]
        [Editor(typeof(FlagsUIEditor), typeof(System.Drawing.Design.UITypeEditor))]
        public adPickerOptions Options
        {
            // Options live only in m_Options; changing them sets m_MustInit so the next RunDialog
            // calls Initialize again.
            get => (adPickerOptions)m_Options.flOptions;
            set
            {
                m_MustInit = true;
                m_Options.flOptions = (int)value;
            }
        }

        /// <summary>
        /// Target computer.
        /// </summary>
        [Description("Target computer")]
        [DefaultValue("")]
        public string TargetComputer
        {
            get => m_Options.pwzTargetComputer;
            set
            {
                // The string is marshaled with m_Options when Initialize is called, not at
                // assignment.
                m_MustInit = true;
                m_Options.pwzTargetComputer = value;
            }
        }

        /// <summary>
        /// Uplevel Filter.
        /// </summary>
        [Description("Flags that indicate the filters to use for an uplevel scope")]
        [DefaultValue(typeof(adPickerUplevelFilter), nameof(adPickerUplevelFilter.DSOP_FILTER_USERS))]
        [Editor(typeof(FlagsUIEditor), typeof(System.Drawing.Design.UITypeEditor))]
        public adPickerUplevelFilter UplevelFilter
        {
            // Reads only flBothModes; the setter writes one value to all three mode fields, so
            // through these properties they stay equal.
            get => (adPickerUplevelFilter)m_Scope[0].FilterFlags.Uplevel.flBothModes;
            set
            {
                m_MustInit = true;
                m_Scope[0].FilterFlags.Uplevel.flBothModes = (int)value;
                m_Scope[0].FilterFlags.Uplevel.flMixedModeOnly = (int)value;
                m_Scope[0].FilterFlags.Uplevel.flNativeModeOnly = (int)value;
            }
        }

        /// <summary>
        /// Filter flags to use for downlevel scopes.
        /// </summary>
        [Description("Filter flags to use for downlevel scopes")]
        [DefaultValue(typeof(adPickerDownlevelFilter), nameof(adPickerDownlevelFilter.DSOP_DOWNLEVEL_FILTER_USERS))]
        [Editor(typeof(FlagsUIEditor), typeof(System.Drawing.Design.UITypeEditor))]
        public adPickerDownlevelFilter DownlevelFilter
        {
            // Undoes the 2^31 shift: adds 2147483648 as a long and casts back, so a stored
            // -2147483643 reads as 5.
            get => (adPickerDownlevelFilter)(m_Scope[0].FilterFlags.flDownlevel + 2147483648L);
            set
            {
                m_MustInit = true;
                // The subtraction is done in long, so it cannot overflow before the narrowing cast
                // to int.
                m_Scope[0].FilterFlags.flDownlevel = (int)((int)value - 2147483648L);
            }
        }

        /// <summary>
        /// Scope Type.
        /// </summary>
        [Description("A scope is an entry in the \"Look In\" dropdown list of the Object Picker\tdialog")]
        [DefaultValue(typeof(adPickerScopeType), nameof(adPickerScopeType.DSOP_SCOPE_TYPE_TARGET_COMPUTER) + "," + nameof(adPickerScopeType.DSOP_SCOPE_TYPE_UPLEVEL_JOINED_DOMAIN))]
        [Editor(typeof(FlagsUIEditor), typeof(System.Drawing.Design.UITypeEditor))]
        public adPickerScopeType ScopeType
        {
            // Scope 0's type flags; the matching field of scope 1 is DefaultScopeType.
            get => (adPickerScopeType)m_Scope[0].flType;
            set
            {
                m_MustInit = true;
                m_Scope[0].flType = (int)value;
            }
        }

        /// <summary>
        /// Scope Format.
        /// </summary>
        [Description("Flags that indicate the format used to return ADs paths for objects selected from this scope. The flScope member can also indicate the initial scope displayed in the Look in drop-down list.")]
        [DefaultValue(typeof(adPickerScopeFormat), nameof(adPickerScopeFormat.DSOP_SCOPE_FLAG_STARTING_SCOPE))]
        [Editor(typeof(FlagsUIEditor), typeof(System.Drawing.Design.UITypeEditor))]
        public adPickerScopeFormat ScopeFormat
        {
            get => (adPickerScopeFormat)m_Scope[0].flScope;
            set
            {
                m_MustInit = true;
                m_Scope[0].flScope = (int)value;
            }
        }

        /// <summary>
        /// Default Uplevel Filter.
        /// </summary>
        [Description("Flags that indicate the filters to use for an uplevel scope")]
        [DefaultValue(typeof(adPickerUplevelFilter), nameof(adPickerUplevelFilter.DSOP_FILTER_USERS))]
        [Editor(typeof(FlagsUIEditor), typeof(System.Drawing.Design.UITypeEditor))]
        public adPickerUplevelFilter DefaultUplevelFilter
        {
            // The Default properties mirror the ones above but address m_Scope[1]; AdPicker gives
            // that scope the starting-scope flag.
            get => (adPickerUplevelFilter)m_Scope[1].FilterFlags.Uplevel.flBothModes;
            set
            {
                m_MustInit = true;
                m_Scope[1].FilterFlags.Uplevel.flBothModes = (int)value;
                m_Scope[1].FilterFlags.Uplevel.flMixedModeOnly = (int)value;
                m_Scope[1].FilterFlags.Uplevel.flNativeModeOnly = (int)value;
            }
        }

        /// <summary>
        /// Default filter flags to use for downlevel scopes.
        /// </summary>
        [Description("Filter flags to use for downlevel scopes")]
        [DefaultValue(typeof(adPickerDownlevelFilter), nameof(adPickerDownlevelFilter.DSOP_DOWNLEVEL_FILTER_USERS))]
        [Editor(typeof(FlagsUIEditor), typeof(System.Drawing.Design.UITypeEditor))]
        public adPickerDownlevelFilter DefaultDownlevelFilter
        {
            // Same 2^31 shift as DownlevelFilter, applied to scope 1.
            get => (adPickerDownlevelFilter)(m_Scope[1].FilterFlags.flDownlevel + 2147483648L);
            set
            {
                m_MustInit = true;
                m_Scope[1].FilterFlags.flDownlevel = (int)((int)value - 2147483648L);
            }
        }

        /// <summary>
        /// Default Scope Type.
        /// </summary>
        [Description("A scope is an entry in the \"Look In\" dropdown list of the Object Picker\tdialog")]
        [DefaultValue(typeof(adPickerScopeType), nameof(adPickerScopeType.DSOP_SCOPE_TYPE_TARGET_COMPUTER) + "," + nameof(adPickerScopeType.DSOP_SCOPE_TYPE_UPLEVEL_JOINED_DOMAIN))]
        [Editor(typeof(FlagsUIEditor), typeof(System.Drawing.Design.UITypeEditor))]
        public adPickerScopeType DefaultScopeType
        {
            get => (adPickerScopeType)m_Scope[1].flType;
            set
            {
                m_MustInit = true;
                m_Scope[1].flType = (int)value;
            }
        }

        /// <summary>
        /// Default Scope Format.
        /// </summary>
        [Description("Flags that indicate the format used to return ADs paths for objects selected from this scope. The flScope member can also indicate the initial scope displayed in the Look in drop-down list.")]
        [DefaultValue(typeof(adPickerScopeFormat), nameof(adPickerScopeFormat.DSOP_SCOPE_FLAG_STARTING_SCOPE))]
        [Editor(typeof(FlagsUIEditor), typeof(System.Drawing.Design.UITypeEditor))]
        public adPickerScopeFormat DefaultScopeFormat
        {
            get => (adPickerScopeFormat)m_Scope[1].flScope;
            set
            {
                m_MustInit = true;
                m_Scope[1].flScope = (int)value;
            }
        }

        /// <summary>
        /// Return Format.
        /// </summary>
        [Description("What information about object the user selected to return")]
        [DefaultValue(typeof(adPickerReturnFormat), nameof(adPickerReturnFormat.Name))]
        public adPickerReturnFormat ReturnFormat
        {
            get => m_ReturnFormat;
            // Does not set m_MustInit: the format is not passed to the picker and is used only
            // when RunDialog reads the selection.
            set => m_ReturnFormat = value;
        }

        /// <summary>
        /// Return values.
        /// </summary>
        [Browsable(false)]
        public object[] ReturnValues => m_dsObject;

        #endregion

        #region Private variables

        private System.ComponentModel.Container components = null;
        /// <summary>
        /// Sizes the scope array, the options count and the unmanaged block together.
        /// </summary>
        private static int ScopeInfoCount = 2;         //only 2 scopes allowed!!
        /// <summary>
        /// Options record passed to Initialize; its aDsScopeInfos points at m_ArrayPointer.
        /// </summary>
        private dsopInitInfo m_Options;
        private dsopScopeInitInfo[] m_Scope;
        /// <summary>
        /// Unmanaged copy of m_Scope, allocated on the first RunDialog and freed in Dispose.
        /// </summary>
        private IntPtr m_ArrayPointer;
        private const string CFSTR_DSOP_DS_SELECTION_LIST = "CFSTR_DSOP_DS_SELECTION_LIST";
        /// <summary>
        /// True after construction, Reset or any setting change; cleared once Initialize returns.
        /// </summary>
        private bool m_MustInit;
        private IDSObjectPicker m_Picker;
        /// <summary>
        /// Registered format id used as cfFormat when reading the selection.
        /// </summary>
        private int m_Clipboard;
        /// <summary>
        /// Results of the last run, strings or IADs objects depending on ReturnFormat, or null
        /// after a failed or cancelled run.
        /// </summary>
        private object[] m_dsObject;
        private adPickerReturnFormat m_ReturnFormat;

        #endregion
    }
    #endregion

    #region FlagsUIEditor class
    /// <summary>
    /// Summary description for FlagsUIEditor.
    /// </summary>
    class FlagsUIEditor : System.Drawing.Design.UITypeEditor
    {
        public FlagsUIEditor()
            : base()
        {
        }

        /// <summary>
        /// Shows the flag check list as a drop-down below the grid cell; DropDownControl returns
        /// when it closes, and the checked names, joined with commas, are parsed back into the
        /// value's enum type. With nothing checked Flags gives "0", which Enum.Parse reads as zero.
        /// </summary>
        public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
        {
            var service = (System.Windows.Forms.Design.IWindowsFormsEditorService)provider.GetService(typeof(System.Windows.Forms.Design.IWindowsFormsEditorService));
            var flagsEditorControl = new FlagsEditorControl(value);
            service.DropDownControl(flagsEditorControl);
            return Enum.Parse(value.GetType(), flagsEditorControl.Flags);
        }

        /// <summary>
        /// DropDown makes the grid show an arrow button that opens EditValue's control.
        /// </summary>
        public override System.Drawing.Design.UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
        {
            return System.Drawing.Design.UITypeEditorEditStyle.DropDown;
        }

        /// <summary>
        /// No value preview is painted in the grid cell.
        /// </summary>
        public override bool GetPaintValueSupported(ITypeDescriptorContext context)
        {
            return false;
        }
    }
    #endregion

    #region FlagsEditorControl class
    /// <summary>
    /// Summary description for FlagsEditorControl.
    /// </summary>
    class FlagsEditorControl : UserControl
    {
        System.Windows.Forms.CheckedListBox lstFlags;
        System.Windows.Forms.ToolTip toolTip;
        private System.ComponentModel.IContainer components;
        /// <summary>
        /// The edited value as an int, taken once at construction.
        /// </summary>
        private readonly int ItemProperty;
        /// <summary>
        /// Enum values in the same order as Enum.GetNames, so index i pairs a name with its value.
        /// </summary>
        private readonly Array Values;
        /// <summary>
        /// Index of the item whose text the tooltip shows, or -1 when none is shown.
        /// </summary>
        int iTip;

        public FlagsEditorControl(object Item)
        {
            InitializeComponent();
            // The unboxing cast needs an enum whose underlying type is int; any other type throws
            // InvalidCastException.
            ItemProperty = (int)Item;
            var i = 0;
            iTip = -1;
            Values = Enum.GetValues(Item.GetType());
            foreach (string Name in Enum.GetNames(Item.GetType()))
            {
                // A flag is checked when all of its bits are set in the value, since (v & item) -
                // v is 0 exactly then. For item 6 and v 4 that is 4 - 4 = 0, checked; for v 1 it
                // is 0 - 1 = -1, unchecked. A zero-valued flag is always checked. GetValue(i) and
                // GetValue(i++) read the same i before it moves on.
                _ = lstFlags.Items.Add(Name, !Convert.ToBoolean(((int)Values.GetValue(i) & ItemProperty) - (int)Values.GetValue(i++)));
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    // Also disposes the tooltip, which was created inside this container.
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The sizes set here are overridden by FlagsEditorControl_Load, which Load and every
        /// Resize call.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.lstFlags = new System.Windows.Forms.CheckedListBox();
            this.toolTip = new System.Windows.Forms.ToolTip(this.components);
            this.SuspendLayout();
            // 
            // lstFlags
            // 
            this.lstFlags.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.lstFlags.CheckOnClick = true;
            this.lstFlags.Location = new System.Drawing.Point(4, 4);
            this.lstFlags.Name = "lstFlags";
            this.lstFlags.Size = new System.Drawing.Size(176, 90);
            this.lstFlags.TabIndex = 0;
            this.lstFlags.MouseMove += new System.Windows.Forms.MouseEventHandler(this.lstFlags_MouseMove);
            // 
            // FlagsEditorControl
            // 
            this.Controls.AddRange(new System.Windows.Forms.Control[] {
            this.lstFlags});
            this.Name = "FlagsEditorControl";
            this.Size = new System.Drawing.Size(184, 116);
            this.Resize += new System.EventHandler(this.FlagsEditorControl_Load);
            this.Load += new System.EventHandler(this.FlagsEditorControl_Load);
            this.ResumeLayout(false);

        }

        private void FlagsEditorControl_Load(object sender, System.EventArgs e)
        {
            // Stretches the list over the whole client area.
            lstFlags.Left = lstFlags.Top = 0;
            lstFlags.Width = ClientSize.Width;
            lstFlags.Height = ClientSize.Height;
        }

        /// <summary>
        /// Shows the hovered item's full text as a tooltip only when it is wider than the list;
        /// iTip limits the work to one measurement each time the hovered item changes.
        /// </summary>
        private void lstFlags_MouseMove(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            var i = lstFlags.IndexFromPoint(e.X, e.Y);
            if (i != iTip)
            {
                var g = lstFlags.CreateGraphics();
                try
                {
                    // Off the items IndexFromPoint returns -1; indexing with it throws, and the
                    // empty catch leaves the tooltip and iTip as they were.
                    var o = lstFlags.Items[lstFlags.IndexFromPoint(e.X, e.Y)];
                    var s = lstFlags.GetItemText(o);
                    var len = g.MeasureString(s, lstFlags.Font);
                    if (len.Width > lstFlags.DisplayRectangle.Width)
                    {
                        iTip = i;
                        toolTip.SetToolTip(lstFlags, lstFlags.GetItemText(o));
                    }
                    else
                    {
                        toolTip.RemoveAll();
                        iTip = -1;
                    }
                }
                catch { }
                // Disposed after the try so the Graphics object is released even when the lookup
                // threw.
                g.Dispose();
            }
        }

        public string Flags
        {
            get
            {
                var flags = "0";
                foreach (var o in lstFlags.CheckedItems)
                {
                    // Joins checked names with ", ", the form Enum.Parse accepts for flag
                    // combinations: checking A then B gives "A", then "A, B"; with nothing checked
                    // the result stays "0".
                    flags = (flags == "0" ? "" : flags) + (flags == "0" ? "" : ", ") + o.ToString();
                }
                return flags;
            }
        }
    }
    #endregion
}
