/*
 * Declares the managed entry points for a native signing library and for the Win32 SendMessage
 * call. Native functions report results as int error codes, which GetErrorMessage can turn into
 * text written into a caller-supplied StringBuilder. A KeyPressCallback delegate is handed to the
 * library through RegisterKeyPressCallback and removed with UnregisterKeyPressCallback.
 */
using System;
using System.Text;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace QualaRix
{
    public class BluetoothDevice
    {
        /// <summary>
        /// Must stay a compile-time constant because every DllImport attribute in the class uses
        /// it; the DLL is located by this name when one of its functions is first called.
        /// </summary>
        public const string DLLNAME_HUIONSIGN = @"Sign.dll";

        /// <summary>
        /// 获取错误信息
        /// </summary>
        /// <param name="errorCode">错误号</param>
        /// <param name="errorMsg">错误信息</param>
        /// <returns>错误码</returns>
        [DllImport(DLLNAME_HUIONSIGN, EntryPoint = "GetErrorMessage", CallingConvention = CallingConvention.StdCall)]
        public static extern int GetErrorMessage(int errorCode, StringBuilder errorMsg);

        /// <summary>
        /// 获取当前设备状态
        /// </summary>
        [DllImport(DLLNAME_HUIONSIGN, EntryPoint = "GetDeviceStatus", CallingConvention = CallingConvention.StdCall)]
        public static extern int GetDeviceStatus();

        /// <summary>
        /// 注册按键回调函数
        /// </summary>
        /// <param name="callback">注册的函数名</param>
        /// <returns>错误码</returns>
        [DllImport(DLLNAME_HUIONSIGN, EntryPoint = "RegisterKeyPressCallback", CallingConvention = CallingConvention.StdCall)]
        public static extern int RegisterKeyPressCallback(KeyPressCallback callback);

        /// <summary>
        /// 释放按键回调函数
        /// </summary>
        /// <param name="callback">函数名</param>
        /// <returns>错误码</returns>
        [DllImport(DLLNAME_HUIONSIGN, EntryPoint = "UnregisterKeyPressCallback", CallingConvention = CallingConvention.StdCall)]
        public static extern int UnregisterKeyPressCallback(KeyPressCallback callback);


        /// <summary>
        /// 向指定窗口发送消息
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SendMessage")]
        public static extern IntPtr SendMessage(IntPtr hWnd, int msg, int wparam, int lparam);


        /// <summary>
        /// StdCall makes the delegate's native thunk match the convention the library calls it
        /// with. The registered instance must stay referenced until it is unregistered, or the
        /// garbage collector may free it while native code still holds the pointer.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int KeyPressCallback(int keyID);
    }
}
