/*
 * Defines integer codes for video-related events, each an offset from VIDEO_EVENT_BASE, so all six
 * codes shift together if that base changes.
 */
namespace ClassLibraryShared
{
    public class EventNameVideoClass
    {
        public const int VIDEO_EVENT_BASE = 0;
        public const int VIDEO_TRACK = (VIDEO_EVENT_BASE + 0);
        public const int VIDEO_EVENT_LED_HUE_SAT = (VIDEO_EVENT_BASE + 1);
        public const int VIDEO_EVENT_COLOR_VALUE = (VIDEO_EVENT_BASE + 2);
        public const int CONNECT_TRACKER = (VIDEO_EVENT_BASE + 3);
        public const int DISCONNECT_TRACKER = (VIDEO_EVENT_BASE + 4);
        public const int SEND_HSV_THRESHOLDS = (VIDEO_EVENT_BASE + 5);

    }
}
