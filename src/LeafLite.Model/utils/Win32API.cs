/*
 * Declares kernel32's SetProcessWorkingSetSize, which sets a process's minimum and maximum
 * working-set sizes.
 */
using System;
using System.Runtime.InteropServices;

namespace LeafLite.Model.utils
{
    public static class Win32API
    {
        [DllImport("kernel32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool SetProcessWorkingSetSize(IntPtr process, int minimumWorkingSetSize, int maximumWorkingSetSize);
    }
}
