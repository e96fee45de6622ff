/*
 * Talks to the update web service over HTTP. GetDogUpdateData fetches the pending license payload
 * for a lock's shell number, and SetLockUpdated reports whether writing it worked. Both build the
 * URL by appending to constants, and neither catches network errors, which reach the caller.
 */
using System;
using System.Net;
using System.IO;

namespace RaldaZa.Secure
{
    static class DongleUtils
    {
        /// <summary>
        /// Returns null when the reply is the no-update marker. Otherwise it strips the first and
        /// last characters of the body, e.g. a body "abc" in quotes gives abc, which leaves the
        /// Base64 payload that UpdateDogs decodes. An empty body is returned unchanged.
        /// </summary>
        internal static string GetDogUpdateData(string dogNo)
        {
            //获取加密锁的升级数据
            string url = CxDongleStrings.URLDONGLEUPDATE + dogNo;
            if (WebRequest.Create(url) is HttpWebRequest httpRequest)
            {
                using (HttpWebResponse httpResponse = httpRequest.GetResponse() as HttpWebResponse)
                {
                    using (StreamReader reader = new StreamReader(httpResponse.GetResponseStream()))
                    {
                        string lic = reader.ReadToEnd();
                        if (!String.IsNullOrEmpty(lic))
                        {
                            lic = lic == CxDongleStrings.ALLHASUPDATED_NONEEDUPDATE ? null : lic.Substring(1, lic.Length - 2);
                        }
                        return lic;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Returns true only when the service replies with the shutdown marker; an empty reply or
        /// the no-update marker gives false.
        /// </summary>
        internal static bool SetLockUpdated(string dogNo, bool isOK)
        {
            var ok = isOK ? CxDongleStrings.UPDATEOK : CxDongleStrings.UPDATEFAILED;
            string url = CxDongleStrings.URLDONGLERETURNRESULT + ok + CxDongleStrings.LOCKNO + dogNo;
            if (WebRequest.Create(url) is HttpWebRequest httpRequest)
            {
                using (HttpWebResponse httpResponse = httpRequest.GetResponse() as HttpWebResponse)
                {
                    using (StreamReader reader = new StreamReader(httpResponse.GetResponseStream()))
                    {
                        string retvalue = reader.ReadToEnd();
                        if (!String.IsNullOrEmpty(retvalue) && retvalue != CxDongleStrings.ALLHASUPDATED_NONEEDUPDATE)
                        {
                            return retvalue == CxDongleStrings.SHUTDOWNUPDATE;
                        }

                    }
                }
            }
            return false;
        }
    }
}
