/*
 * Extends the channel collection: the int indexer returns a channel's name, and get_Item2 looks up
 * a channel object by name.
 */
namespace RALSANO.VTEX10xxA.Interop
{
  using System;
  using System.Runtime.CompilerServices;
  using System.Runtime.InteropServices;

  [Guid("BDEFFD76-EF69-4189-B232-7B55ADF8141D")]
  [TypeIdentifier]
  [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  [ComImport]
  public interface IVTEX10xxAChannels2 : IVTEX10xxAChannels
  {
    /// <summary>
    /// Count is redeclared with new so this interface has its own slot for it, under the same
    /// DispId as the base declaration.
    /// </summary>
    [DispId(1610678286)]
    new int Count { [MethodImpl(MethodImplOptions.InternalCall)] get; }

    /// <summary>
    /// IndexerName gives the accessor the name get_Name, so channels2[i] in C# yields the name
    /// string for position i.
    /// </summary>
    [IndexerName("Name")]
    [DispId(1610678288)]
    string this[[In] int Index] { [return: MarshalAs(UnmanagedType.BStr)] [MethodImpl(MethodImplOptions.InternalCall)] get; }

    [MethodImpl(MethodImplOptions.InternalCall), SpecialName]
    [return: MarshalAs(UnmanagedType.Interface)]
    VTEX10xxAChannel get_Item2([MarshalAs(UnmanagedType.BStr), In] string Name);
  }
}
