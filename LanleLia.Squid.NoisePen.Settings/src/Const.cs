/*
 * Fixed counts and sizes shared by the settings types, such as four integrators, one peak channel,
 * 24 scheduled tasks and five wand pages.
 */
namespace LanleLia.Squid.NoisePen.Settings
{
    public static class Const
    {
        public const int INTEGRATOR_COUNT = 4;
        public const int PEAK_CHANNELS_COUNT = 1;
        public const int SCHEDULED_TASKS_COUNT = 24;
        public const int BADGE_DESCRIPTION_SIZE = 20;
        public const int CHANNEL_NAME_SIZE = 16;
        public const int DATA_BLOCK_SIZE = 456;
        public const int PEOPLE_PLACE_PROJECT_SIZE = 50;
        public const int WAND_PAGES_COUNT = 5;
    }
}
