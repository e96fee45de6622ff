/*
 * Loads a native library in the constructor, hands out its exports by ordinal as managed
 * delegates, and releases it in freeLibrary. The handle is static, so every instance shares
 * whichever library was loaded last. Calls should run in the order construct, GetAddress, then
 * freeLibrary. Exceptions from the native calls are caught and written to the console instead of
 * being thrown.
 */
namespace RaldaZa.Secure.SS
{
    using System;
    using System.Runtime.InteropServices;

    internal class DllImportdy
    {
        /// <summary>
        /// Every constructor call overwrites this, which changes the library for all instances.
        /// </summary>
        private static nint libraryHandle;

        [DllImport("kernel32.dll", EntryPoint="LoadLibrary")]
        private static extern nint LoadLibrary(string path);
        [DllImport("kernel32.dll", EntryPoint="GetProcAddress", SetLastError=true)]
        private static extern nint GetProcAddress(nint module, int ordinal);
        [DllImport("kernel32.dll", EntryPoint="FreeLibrary", SetLastError=true)]
        private static extern bool FreeLibrary(nint module);
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public DllImportdy(string libarayPath)
        {
            cJxwT5Abi5ieaPFhYb.VGBw0HDkD6ecRxNgrT.cnouMS1zU46rN();
            try
            {
                // LoadLibrary returns zero on failure rather than throwing, so a bad path leaves
                // the handle at zero without reaching the catch.
                libraryHandle = LoadLibrary(libarayPath);
            }
            catch (Exception exception)
            {
                Console.WriteLine(btFy13pd5uf4WC4h18.kgbOBx7BanbFa22Hp9.ol99ukmDA(0x21a), exception.Message);
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public Delegate GetAddress(int index, Type t)
        {
            try
            {
                nint ptr = GetProcAddress(libraryHandle, index);
                // A missing export yields a zero pointer, which GetDelegateForFunctionPointer
                // rejects with an exception, so the caller gets null.
                return Marshal.GetDelegateForFunctionPointer(ptr, t);
            }
            catch (Exception exception)
            {
                Console.WriteLine(btFy13pd5uf4WC4h18.kgbOBx7BanbFa22Hp9.ol99ukmDA(0x25c) + exception.Message);
                return null;
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void freeLibrary()
        {
            try
            {
                // The bool result is discarded, so a failed release is not reported.
                FreeLibrary(libraryHandle);
            }
            catch (Exception exception)
            {
                Console.WriteLine(btFy13pd5uf4WC4h18.kgbOBx7BanbFa22Hp9.ol99ukmDA(0x292), exception.Message);
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static bool IntToBytes(int a, ref byte[] c)
        {
            // Null or short buffers return false and leave the buffer unwritten.
            if (c == null)
            {
                return false;
            }
            if (c.Length < 4)
            {
                return false;
            }
            // Stores the value little-endian, so 0x12345678 becomes 78 56 34 12.
            c[0] = (byte) (a & 0xff);
            c[1] = (byte) ((a & 0xff00) >> 8);
            c[2] = (byte) ((a & 0xff0000) >> 0x10);
            c[3] = (byte) ((a >> 0x18) & 0xff);
            return true;
        }
    }
}
