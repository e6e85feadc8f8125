/*
 * Reads the first command-line argument as a mode and sets one static flag per known mode, so the
 * rest of the program can check them. Two modes also take extra positional arguments, which are
 * stored in the static strings.
 */
using System.Windows;

namespace BSUtility
{
    public partial class App : Application
    {
        public static bool bdlls;
        public static bool bzip;
        public static bool bhdZip;
        public static bool bRpcapp;
        public static bool bHDRpcapp;
        public static bool bmovedlls;
        public static bool bVcredist2017;
        public static bool bHDSnapshot;
        public static bool bUDPHost;

        public static string strSnapShotname = string.Empty;
        public static string strSessionID = string.Empty;
        public static string strProductname = string.Empty;
        public static string dataPath = string.Empty;

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // With no arguments the mode is empty, so every flag stays false.
            string mode = e.Args.Length > 0 ? e.Args[0] : string.Empty;

            // Matching is exact and case-sensitive, so "Zip" sets nothing, and an unknown mode
            // leaves every flag false.
            bdlls = mode == "dlls";
            bzip = mode == "zip";
            bhdZip = mode == "hdzip";
            bRpcapp = mode == "rpcapp";
            bHDRpcapp = mode == "hdrpcapp";
            bmovedlls = mode == "movedlls";
            bVcredist2017 = mode == "vcredist2017";
            bHDSnapshot = mode == "hdsnapshot";
            bUDPHost = mode == "udphost";

            // The product name is the second argument, and it is read only in vcredist2017 mode.
            if (bVcredist2017 && e.Args.Length > 1)
            {
                strProductname = e.Args[1];
            }
            // Both values are set only when the snapshot name and the session ID are both present;
            // with just one extra argument, both stay empty.
            if (bHDSnapshot && e.Args.Length > 2)
            {
                strSnapShotname = e.Args[1];
                strSessionID = e.Args[2];
            }
        }
    }
}
