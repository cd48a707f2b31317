/*
 * Unit tests for the static helpers that need no processor instance. They cover the camera-line
 * and sound-wave-pattern decoders, how Touch maps an unknown type code, the reflection-based
 * native loader, SmartPtr range dumps and the read-only ReferencedDataElements lookup.
 */
using System;
using Galdetix.Helpers;
using Simulator.Net;
using Xunit;

namespace Simulator.Net.Tests
{
    public class HelperTests
    {
        // Bound by NativeLibraryLoader through reflection only.
#pragma warning disable CS0649
        private static class PartlyBound
        {
            /// <summary>
            /// Names an entry point that the Simulator library has, so the test's
            /// EntryPointNotFoundException can only come from Missing.
            /// </summary>
            [UnmanagedDll(EntryPoint = "SimulatorGetBuildString")]
            public static NativeSimulator.SimulatorGetBuildStringInvoker Found;

            [UnmanagedDll(EntryPoint = "SimulatorNoSuchEntryPoint")]
            public static NativeSimulator.SimulatorGetBuildStringInvoker Missing;
        }
#pragma warning restore CS0649

        /// <summary>
        /// Byte size of one camera-lines record; the test buffers hold records back to back, so the
        /// second starts at offset 129.
        /// </summary>
        private const int CameraLinesSize = 129;

        [Fact]
        public void StaticDecodersReadTheirInput()
        {
            // Byte 0 is record 0's count, bytes 1 and 2 are read little-endian as 0x1234 into the
            // first line's Tip.Min.Cos0x4000, and byte 129 is record 1's count.
            var source = new byte[CameraLinesSize * 2];
            source[0] = 3;
            source[1] = 0x34;
            source[2] = 0x12;
            source[CameraLinesSize] = 1;
            var lines = RawDataProcessor.ExtractTouchProcessorDiagnosisCameraLinesArray(source);
            Assert.Equal(new byte[] { 3, 1 }, new[] { lines[0].count, lines[1].count });
            Assert.Equal(0x1234, lines[0].Data[0].Tip.Min.Cos0x4000);
            // Pattern code 1 decodes to UnknownObject.
            Assert.Equal(RawDataProcessor.SoundWavePattern.UnknownObject, RawDataProcessor.ExtraTouchProcessorDiagnosisSoundWavePattern(1));
        }

        [Fact]
        public void DecodersDropOrFlagWhatTheyDoNotKnow()
        {
            // One byte short of two records yields a single entry, so a trailing partial record is
            // dropped.
            Assert.Single(RawDataProcessor.ExtractTouchProcessorDiagnosisCameraLinesArray(new byte[CameraLinesSize * 2 - 1]));
            // An unknown pattern code such as 3 comes back as -1 cast to the enum rather than
            // throwing.
            Assert.Equal((RawDataProcessor.SoundWavePattern)(-1), RawDataProcessor.ExtraTouchProcessorDiagnosisSoundWavePattern(3));
            // Type code 9 has no named value and maps to Unknown.
            Assert.Equal(Touch.Type.Unknown, new Touch(9, 0, 0, 0, 0).type);
        }

        [Fact]
        public void LoaderFailsOnMissingLibraryOrEntryPoint()
        {
            Assert.Throws<DllNotFoundException>(() => NativeLibraryLoader.Assign(typeof(PartlyBound), "NoSuchLibrary"));
            Assert.Throws<EntryPointNotFoundException>(() => NativeLibraryLoader.Assign(typeof(PartlyBound), "Simulator"));
            // Both fields stay null after the failed Assign calls, including Found, so a failing
            // Assign leaves no field set.
            Assert.Null(PartlyBound.Found);
            Assert.Null(PartlyBound.Missing);
        }

        [Fact]
        public void SmartPtrDumpsRange()
        {
            using (var ptr = new SmartPtr(new byte[] { 1, 2, 3, 4, 5, 6 }))
            {
                // Dump(offset, count) copies three bytes starting at index 2.
                Assert.Equal(new byte[] { 3, 4, 5 }, ptr.Dump(2, 3));
            }
            using (var empty = new SmartPtr(null))
            {
                // A SmartPtr built over null dumps null.
                Assert.Null(empty.Dump());
            }
        }

        [Fact]
        public void ReferencedDataElementsIsReadOnlyLookup()
        {
            using (var value = new SmartPtr(new byte[] { 7, 8 }))
            {
                // The element's data points at value.Ptr with length 2, so elements is only read
                // inside value's using block.
                var elements = new ReferencedDataElements(new[]
                {
                    new NativeSimulator.DiagnosisDataElement() { tag = 5, data = new NativeSimulator.TypelessArray() { length = 2, ptr = value.Ptr } }
                });
                Assert.Equal(new byte[] { 7, 8 }, elements[5]);
                // A missing tag reads as null through the indexer, while TryGetValue reports
                // false.
                Assert.Null(elements[6]);
                byte[] missing;
                Assert.False(elements.TryGetValue(6, out missing));
                // Both writing paths throw NotSupportedException.
                Assert.Throws<NotSupportedException>(() => elements[5] = new byte[0]);
                Assert.Throws<NotSupportedException>(() => elements.Add(6, new byte[0]));
            }
        }
    }
}
