/*
 * Shared integer constants for thread sleep, CEF wait time and G-sensor division.
 */
namespace VMGRBase.Common {
    public static class GConst {
        public const int THREAD_SLEEP = 500;
        public const int WAIT_CEF_TIME = 1000;
        public const int GSENSOR_DIVISION = 1000;

    }
}
