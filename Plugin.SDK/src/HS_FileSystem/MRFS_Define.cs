/*
 * Holds shared constants: a channel limit, a UI text buffer size, the event-list database file and
 * table names, and the key strings for event and video list fields.
 */
namespace Plugin.SDK.HS_FileSystem
{
    public class MRFS_Define
    {
        internal const int MAX_CHANNEL = 12; //XML配置最大通道数
        internal const int TEXT_BUFFER_SIZE = 2048; //UI显示最大buffer
        internal const string EVENTLIST_DB = "eventlist.db3";
        internal const string EVENTLIST_TABLE = "eventlist";

        public const string EVENTLIST_KEY_ID = "id"; //事件id
        public const string EVENTLIST_KEY_EVENTNAME = "event_name"; //列表名
        public const string EVENTLIST_KEY_STARTUTC = "start_utc"; //事件开始时间
        public const string EVENTLIST_KEY_ENDUTC = "end_utc"; //事件结束时间

        /// <summary>
        /// These use the same strings as the event-list start and end keys.
        /// </summary>
        public const string VIDEOLIST_KEY_STARTUTC = "start_utc"; //VIDEOLIST开始时间
        public const string VIDEOLIST_KEY_ENDUTC = "end_utc"; //VIDEOLIST结束时间
    }
}
