/*
 * Mutable state shared by all jobs of one run; only Fdt creates it, and the jobs read and update
 * its properties in queue order.
 */
using System.Collections.Generic;

namespace flash_download_tool
{
    public class FdtContext
    {
        public List<string> fastbootSNList { get; set; } = new List<string>();
        public string userTempFolder { get; set; } = "";
        public string tempAUTH_KEY_Name { get; set; } = "";
        public int getoempriInfoResult { get; set; }
        public bool isOemDownload { get; set; }
        public bool isFirstAti { get; set; } = true;
    }
}
