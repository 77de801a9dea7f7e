/*
 * Declares the sequential-layout struct for one workstation user entry, marshaling its single
 * username field as a platform-width string pointer.
 */
using System.Runtime.InteropServices;

namespace elviNo
{
    /// <summary>
    ///   SDK doc reference
    ///   https://msdn.microsoft.com/en-us/library/aa370671(v=VS.85).aspx
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct WKSTA_USER_INFO_0
    {
        [MarshalAs(UnmanagedType.LPTStr)]
        internal string username;
    };

}
