/*
 * Holds the managed side of a native diagnosis pool: a fixed-capacity data buffer plus a separate
 * 4-byte length cell that native code fills in. Dump copies out only as many bytes as that length
 * reports.
 */
using Galdetix.Helpers;
using System;
using System.Text;

namespace Simulator.Net
{
    public class DiagnosisDataPool : IDisposable
    {
        private readonly SmartPtr sp;
        private readonly SmartPtr length;
        public DiagnosisDataPool(int capacity)
        {
            this.sp = new SmartPtr(capacity);
            // The length starts at zero, so Dump returns an empty array until native code writes a
            // length.
            this.length = new SmartPtr(BitConverter.GetBytes(0u));
        }

        public NativeSimulator.DiagnosisDataPool GetDataPool()
        {
            return new NativeSimulator.DiagnosisDataPool() { dataPtr = sp.Ptr, dataCapacity = (uint)sp.Size, pLength = length.Ptr };
        }

        public byte[] Dump()
        {
            var len = BitConverter.ToUInt32(length.Dump(), 0);
            var result = new byte[len];
            this.sp.DumpTo(result, 0, (int)len);
            return result;
        }

        public void Dispose()
        {
            this.sp.Dispose();
            this.length.Dispose();
        }
    }
}
