using System;

namespace System
{
    /// <summary>
    /// 向事件传递Data数据
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class EventArgs<T> : EventArgs
    {
        /// <summary>
        /// Carries one payload value of type T to event handlers; Data is set only here and is
        /// read-only afterwards.
        /// </summary>
        public EventArgs(T data)
        {
            this.Data = data;
        }

        /// <summary>
        /// 传递的数据
        /// </summary>
        public T Data { get; private set; }

    }
}
