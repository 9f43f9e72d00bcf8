/*
 * Runs delegates on the synchronization context captured when a ThreadDispatcher is built. Invoke
 * posts the call and blocks until it has run, then rethrows its error or returns its result;
 * BeginInvoke posts without waiting. Both go through Invoke_Exec, which fills in the shared
 * InvokeItem.
 */
using System;
using System.ComponentModel;
using System.Reflection;
using System.Threading;

namespace Gallefen.Helper {
    public class ThreadDispatcher {
        private AsyncOperation asyncOperation;
        private static ThreadDispatcher uiDispatcher;

        public ThreadDispatcher() {
            // Captures the current thread's context, so an instance must be created on the thread
            // meant to run the calls.
            this.asyncOperation = AsyncOperationManager.CreateOperation(null);
        }

        public object Invoke(Delegate method, params object[] args) {
            InvokeItem item = new InvokeItem();
            item.WaitHandle = new ManualResetEvent(false);
            item.Method = method;
            item.Args = args;

            this.asyncOperation.Post(new SendOrPostCallback(ThreadDispatcher.Invoke_Exec), item);
            // Blocks the caller until Invoke_Exec sets the event after the delegate finishes.
            item.WaitHandle.WaitOne();
            item.WaitHandle.Close();
            // Error holds the unwrapped inner exception, so callers see the delegate's own
            // exception type.
            if (item.Error != null) throw item.Error;

            return item.Result;
        }

        public void BeginInvoke(Delegate method, params object[] args) {
            InvokeItem item = new InvokeItem();
            item.Method = method;
            item.Args = args;

            this.asyncOperation.Post(new SendOrPostCallback(ThreadDispatcher.Invoke_Exec), item);

        }

        public static ThreadDispatcher UIDispatcher {
            get { return uiDispatcher; }
            set { uiDispatcher = value; }
        }

        private static void Invoke_Exec(object obj) {
            InvokeItem item = (InvokeItem)obj;
            try {
                item.Result = item.Method.DynamicInvoke(item.Args);
            } catch (TargetInvocationException e) {
                item.Error = e.InnerException;
            } catch (Exception e) {
                item.Error = e;
            }
            // A null handle marks a BeginInvoke item: with no caller waiting, the error is thrown
            // on the context's thread instead.
            if (item.WaitHandle != null) {
                item.WaitHandle.Set();
            } else if (item.Error != null) {
                throw item.Error;
            }
        }

        private class InvokeItem {
            public Delegate Method;
            public object[] Args;
            public object Result;
            public Exception Error;
            public ManualResetEvent WaitHandle;
        }
    }
}
