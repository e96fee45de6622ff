/*
 * Wraps a native licensing runtime to find hardware locks, log in to licenses on them and push
 * license updates to them. The constructor initialises the runtime once. Only if that succeeds
 * does it set the enabled flag and start a keep-alive timer, and while the flag is unset GetHandle
 * returns 0. Login handles are cached per license id in one dictionary: the timer callback pings
 * them, and Release logs them out. UpdateDongles lists the local locks, asks a web service for
 * update data per shell number through DongleUtils, writes that data to each device and reports
 * the result back.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using RaldaZa.Secure.SS;

namespace RaldaZa.Secure
{
    /// <summary>
    /// LogInfo has an empty body, so every message passed to it during updates is discarded.
    /// </summary>
    internal static class CxDongleLog
    {
        internal static void LogInfo(string text)
        {
        }
    }

    public class CxDongle : IDisposable
    {
        #region static
        /// <summary>
        /// Filter for GetDongles: Local and Remote keep only devices whose type field equals the
        /// matching constant, and All skips the type check.
        /// </summary>
        public enum DongleType
        {
            Local,
            Remote,
            All
        }
        #endregion

        /// <summary>
        /// Set only when slmInit succeeds; while false, GetHandle returns 0, Exist returns false,
        /// and LogoutHandle and UpdateDogs return at once.
        /// </summary>
        private bool _Enabled;
        private Timer _KeepAliveTimer;
        /// <summary>
        /// Maps license id to login handle, with id 0 holding the handle from a login without a
        /// specific license. A later GetHandle for the same id reuses the cached handle instead of
        /// logging in again.
        /// </summary>
        private readonly Dictionary<uint, uint> _LogHandles;
        private SlmRuntime _slmRuntime;

        public CxDongle()
        {
            _LogHandles = new Dictionary<uint, uint>();
            Init();
        }

        /// <summary>
        /// The finalizer and Dispose both go through Release, which stops the timer and logs out
        /// the cached handles.
        /// </summary>
        ~CxDongle()
        {
            Release();
        }

        public void Dispose()
        {
            Release();
        }
        /// <summary>
        /// Runs only once per instance, because a non-null runtime returns early. The init password
        /// constant is a hex string that StringToHex turns into bytes.
        /// </summary>
        private void Init()
        {
            if (_slmRuntime != null) return;
            _slmRuntime = new SlmRuntime();
            var initParam = new ST_INIT_PARAM
            {
                version = 2,
                flag = 1,
                timeout = 1000,
                password = StringToHex(ISAPIDefine.STR_SLIB_INIT_PASSWORD),
            };

            var ret = _slmRuntime.slmInit(ref initParam);
            if (ret == IslmErr.SLM_SUCCESS)
            {
                // First keep-alive after 60 seconds, then every 300 seconds; the timer is created
                // only when init succeeded.
                _KeepAliveTimer = new Timer(Callback, null, 60000, 300000);
                _Enabled = true;
            }
        }
        /// <summary>
        /// Stops the timer, logs out the cached handles, then drops the runtime reference. The
        /// runtime is cleared last because LogoutHandle returns early once it is null.
        /// </summary>
        private void Release()
        {
            if (_KeepAliveTimer != null)
            {
                _KeepAliveTimer.Dispose();
                _KeepAliveTimer = null;
            }
            LogoutAll();
            _slmRuntime = null;
        }
        /// <summary>
        /// Logs out each cached handle, then clears the dictionary whatever each logout returned.
        /// </summary>
        private void LogoutAll()
        {
            foreach (var handle in _LogHandles.Select(item => item.Value))
                LogoutHandle(handle);

            _LogHandles.Clear();
        }
        /// <summary>
        /// Returns early when init failed or after Release. The dictionary is only touched when the
        /// native logout reports success.
        /// </summary>
        private void LogoutHandle(uint handle)
        {
            if (!_Enabled) return;
            if (_slmRuntime == null) return;
            uint ret = _slmRuntime.slmLogout(handle);
            if (ret == IslmErr.SLM_SUCCESS && _LogHandles.ContainsValue(handle))
            {
                var m = _LogHandles
                    .Where(logHandle => logHandle.Key == handle)
                    .Select(logHandle => logHandle.Value)
                    .FirstOrDefault();
                if (m > 0)
                    _LogHandles.Remove(m);
            }
        }
        /// <summary>
        /// Logs in without a license id (cached as id 0), reads the lock info as JSON and builds a
        /// Dongle from its device id and shell number, with an empty certificate string. On that
        /// path it returns before logging out, so the handle stays cached. If the info call fails
        /// or gives no string, it logs the handle out and returns null.
        /// </summary>
        public Dongle GetDongle()
        {
            var m = GetHandle();
            if (m != 0)
            {
                var pointer = IntPtr.Zero;
                var ret = _slmRuntime.slmGetInfo(m, INFO_TYPE.LOCK_INFO, INFO_FORMAT_TYPE.JSON, ref pointer);
                if (ret == IslmErr.SLM_SUCCESS)
                {
                    var dpcStr = Marshal.PtrToStringAnsi(pointer);
                    if (dpcStr != null)
                    {
                        var json = (JToken)JsonConvert.DeserializeObject(dpcStr);
                        var deviceID = json[ISAPIDefine.JSON_LOCK_DEVICE_ID].ToString();
                        var shellNum = json[ISAPIDefine.JSON_LOCK_SHELL_NO].ToString();
                        return new Dongle(deviceID, shellNum, "");
                    }
                    _slmRuntime.slmFree(pointer);
                }
                LogoutHandle(m);
            }
            return null;
        }
        /// <summary>
        /// Same lookup as GetDongle but returns only the device id. The finally block logs the
        /// handle out on every path, including the early return. Any exception, from the runtime or
        /// from JSON parsing, gives an empty string.
        /// </summary>
        public string GetDongleSn()
        {
            try
            {
                var m = GetHandle();
                if (m != 0)
                {
                    try
                    {
                        var pointer = IntPtr.Zero;
                        var ret = _slmRuntime.slmGetInfo(m, INFO_TYPE.LOCK_INFO, INFO_FORMAT_TYPE.JSON, ref pointer);
                        if (ret == IslmErr.SLM_SUCCESS)
                        {
                            var dpcStr = Marshal.PtrToStringAnsi(pointer);
                            if (dpcStr != null)
                            {
                                var json = (JToken)JsonConvert.DeserializeObject(dpcStr);
                                var deviceID = json[ISAPIDefine.JSON_LOCK_DEVICE_ID].ToString();
                                return deviceID;
                            }
                            _slmRuntime.slmFree(pointer);
                        }
                    }
                    finally
                    {
                        LogoutHandle(m);
                    }
                }
            }
            catch (Exception)
            {
            }
            return String.Empty;
        }
        /// <summary>
        /// Enumerates attached devices as a JSON array and filters them by type. For each entry
        /// with a certificate section it logs in pinned to that device's serial and reads its
        /// certificate into a 4096-byte buffer. Devices whose certificate read fails are left out,
        /// and the list is empty rather than null when enumeration fails.
        /// </summary>
        public List<Dongle> GetDongles(DongleType type = DongleType.Local)
        {
            var list = new List<Dongle>();
            var pointer = IntPtr.Zero;

            var ret = _slmRuntime.slmEnumDevice(ref pointer);
            if (ret == IslmErr.SLM_SUCCESS)
            {
                var dpcStr = Marshal.PtrToStringAnsi(pointer);
                if (dpcStr != null)
                {
                    var json = (JArray)JsonConvert.DeserializeObject(dpcStr);
                    foreach (JToken keys in json)
                    {
                        if (type != DongleType.All)
                        {
                            // Only read when filtering; with DongleType.All the type field is
                            // never consulted.
                            var deviceType = keys[ISAPIDefine.JSON_LOCK_DEVICE_TYPE].ToString();
                            switch (type)
                            {
                                //过滤非加密锁类型密钥
                                case DongleType.Local when deviceType != ISAPIDefine.STR_LOCAL_DEV:
                                    continue;
                                case DongleType.Remote when deviceType != ISAPIDefine.STR_REMOTE_DEV:
                                    continue;
                            }
                        }
                        var deviceID = keys[ISAPIDefine.JSON_LOCK_DEVICE_ID].ToString();
                        // Entries without the certificate section never reach the result list.
                        var logElem = keys[ISAPIDefine.JSON_CERTI];
                        if (logElem != null)
                        {
                            var shellNum = logElem[ISAPIDefine.JSON_SHELLNO_INDEX].ToString();
                            var handle = GetHandle(0, deviceID);
                            var bCertiStruct = new byte[4096];
                            uint dwCertiLength = 0;
                            var getCertRet = _slmRuntime.slmGetDeviceCert(handle, bCertiStruct, 4096, ref dwCertiLength);
                            if (getCertRet == IslmErr.SLM_SUCCESS)
                            {
                                list.Add(new Dongle(deviceID, shellNum, bCertiStruct));
                            }
                        }
                    }
                }
                _slmRuntime.slmFree(pointer);
            }
            return list;
        }
        /// <summary>
        /// Only local locks are updated, since GetDongles is called with its default. For each lock
        /// the shell number goes to the update service. A non-empty reply other than the no-update
        /// marker is Base64-decoded to UTF-8 text and written to the device by device id, and
        /// success (return value 0) is reported back. An exception ends the whole pass and is only
        /// passed to the log.
        /// </summary>
        private void UpdateDogs()
        {
            if (!_Enabled)
            {
                return;
            }
            try
            {
                var dongles = GetDongles();
                if (dongles == null || dongles.Count < 0)
                {
                    CxDongleLog.LogInfo("当前还未发现锁：");
                    return;
                }
                foreach (var dog in dongles)
                {
                    string dogNo = dog.ShellNum;
                    CxDongleLog.LogInfo("更新锁：" + dogNo);
                    string lic = DongleUtils.GetDogUpdateData(dogNo);
                    if (!string.IsNullOrEmpty(lic) && lic != CxDongleStrings.ALLHASUPDATED_NONEEDUPDATE)
                    {
                        var licbytes = Convert.FromBase64String(lic);
                        var licStr = Encoding.UTF8.GetString(licbytes);
                        CxDongleLog.LogInfo("更新的内容：" + licStr);
                        JArray rv = null;
                        var retval = Slm.UpdateLicToDeviceEx(dog.DeviceID, licStr, ref rv);
                        DongleUtils.SetLockUpdated(dogNo, retval == 0);
                        CxDongleLog.LogInfo(retval == 0 ? CxDongleStrings.DONE : CxDongleStrings.FAILED);
                    }
                }
            }
            catch (System.Exception ex)
            {
                CxDongleLog.LogInfo(ex.Message);
            }
        }
        /// <summary>
        /// Internal access to the runtime; null after Release.
        /// </summary>
        internal SlmRuntime Slm => _slmRuntime;
        /// <summary>
        /// Timer callback on a thread-pool thread: it sends slmKeepAlive for each cached handle,
        /// ignores the results, and reads the same dictionary that GetHandle and LogoutAll change.
        /// </summary>
        private void Callback(object state)
        {
            //定时向加密锁发送信号，以保证锁被锁定
            foreach (var kv in _LogHandles)
            {
                var handle = Slm.slmKeepAlive(kv.Value);
            }
        }

        /// <summary>
        /// True when a handle for licId is cached or a fresh login succeeds; the handle stays
        /// cached until Logout or Release.
        /// </summary>
        public bool Login(uint licId)
        {
            return GetHandle(licId) != 0;
        }
        /// <summary>
        /// Ids with no cached handle are ignored.
        /// </summary>
        public void Logout(uint licId)
        {
            if (_LogHandles.ContainsKey(licId))
            {
                LogoutHandle(_LogHandles[licId]);
            }
        }
        /// <summary>
        /// Checks for a lock by logging in with no license id; the handle stays cached, so later
        /// calls reuse it.
        /// </summary>
        public bool Exist()
        {
            if (!_Enabled)
            {
                return false;
            }
            var dongleSn = GetHandle() != 0;
            return dongleSn;
        }

        /// <summary>
        /// Turns pairs of hex digits into bytes, e.g. "0A1F" gives {0x0A, 0x1F}. An odd trailing
        /// character is dropped, and a pair that is not hex throws FormatException.
        /// </summary>
        public static byte[] StringToHex(string HexString)
        {
            var returnBytes = new byte[HexString.Length / 2];
            for (var i = 0; i < returnBytes.Length; i++)
                returnBytes[i] = Convert.ToByte(HexString.Substring(i * 2, 2), 16);
            return returnBytes;
        }
        /// <summary>
        /// Returns the cached handle for licId when there is one. Otherwise, for a non-zero licId
        /// it first checks with slmFindLicense that the license exists. It then logs in with a
        /// 10-second timeout, optionally pinned to one device serial. A return of 0 means disabled,
        /// license not found or login failed.
        /// </summary>
        private uint GetHandle(uint licId = 0, string deviceId = null)
        {
            if (!_Enabled)
            {
                return 0;
            }
            if (_LogHandles.ContainsKey(licId))
            {
                return _LogHandles[licId];
            }
            uint ret;
            IntPtr dwLicInfo;
            if (licId > 0)
            {
                dwLicInfo = new IntPtr();
                ret = Slm.slmFindLicense(licId, INFO_FORMAT_TYPE.JSON, ref dwLicInfo);
                if (ret != IslmErr.SLM_SUCCESS)
                {
                    return 0;
                }
            }
            var slmLoginParam = new ST_LOGIN_PARAM
            {
                license_id = licId, //已知的授权编号
                timeout = 10 //10秒
            };
            if (!String.IsNullOrEmpty(deviceId))
            {
                slmLoginParam.sn = StringToHex(deviceId); //特定加密锁的序列号
            }
            // Tells the native side the marshalled size of the parameter structure.
            slmLoginParam.size = (uint)Marshal.SizeOf(slmLoginParam);
            uint dwHandle = 0;
            ret = Slm.slmLogin(ref slmLoginParam, INFO_FORMAT_TYPE.STRUCT, ref dwHandle, new IntPtr());
            if (ret == IslmErr.SLM_SUCCESS)
            {
                // Cached only on success, so a failed login is tried again on the next call.
                _LogHandles.Add(licId, dwHandle);
                return dwHandle;
            }
            return 0;
        }

        public void UpdateDongles()
        {
            UpdateDogs();
        }
    }
}
