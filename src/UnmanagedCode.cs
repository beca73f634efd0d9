/*
 * Declares the native entry points, constants and COM interfaces that ADPickerInternal uses to
 * create the object picker, show it, read the selection from the returned data object, and open a
 * selected path as a directory object.
 */
using System;
using System.Runtime.InteropServices;
using System.ComponentModel;

namespace OSIsoft.Setup.AdPicker
{
    #region UnmanagedCode class
    [Localizable(false)]
    class UnmanagedCode
    {
        /// <summary>
        /// Context flags that RunDialog ORs together for CoCreateInstance.
        /// </summary>
        public const int InprocServer = 0x1;
        public const int LocalServer = 0x4;
        /// <summary>
        /// FORMATETC and STGMEDIUM values for asking a data object for HGLOBAL content.
        /// </summary>
        public const int TYMED_HGLOBAL = 0x1;
        public const int DVASPECT_CONTENT = 0x1;

        /// <summary>
        /// PreserveSig false turns a failing HRESULT into an exception, and the created object
        /// comes back through its IUnknown.
        /// </summary>
        [DllImport("ole32.dll", CharSet = CharSet.Auto, PreserveSig = false)]
        [return: MarshalAs(UnmanagedType.IUnknown)]
        public static extern object CoCreateInstance([In] ref Guid clsid,
                                              [In, MarshalAs(UnmanagedType.IUnknown)] object punkOuter,
                                              [In] int context,
                                              [In] ref Guid iid);

        /// <summary>
        /// ANSI entry point; the same format name gives the same id, and 0 means registration
        /// failed.
        /// </summary>
        [DllImport("User32.Dll", EntryPoint = "RegisterClipboardFormatA", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        public static extern int RegisterClipboardFormat([In] string lpszFormat);

        [DllImport("kernel32.Dll")]
        public static extern IntPtr GlobalLock([In] IntPtr hMem);

        [DllImport("kernel32.dll")]
        public static extern int GlobalUnlock([In] IntPtr hMem);

        [DllImport("ole32.dll")]
        public static extern void ReleaseStgMedium([In, Out] ref stgMedium medium);

        /// <summary>
        /// Also PreserveSig false, so a failed open throws, which RunDialog's empty catch absorbs.
        /// </summary>
        [DllImport("ActiveDS.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
        public static extern void ADsOpenObject ([In] string lpszPath,
                                         [In] string UserName,
                                         [In] string Password,
                                         [In] int dwReserved,
                                         [In] ref Guid refIID,
                                         [Out, MarshalAs(UnmanagedType.IUnknown)] out object ppObject);

        public const int ADS_AUTHENTICATION_SECURE = 0x00000001;

        public static Guid IID_IADs => new Guid("fd8256d0-fd15-11ce-abc4-02608c9e7553");
    }
    #endregion

    #region IDSObjectPicker interface
    /// <summary>
    /// Declares the two methods RunDialog calls; their order must match the native vtable, because
    /// an IUnknown-based interface binds calls by slot.
    /// </summary>
    [ComImport]
    [Guid("0c87e64e-3b7a-11d2-b9e0-00c04fd8dbf7")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IDSObjectPicker
    {
        void Initialize([In] ref dsopInitInfo InitInfo);
        void InvokeDialog([In] IntPtr hwndParent, [In, Out] ref IDataObject ppdoSelection);
    }
    #endregion

    #region IDataObject interface
    /// <summary>
    /// Every method is listed in vtable order, because each call binds by slot position; GetData is
    /// the one RunDialog calls.
    /// </summary>
    [ComImport]
    [Guid("0000010e-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IDataObject
    {
        void GetData(ref formatetc pFormatc, ref stgMedium pStg);
        void GetDataHere(ref formatetc pFormatc, ref stgMedium pStg);
        void QueryGetData(ref formatetc pFormatc);
        void GetCanonicalFormatEtc(ref formatetc pFormatcIn, ref formatetc pFormatcOut);
        void SetData(ref formatetc pFormatc, ref stgMedium pStg, bool fRelease);
        void EnumFormatEtc(int dwDirection, ref IntPtr ppEnumFormat);
        void DAdvise(ref formatetc pFormat, int advf, ref IntPtr pAdvSink, ref int pdfConnection);
        void DUnadvise(int dwConnection);
        void EnumDAdvise(ref IntPtr ppEnumAdvise);
    }
    #endregion
}
