/*
 * Callback that judges lines of command output, returning an integer status.
 */
using System;

namespace flash_download_tool
{
    public delegate Int32 CheckOutput(String[] output);
}
