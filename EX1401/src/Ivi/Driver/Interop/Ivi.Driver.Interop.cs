/*
 * COM interop declaration of the driver utility interface. EX1401 calls its ErrorQuery through the
 * digitizer's Utility property to log the instrument's error code and message after certain COM
 * failures.
 */
namespace Ivi.Driver.Interop
{
    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    [ComImport, TypeIdentifier, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("47ED5189-A398-11D4-BA58-000064657374")]
    public interface IIviDriverUtility
    {
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void ErrorQuery([In, Out] ref int ErrorCode, [In, Out, MarshalAs(UnmanagedType.BStr)] ref string ErrorMessage);
    }
}
