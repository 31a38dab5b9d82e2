/*
 * Keeps one shared ConfigControl instance in a static field for global access.
 */
using ZenvaDor.Controls;

namespace ZenvaDor
{
    public static class ConfigControlWrapper
    {
        public static ConfigControl cc;
    }
}
