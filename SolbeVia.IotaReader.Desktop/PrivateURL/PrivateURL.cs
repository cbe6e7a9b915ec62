/*
 * Mirror two Windows CryptoAPI native structures so they can be passed through platform invoke: a
 * length-and-pointer byte blob, and key provider details whose two string fields are marshaled as
 * wide (UTF-16) strings.
 */
using System;

namespace PrivateURL
{
    public struct CERT_NAME_BLOB
    {
        public int cbData;

        public IntPtr pbData;
    }

    public struct CRYPT_KEY_PROV_INFO
    {
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)]
        public string pwszContainerName;

        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)]
        public string pwszProvName;

        public uint dwProvType;

        public uint dwFlags;

        public uint cProvParam;

        public IntPtr rgProvParam;

        public uint dwKeySpec;
    }
}
