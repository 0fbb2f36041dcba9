/*
 * Loads a native DLL by path when the object is built, and throws with the Win32 error code if
 * that fails. It looks up exports by name and wraps each one as a delegate of a type the caller
 * picks. Dispose frees the library.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace QualeLix
{
    //native library loaded by path, its exported functions handed out as delegates
    public sealed class UnmanagedLibrary : IDisposable
    {
        [DllImport("kernel32", CharSet = CharSet.Auto, BestFitMapping = false, SetLastError = true)]
        private static extern IntPtr LoadLibrary(string fileName);

        /// <summary>
        /// GetProcAddress takes export names only as ANSI strings, so this import is ANSI while
        /// LoadLibrary follows the platform default.
        /// </summary>
        [DllImport("kernel32", CharSet = CharSet.Ansi, BestFitMapping = false, SetLastError = true)]
        private static extern IntPtr GetProcAddress(IntPtr hModule, string procName);

        [DllImport("kernel32", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool FreeLibrary(IntPtr hModule);

        private IntPtr m_hLibrary;

        public UnmanagedLibrary(string fileName)
        {
            m_hLibrary = LoadLibrary(fileName);
            // A zero handle means the load failed. Because the import sets SetLastError,
            // GetLastWin32Error still holds that failure's code here.
            if (m_hLibrary == IntPtr.Zero)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(), "Unable to load library '" + fileName + "'");
            }
        }

        //returns null if the library has no export of that name
        public TDelegate GetUnmanagedFunction<TDelegate>(string functionName) where TDelegate : class
        {
            IntPtr p = GetProcAddress(m_hLibrary, functionName);
            if (p == IntPtr.Zero)
            {
                return null;
            }
            // The cast goes through object because C# has no direct conversion from Delegate to an
            // unconstrained class type parameter. TDelegate must match the export's signature and
            // calling convention.
            return (TDelegate)(object)Marshal.GetDelegateForFunctionPointer(p, typeof(TDelegate));
        }

        public void Dispose()
        {
            // Zeroing the handle makes a second Dispose do nothing. Delegates handed out earlier
            // must not be called once the library is freed.
            if (m_hLibrary != IntPtr.Zero)
            {
                FreeLibrary(m_hLibrary);
                m_hLibrary = IntPtr.Zero;
            }
        }
    }
}
