namespace RaldaZa.Secure
{
    /// <summary>
    /// Texts of the dongle update: the update server's addresses and answers, and the log texts.
    /// </summary>
    internal static class CxDongleStrings
    {
        internal const string URLDONGLEUPDATE = "http://localhost/dongle/update?lockNo=";
        internal const string URLDONGLERETURNRESULT = "http://localhost/dongle/result?result=";
        internal const string LOCKNO = "&lockNo=";
        internal const string UPDATEOK = "1";
        internal const string UPDATEFAILED = "0";
        internal const string ALLHASUPDATED_NONEEDUPDATE = "AllHasUpdated";
        internal const string SHUTDOWNUPDATE = "ShutdownUpdate";
        internal const string DONE = "更新完成";
        internal const string FAILED = "更新失败";
    }
}
