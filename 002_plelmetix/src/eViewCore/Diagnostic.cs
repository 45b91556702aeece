using elmetix;

namespace eView
{
    public static class Services
    {
        /// <summary>Diagnostic lines of the API client, handed to elmetix's elog.</summary>
        public static class Diagnostic
        {
            public static bool Check(string line)
            {
                elog.log("eView " + line, false, true);
                return true;
            }
        }
    }
}
