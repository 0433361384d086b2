/*
 * Lists the driver's channels: Count gives their number, the string indexer looks a channel up by
 * name, and get_Name turns a position into that name, so a caller can walk the positions and fetch
 * each channel by its name.
 */
namespace RALSANO.VTEX10xxA.Interop
{
  using System;
  using System.Runtime.CompilerServices;
  using System.Runtime.InteropServices;

  [Guid("0F8A6B15-38CC-4E09-BEB5-C1C1A93D364C")]
  [TypeIdentifier]
  [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  [ComImport]
  public interface IVTEX10xxAChannels
  {
    [DispId(1610678286)]
    int Count { [MethodImpl(MethodImplOptions.InternalCall)] get; }

    [DispId(1610678287)]
    IVTEX10xxAChannel this[[MarshalAs(UnmanagedType.BStr), In] string Name] { [return: MarshalAs(UnmanagedType.Interface)] [MethodImpl(MethodImplOptions.InternalCall)] get; }

    /// <summary>
    /// Declared as a plain method marked SpecialName rather than as a property, so C# code calls
    /// get_Name(index) directly.
    /// </summary>
    [MethodImpl(MethodImplOptions.InternalCall), SpecialName]
    [return: MarshalAs(UnmanagedType.BStr)]
    string get_Name([In] int Index);
  }
}
