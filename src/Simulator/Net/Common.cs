/*
 * Exposes the native library's build string and three helpers that decode diagnosis description
 * structs from raw bytes. Each helper hands the bytes to a native export as a TypelessArray built
 * from a SmartPtr's Ptr and Size. It receives the struct through an out parameter and turns any
 * nonzero native status into an ArgumentException.
 */
using Galdetix.Helpers;
using System;

namespace Simulator.Net
{
    public static class Common
    {

        private static string getNativeBuildString()
        {
            return System.Runtime.InteropServices.Marshal.PtrToStringAuto(NativeSimulator.SimulatorGetBuildString());
        }

        /// <summary>
        /// Evaluated once, during Common's type initialization, which also runs NativeSimulator's
        /// static constructor before the export is called. PtrToStringAuto reads the returned
        /// pointer as a null-terminated string in the platform's default character set.
        /// </summary>
        public static readonly string NativeBuildString = getNativeBuildString();

        public static NativeSimulator.ImageProcessor2DiagnosisDescription ExtractImageProcessor2DiagnosisDescription(byte[] source)
        {
            // The using block keeps the SmartPtr alive until the native call has returned and its
            // out value has been read.
            using (var t = new SmartPtr(source))
            {
                NativeSimulator.ImageProcessor2DiagnosisDescription value;
                // Zero is taken as success. Any other status raises an ArgumentException that
                // carries no message or status code; the two helpers below follow the same rule.
                if (NativeSimulator.RawDataProccessorExtraImageProcessor2DiagnosisDescription(new NativeSimulator.TypelessArray() { ptr = t.Ptr, length = (uint)t.Size }, out value) != 0)
                {
                    throw new ArgumentException();
                }
                return value;
            }
        }

        public static NativeSimulator.SoundWaveProcessorDiagnosisDescription ExtractSoundWaveProcessorDiagnosisDescription(byte[] source)
        {
            using (var t = new SmartPtr(source))
            {
                NativeSimulator.SoundWaveProcessorDiagnosisDescription value;
                if (NativeSimulator.RawDataProccessorExtraSoundWaveProcessorDiagnosisDescription(new NativeSimulator.TypelessArray() { ptr = t.Ptr, length = (uint)t.Size }, out value) != 0)
                {
                    throw new ArgumentException();
                }
                return value;
            }
        }

        public static NativeSimulator.TouchProcessorDiagnosisDescription ExtractTouchProcessorDiagnosisDescription(byte[] source)
        {
            using (var t = new SmartPtr(source))
            {
                NativeSimulator.TouchProcessorDiagnosisDescription value;
                if (NativeSimulator.RawDataProccessorExtraTouchProcessorDiagnosisDescription(new NativeSimulator.TypelessArray() { ptr = t.Ptr, length = (uint)t.Size }, out value) != 0)
                {
                    throw new ArgumentException();
                }
                return value;
            }
        }
    }
}
