using System;

namespace flash_download_tool
{
    // 摘要:
    //     Indicates the caller's success in closing the command session.
    public delegate void OnCloseCommandSessionCompleteHandler(MbnApi.IMbnDeviceService mbnDeviceService, Int32 status, UInt32 requestId);
    //
    // 摘要:
    //     Indicates the caller's success in opening the command session.
    public delegate void OnOpenCommandSessionCompleteHandler(MbnApi.IMbnDeviceService mbnDeviceService, Int32 status, UInt32 requestId);
    //
    // 摘要:
    //     Completed query handler.
    public delegate void OnQueryCommandCompleteHandler(MbnApi.IMbnDeviceService mbnDeviceService, UInt32 responseId, Array deviceServiceData, Int32 status, UInt32 requestId);
}
