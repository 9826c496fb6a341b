/*
 * Fixed AT command strings, lowercase and without line terminators; AT_CUSTOM_GPIOSARENABLE ends
 * in a comma, so callers must append a setting value before use.
 */
using System;

namespace flash_download_tool
{
    public static class AtCmd
    {
        public const String ATE = "ate";
        public const String ATI = "ati";
        public const String AT_BOOTHOLD = "at!boothold";
        public const String AT_GETOEMPRIINFO = "at!getoempriinfo=1";
        public const String AT_RESET = "at!reset";
        public const String AT_ENTERCND = "at!entercnd=\"A710\"";
        public const String AT_CUSTOM = "at!custom?";
        public const String AT_CUSTOM_GPIOSARENABLE = "at!custom=\"GPIOSARENABLE\",";
        public const String AT_PRIID = "at!priid?";
    }
}
