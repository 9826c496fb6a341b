/*
 * Three console-output levels; ALWAYS is zero, following declaration order.
 */
namespace flash_download_tool
{
    public enum ConsOut
    {
        ALWAYS,
        DEBUG,
        NONE
    }
}
