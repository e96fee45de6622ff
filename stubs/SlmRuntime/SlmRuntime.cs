// Stand-in for the dongle maker's native licence runtime and the hardware key behind it, neither
// of which can be had here. It behaves as the runtime does with no dongle plugged in: init
// succeeds, the device list is empty, and every login, lookup and update answers with an error.
using System;
using System.Runtime.InteropServices;
using Newtonsoft.Json.Linq;

namespace RaldaZa.Secure.SS
{
    /// <summary>
    /// Return codes of the runtime.
    /// </summary>
    public static class IslmErr
    {
        public const uint SLM_SUCCESS = 0;
        public const uint SLM_ERROR_NO_DEVICE = 0x13;
    }

    /// <summary>
    /// Constants of the runtime: the init password and the field names of its JSON answers.
    /// </summary>
    public static class ISAPIDefine
    {
        /// <summary>
        /// Placeholder of hex digits; the stand-in does not check it.
        /// </summary>
        public const string STR_SLIB_INIT_PASSWORD = "00000000000000000000000000000000";
        public const string JSON_LOCK_DEVICE_ID = "device_id";
        public const string JSON_LOCK_SHELL_NO = "shell_num";
        public const string JSON_LOCK_DEVICE_TYPE = "device_type";
        public const string JSON_CERTI = "certificate";
        public const string JSON_SHELLNO_INDEX = "shell_num";
        public const string STR_LOCAL_DEV = "local";
        public const string STR_REMOTE_DEV = "remote";
    }

    public enum INFO_TYPE
    {
        LOCK_INFO = 1
    }

    public enum INFO_FORMAT_TYPE
    {
        JSON = 2,
        STRUCT = 3
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct ST_INIT_PARAM
    {
        public uint version;
        public uint flag;
        public uint timeout;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public byte[] password;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct ST_LOGIN_PARAM
    {
        public uint size;
        public uint license_id;
        public uint timeout;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public byte[] sn;
    }

    /// <summary>
    /// The runtime with no dongle present.
    /// </summary>
    public class SlmRuntime
    {
        public uint slmInit(ref ST_INIT_PARAM initParam)
        {
            return IslmErr.SLM_SUCCESS;
        }

        /// <summary>
        /// Writes an empty JSON array into unmanaged memory, which the caller frees through slmFree.
        /// </summary>
        public uint slmEnumDevice(ref IntPtr deviceInfo)
        {
            deviceInfo = Marshal.StringToHGlobalAnsi("[]");
            return IslmErr.SLM_SUCCESS;
        }

        public void slmFree(IntPtr buffer)
        {
            Marshal.FreeHGlobal(buffer);
        }

        public uint slmLogin(ref ST_LOGIN_PARAM loginParam, INFO_FORMAT_TYPE format, ref uint handle, IntPtr auxiliary)
        {
            return IslmErr.SLM_ERROR_NO_DEVICE;
        }

        public uint slmLogout(uint handle)
        {
            return IslmErr.SLM_ERROR_NO_DEVICE;
        }

        public uint slmKeepAlive(uint handle)
        {
            return IslmErr.SLM_ERROR_NO_DEVICE;
        }

        public uint slmGetInfo(uint handle, INFO_TYPE type, INFO_FORMAT_TYPE format, ref IntPtr info)
        {
            return IslmErr.SLM_ERROR_NO_DEVICE;
        }

        public uint slmFindLicense(uint licenseId, INFO_FORMAT_TYPE format, ref IntPtr licenseInfo)
        {
            return IslmErr.SLM_ERROR_NO_DEVICE;
        }

        public uint slmGetDeviceCert(uint handle, byte[] certificate, uint bufferSize, ref uint certificateLength)
        {
            return IslmErr.SLM_ERROR_NO_DEVICE;
        }

        public uint UpdateLicToDeviceEx(string deviceId, string license, ref JArray result)
        {
            return IslmErr.SLM_ERROR_NO_DEVICE;
        }
    }
}
