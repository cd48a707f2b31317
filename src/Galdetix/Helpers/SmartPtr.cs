using System;
using System.Runtime.InteropServices;

namespace Galdetix.Helpers

{
    /// <summary>
    /// Unmanaged pointer
    /// </summary>
    public class SmartPtr: IDisposable
    {
        private readonly Int32 size;
        private bool isDisposed;
        /// <summary>
        /// IntPtr.Zero marks that no native block is owned.
        /// </summary>
        private readonly IntPtr value = IntPtr.Zero;

        /// <summary>
        /// ctor
        /// </summary>
        /// <param name="size">allocated bytes in memory</param>
        public SmartPtr(Int32 size)
        {
            this.value = Marshal.AllocHGlobal(size);
            this.size = size;
        }

        /// <summary>
        /// ctor
        /// </summary>
        /// <param name="initValue">bytes to write in memory</param>
        public SmartPtr(byte[] initValue)
    : this(initValue, 0, initValue?.Length ?? 0)
        {
        }

        /// <summary>
        /// ctor
        /// </summary>
        /// <param name="initValue">bytes to write in memory</param>
        /// <param name="startIndex">initValue start index</param>
        /// <param name="length">bytes to write in memory</param>
        public SmartPtr(byte[] initValue, Int32 startIndex, Int32 length)
        {
            // A null array allocates nothing: value stays zero and size stays 0, so Dump returns
            // null and Dispose frees nothing.
            if (initValue != null)
            {
                value = Marshal.AllocHGlobal(length);
                size = length;
                Marshal.Copy(initValue, startIndex, value, size);
            }
        }

        /// <summary>
        /// Get unmanaged pointer to memory
        /// </summary>
        /// <returns>unmanaged pointer</returns>
        [Obsolete]
        public IntPtr Get()
        {
            return value;
        }

        /// <summary>
        /// Get unmanaged pointer to memory
        /// </summary>
        /// <returns>unmanaged pointer</returns>
        public IntPtr Ptr
        {
            get { return value; }
        }

        /// <summary>
        /// Memory size
        /// </summary>
        /// <returns>Allocated bytes in memory</returns>
        public Int32 Size
        {
            get { return size; }
        }

        public byte[] Dump()
        {
            return Dump(0, size);
        }

        /// <summary>
        /// Dump memory to managed array
        /// </summary>
        /// <returns>Managed array</returns>
        public byte[] Dump(Int32 startIndex, Int32 length)
        {
            // A block that was never allocated yields null rather than an empty array.
            if (value == IntPtr.Zero)
            {
                return null;
            }

            byte[] t = new byte[length];
            // startIndex is a byte offset into the native block, and startIndex plus length must
            // stay within Size. For example, startIndex 4 with length 8 reads bytes 4 to 11.
            Marshal.Copy(IntPtr.Add(value, startIndex), t, 0, length);
            return t;
        }

        /// <summary>
        /// Dump memory array to managed destination
        /// </summary>
        /// <param name="destination">Destination managed memory</param>
        /// <param name="startIndex">Destination memory start index</param>
        /// <param name="length">Bytes to dump</param>
        [Obsolete]
        public void Dump(byte[] destination, Int32 startIndex, Int32 length)
        {
            DumpTo(destination, startIndex, length);
        }

        /// <summary>
        /// Dump memory array to managed destination
        /// </summary>
        /// <param name="destination">Destination managed memory</param>
        /// <param name="startIndex">Destination memory start index</param>
        /// <param name="length">Bytes to dump</param>
        public void DumpTo(byte[] destination, Int32 startIndex, Int32 length)
        {
            // Reading always starts at the first native byte. startIndex only positions the write
            // inside destination.
            Marshal.Copy(value, destination, startIndex, length);
        }

        /// <summary>
        /// Dispose unmanaged and managed resources
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Destructor
        /// </summary>
        ~SmartPtr()
        {
            // The finalizer frees the native block if Dispose was never called.
            Dispose(false);
        }

        /// <summary>
        /// Dispose unmanaged resources
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (isDisposed)
            {
                return;
            }

            // The flag is set before freeing, so a later call from the finalizer after Dispose, or
            // a repeated Dispose, never frees the same block twice.
            isDisposed = true;
            // A zero pointer means nothing was allocated, so there is nothing to free.
            if (value != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(value);
            }

        }
    }
}
