using System;

namespace Gallefen.Apps
{
    /// <summary>
    /// 验证码事件参数类。
    /// </summary>
    public class CaptchaEventArgs : System.EventArgs
    {
        private byte[] image;
        private string captcha;

        /// <summary>
        /// 初始化 <see cref="CaptchaEventArgs"/> 类的新实例。
        /// </summary>
        /// <param name="image">验证码图片的具有字节序列码的变量。</param>
        public CaptchaEventArgs(byte[] image)
        {
            Image = image;
        }

        /// <summary>
        /// 获取验证码图片的具有字节序列码的变量。
        /// </summary>
        public byte[] Image
        {
            get { return image; }
            private set { image = value; }
        }

        /// <summary>
        /// 获取或设置验证码字母。
        /// </summary>
        public string Captcha
        {
            get { return captcha; }
            set { captcha = value; }
        }
    }
}
