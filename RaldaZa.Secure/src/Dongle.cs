/*
 * Serializable record of one lock: device id, shell number and certificate text. The byte-array
 * constructor stores the certificate Base64-encoded; the string constructor stores it as given.
 */
using System;

namespace RaldaZa.Secure
{
    [Serializable]
    public class Dongle
    {
        public string DeviceID { get; set; }
        public string ShellNum { get; set; }
        public string DeviceCert { get; set; }
        public Dongle(string _deviceID, string _shellNum, byte[] _deviceCert)
        {
            DeviceID = _deviceID;
            ShellNum = _shellNum;
            DeviceCert = Convert.ToBase64String(_deviceCert);
        }
        public Dongle(string _deviceID, string _shellNum, string _deviceCert)
        {
            DeviceID = _deviceID;
            ShellNum = _shellNum;
            DeviceCert = _deviceCert;
        }
    }
}
