/*
 * Provides static helpers for the WPF visual tree and for turning byte arrays into marshalled
 * structs and back. The struct conversions copy through a temporary unmanaged buffer of
 * Marshal.SizeOf bytes, which is freed after each call.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace WpfMiscFunction {
    public class WpfMiscFunction1 {
        /// <summary>
        /// 递归寻找父元素
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="child">一共依赖对象，比如按钮控件TabItem tabItem = WpfMiscFunction.WpfMiscFunction1.GetParent<TabItem>(button);</param>
        /// <returns></returns>
        public static T GetParent<T>(DependencyObject child) where T : DependencyObject {
            // The search starts at the child's parent, so the child itself never matches. It
            // returns null once the tree root is passed, and the recursion is as deep as the tree.
            DependencyObject parentObject = VisualTreeHelper.GetParent(child);

            if (parentObject == null) return null;

            T parent = parentObject as T;
            if (parent != null) {
                return parent;
            } else {
                return GetParent<T>(parentObject);
            }
        }
        /// <summary>
        /// Returns null when fewer than SizeOf bytes remain after startindex. For example, a
        /// 16-byte struct with a 20-byte array and startindex 8 leaves 12 bytes, so the result is
        /// null. Bytes past the struct's size are ignored.
        /// </summary>
        public static object BytesToStruct(byte[] bytes, int startindex, Type type) {
            //得到结构体的大小
            int size = Marshal.SizeOf(type);
            //byte数组从startindex起的长度小于结构体的大小
            if (size > bytes.Length - startindex) {
                //返回空
                return null;
            }
            //分配结构体大小的内存空间
            IntPtr structPtr = Marshal.AllocHGlobal(size);
            //将byte数组拷到分配好的内存空间
            Marshal.Copy(bytes, startindex, structPtr, size);
            //将内存空间转换为目标结构体
            object obj = Marshal.PtrToStructure(structPtr, type);
            //释放内存空间
            Marshal.FreeHGlobal(structPtr);
            //返回结构体
            return obj;
        }
        /// <summary>
        /// Reads the struct from the start of the array.
        /// </summary>
        public static object BytesToStruct(byte[] bytes, Type type) {
            return BytesToStruct(bytes, 0, type);
        }
        /// <summary>
        /// 结构体转byte数组
        /// </summary>
        /// <param name="obj">要转换的结构体</param>
        /// <returns>转换后的byte数组</returns>
        public static byte[] StructToBytes(Object obj, Type type) {
            //得到结构体的大小
            int size = Marshal.SizeOf(type);
            //创建byte数组
            byte[] bytes = new byte[size];
            //分配结构体大小的内存空间
            IntPtr structPtr = Marshal.AllocHGlobal(size);
            //将结构体拷到分配好的内存空间
            Marshal.StructureToPtr(obj, structPtr, false);
            //从内存空间拷到byte数组
            Marshal.Copy(structPtr, bytes, 0, size);
            //释放内存空间
            Marshal.FreeHGlobal(structPtr);
            //返回byte数组
            return bytes;
        }
    }
}
