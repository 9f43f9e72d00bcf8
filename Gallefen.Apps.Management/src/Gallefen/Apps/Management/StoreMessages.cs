/*
 * Defines the JSON messages sent to and read from the store. Each request subclass adds its fields
 * to App and MID and turns itself into JSON text with Serialize. Each response subclass hands the
 * store's JSON text to the base constructor, which fills its properties by name through Json.NET.
 * Checkout gets the username and password by inheriting from the login request, and its answer
 * gets Balance by inheriting from the login response. Json.NET reads only members it can see, so a
 * private member is filled only when it carries [JsonProperty].
 */
using System;
using Newtonsoft.Json;

namespace Gallefen.Apps.Management
{
    /// <summary>
    /// 商店请求基类，以JSON文本发送。
    /// </summary>
    public abstract class StoreRequest
    {
        public string App { get; set; }
        public string MID { get; set; }

        public string Serialize()
        {
            return JsonConvert.SerializeObject(this);
        }
    }

    /// <summary>
    /// 商店响应基类，由商店返回的JSON文本填充。
    /// </summary>
    public abstract class StoreResponse
    {
        protected StoreResponse(string text)
        {
            // Every derived constructor shown has an empty body, so each property holds exactly
            // what this call reads. A property missing from the text keeps its default: null, 0 or
            // false.
            JsonConvert.PopulateObject(text, this);
        }
    }

    /// <summary>
    /// 应用消息请求(102)。
    /// </summary>
    public class MessageRequest : StoreRequest
    {
        public string MsgType { get; set; }
        public string MsgData { get; set; }
    }

    public class MessageResponse : StoreResponse
    {
        public MessageResponse(string text) : base(text) { }

        public string Response { get; set; }
    }

    /// <summary>
    /// 许可请求(101)，Mode: R注册，U注销，C校验。
    /// </summary>
    public class LicenseRequest : StoreRequest
    {
        public string Code { get; set; }
        public string Mode { get; set; }
    }

    public class LicenseResponse : StoreResponse
    {
        public LicenseResponse(string text) : base(text) { }

        public int Error { get; set; }

        /// <summary>
        /// Without this attribute Json.NET would skip the private property, and GetLicenseData
        /// would return null. With it, the License object in the text fills the property while
        /// callers still cannot set it.
        /// </summary>
        [JsonProperty]
        private LicenseData License { get; set; }

        public LicenseData GetLicenseData()
        {
            return License;
        }

        public class LicenseData
        {
            public string Role { get; set; }
            /// <summary>
            /// Nullable, so a null Expire in the text stays null instead of becoming a default
            /// date.
            /// </summary>
            public DateTime? Expire { get; set; }
            public DateTime CheckTime { get; set; }
        }
    }

    /// <summary>
    /// 更新请求(100)。
    /// </summary>
    public class UpdateRequest : StoreRequest
    {
        public string Version { get; set; }
    }

    public class UpdateResponse : StoreResponse
    {
        public UpdateResponse(string text) : base(text) { }

        /// <summary>
        /// 可更新的版本，没有更新时为null。
        /// </summary>
        public UpdateRelease Update { get; set; }

        public class UpdateRelease
        {
            public string Version { get; set; }
            public bool IsMust { get; set; }
            public string Description { get; set; }
            public DateTime ReleaseTime { get; set; }
            public UpdateFile[] Files { get; set; }
        }

        public class UpdateFile
        {
            public string Path { get; set; }
            public string MD5 { get; set; }
            public int Size { get; set; }
            public string DownloadUrl { get; set; }
        }
    }

    /// <summary>
    /// 帐号登录请求(200)。
    /// </summary>
    public class LoginRequest : StoreRequest
    {
        public string Username { get; set; }
        public string Password { get; set; }
    }

    /// <summary>
    /// 帐号余额，负数为错误码。
    /// </summary>
    public class LoginResponse : StoreResponse
    {
        public LoginResponse(string text) : base(text) { }

        public decimal Balance { get; set; }
    }

    /// <summary>
    /// 余额支付请求(201)。
    /// </summary>
    public class CheckoutRequest : LoginRequest
    {
        public decimal Amount { get; set; }
        public string Name { get; set; }
        public string Desc { get; set; }
    }

    public class CheckoutResponse : LoginResponse
    {
        public CheckoutResponse(string text) : base(text) { }
    }
}
