/*
 * Declares COM interfaces for shell folder automation, bound by dispatch ids: Folder.Items yields
 * a FolderItems collection, which enumerates FolderItem objects giving a name and a folder flag,
 * and Folder.CopyHere copies items into that folder.
 */
namespace Shell32
{

  using System;
  using System.Collections;
  using System.Runtime.InteropServices;
  using System.Reflection;

  [ComImport, TypeIdentifier, Guid("BBCBDE60-C3FF-11CE-8350-444553540000"), DefaultMember("Title")]
  public interface Folder
  {
    [return: MarshalAs(UnmanagedType.Interface)]
    [DispId(0x60020004)]
    FolderItems Items();
    /// <summary>
    /// Both arguments are marshalled as VARIANTs, so a whole item collection and a numeric flag set
    /// can be passed.
    /// </summary>
    [DispId(0x60020008)]
    void CopyHere([In, MarshalAs(UnmanagedType.Struct)] object vItem, [Optional, MarshalAs(UnmanagedType.Struct), In] object vOptions);
  }

  [ComImport, TypeIdentifier, DefaultMember("Name"), Guid("FAC32C80-CBE4-11CE-8350-444553540000")]
  public interface FolderItem
  {
    string Name
    {
      [return: MarshalAs(UnmanagedType.BStr)]
      [DispId(0)]
      get;
      [DispId(0)]
      [param: In, MarshalAs(UnmanagedType.BStr)]
      set;
    }
    bool IsFolder
    {
      [DispId(0x60020008)]
      get;
    }
  }

  [Guid("744129E0-CBE5-11CE-8350-444553540000"), ComImport, TypeIdentifier]
  public interface FolderItems : IEnumerable
  {
    [DispId(0x60020000)]
    int Count { get; }

    /// <summary>
    /// Dispatch id -4 is the standard new-enumerator id; the custom marshaler wraps the COM
    /// enumerator as an IEnumerator so foreach works.
    /// </summary>
    [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
    [DispId(-4)]
    new IEnumerator GetEnumerator();
  }

}
