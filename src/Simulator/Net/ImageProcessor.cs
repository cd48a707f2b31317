/*
 * Wraps one native image processor instance. The constructor creates it from width, height and a
 * parameter blob, Process runs one frame and returns up to 48 result bytes, and GetBackground
 * issues a command that can return up to width times height bytes. Diagnosis callbacks raised by
 * native code during Process reach the optional RawDiagnosisHandler as a ReferencedDataElements
 * dictionary. Dispose or the finalizer deletes the native instance once.
 */
using Galdetix.Helpers;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Simulator.Net
{
    public class ImageProcessor : IDisposable
    {
        public delegate void RawDiagnosisHandler(IDictionary<uint, byte[]> data);

        private readonly IntPtr nativeInstance;
        private readonly uint size;
        private readonly ushort width;
        private readonly NativeSimulator.DiagnosisHandler diagnosis;

        public ImageProcessor(ushort width, ushort height, byte[] parameter, RawDiagnosisHandler diagnosis = null)
        {
            using (var p = new SmartPtr(parameter))
            {
                this.nativeInstance = NativeSimulator.ImageProcessorCreate(width, height, p.Ptr, (ushort)p.Size);
            }
            // Multiplied in 32 bits, so 1024 x 768 gives 786432 without ushort overflow. This is
            // the buffer size GetBackground asks for.
            this.size = (uint)width * (uint)height;
            this.width = width;

            // Created once and held in a field, so the same delegate instance is passed to every
            // Process call and stays reachable for this object's lifetime. Its destination and
            // nElements arguments are ignored, and a null handler makes it a no-op.
            this.diagnosis = new NativeSimulator.DiagnosisHandler(
                    (destination, elements, nElements) =>
                    {
                        if (diagnosis != null)
                        {
                            var referencedDataElements = new ReferencedDataElements(elements);
                            diagnosis.Invoke(referencedDataElements);
                        }
                    }
               );
        }

        public void Process(byte[] data, out byte[] result)
        {
            using (var d = new SmartPtr(data))
            using (var buf = new SmartPtr(48))
            {
                var ndiag = new NativeSimulator.NativeDiagnosisHandler() { handler = this.diagnosis, destination = IntPtr.Zero };
                byte resultLength;
                // The native call is told the buffer holds 48 bytes and reports in resultLength
                // how many it wrote. Only that many bytes are copied into result.
                NativeSimulator.ImageProcessorProcess(this.nativeInstance, d.Ptr, buf.Ptr, (byte)buf.Size, out resultLength, ndiag);
                result = new byte[resultLength];
                Marshal.Copy(buf.Ptr, result, 0, result.Length);
            }
        } 

        public byte[] GetBackground()
        {
            return this.command(32, null, this.size);
        }

        private byte[] command(byte commandId, byte[] parameter, uint maxReturnLength)
        {
            using (SmartPtr t = new SmartPtr(parameter))
            {
                uint returnLength = maxReturnLength;
                using (SmartPtr r = new SmartPtr((int)returnLength))
                {


                    // For this command a return of 0 counts as failure and yields null. Otherwise
                    // returnLength, passed in as the capacity, comes back as the number of bytes
                    // written and bounds the dump.
                    if (NativeSimulator.ImageProcessorCommand(this.nativeInstance, commandId, t.Ptr, (uint)t.Size, r.Ptr, ref returnLength) == 0)
                    {
                        return null;
                    }
                    return r.Dump(0, (int)returnLength);
                }
            }
        }

        #region IDisposable Support
        private bool disposedValue = false;

        protected virtual void Dispose(bool disposing)
        {
            // The flag stops the native instance from being deleted twice when Dispose is called
            // more than once.
            if (!disposedValue)
            {
                if (this.nativeInstance != IntPtr.Zero)
                {
                    NativeSimulator.ImageProcessorDelete(this.nativeInstance);
                }

                disposedValue = true;
            }
        }

        ~ImageProcessor()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
