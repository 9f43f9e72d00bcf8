/*
 * Sends a typed message, tagged with the app code and machine ID, through AppContext.SendRequest
 * and returns the server's response text, or an empty string when any step fails.
 */
using System;

namespace Gallefen.Apps.Management
{
    public class AppMsg
    {
        public static string Send(string msgType, string msgData, int retryCount = 2, int retryInterval = 3000)
        {
            try
            {
                MessageRequest req = new MessageRequest();
                req.App = AppContext.AppCode;
                req.MID = AppContext.MachineID;
                req.MsgType = msgType;
                req.MsgData = msgData;
                string reqData = req.Serialize();
                // Retries apply only to web errors inside SendRequest; every other failure falls
                // to the catch below.
                string ret = AppContext.SendRequest(102, reqData, retryCount, retryInterval);
                MessageResponse rsp = new MessageResponse(ret);
                return rsp.Response;
            }
            catch { }
            return "";
        }
    }
}
