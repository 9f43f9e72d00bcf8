using System;

namespace System
{
    /// <summary>
    /// 表示包含object类型数据的事件类。
    /// </summary>
    public class ObjectEventArgs : EventArgs<object>
    {
        /// <summary>
        /// 初始化 <see cref="ObjectEventArgs"/> 类的新实例。
        /// </summary>
        /// <param name="data">初始化值。</param>
        public ObjectEventArgs(object data) : base(data) { }
    }

    /// <summary>
    /// 表示包含string类型数据的事件类。
    /// </summary>
    public class StringEventArgs : EventArgs<string>
	{
        /// <summary>
        /// 初始化 <see cref="StringEventArgs"/> 类的新实例。
        /// </summary>
        /// <param name="data">初始化值。</param>
        public StringEventArgs(string data) : base(data) { }
	}

    /// <summary>
    /// 表示包含Int32类型数据的事件类。
    /// </summary>
    public class Int32EventArgs : EventArgs<int>
    {
        /// <summary>
        /// 初始化 <see cref="Int32EventArgs"/> 类的新实例。
        /// </summary>
        /// <param name="data">初始化值。</param>
        public Int32EventArgs(int data) : base(data) { }
    }
}
