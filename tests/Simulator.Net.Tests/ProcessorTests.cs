/*
 * Tests the processors end to end through the native library. They check the build string, the
 * diagnosis pools returned at construction and a full RawDataProcessor pass with touch and
 * diagnosis callbacks. They also cover ImageProcessor state across two frames, TouchProcessor
 * point mapping, all-zero input and argument checks. A shared helper builds the same two-component
 * RawDataProcessor as the example, with 800 x 600 layout bytes and a 400 x 300 output size.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Simulator.Net;
using Xunit;

namespace Simulator.Net.Tests
{
    public class ProcessorTests
    {
        /// <summary>
        /// A component kind with no handling, used to show that construction throws
        /// ArgumentOutOfRangeException for it.
        /// </summary>
        private class UnknownParameter : RawDataProcessor.ComponentParameter
        {
        }

        // One 4 x 3 image component and one sound-wave component of 4 two-byte samples in 0..1000.
        private static RawDataProcessor CreateRawDataProcessor(out byte[] fusionPool, out byte[][] rawPools,
            RawDataProcessor.RawDiagnosisHandler rawDiagnosis = null, RawDataProcessor.FusionDiagnosisHandler fusionDiagnosis = null)
        {
            var components = new RawDataProcessor.ComponentParameter[]
            {
                new RawDataProcessor.ImageParameter() { Width = 4, Height = 3 },
                new RawDataProcessor.SoundWaveParameter() { BytesPerSample = 2, SamplesPerFrame = 4, MinValue = 0, MaxValue = 1000 }
            };
            // The layout bytes are little-endian 800 and 600; the diagnosis handlers default to
            // null when a test does not need them.
            return new RawDataProcessor(new Size(400, 300), new byte[] { 0x20, 0x03, 0x58, 0x02 }, components, out fusionPool, out rawPools, rawDiagnosis, fusionDiagnosis);
        }

        [Fact]
        public void NativeBuildStringIsRead()
        {
            Assert.False(string.IsNullOrEmpty(Common.NativeBuildString));
        }

        [Fact]
        public void RawDataProcessorHandsBackDiagnosisPools()
        {
            byte[] fusionPool;
            byte[][] rawPools;
            using (CreateRawDataProcessor(out fusionPool, out rawPools))
            {
                // One pool per component, in the order of the components array.
                Assert.Equal(2, rawPools.Length);
                var image = Common.ExtractImageProcessor2DiagnosisDescription(rawPools[0]);
                // HeightOrigin and HeightFocus both equal the configured height 3 here.
                Assert.Equal(new ushort[] { 4, 3, 3 }, new[] { image.Width, image.HeightOrigin, image.HeightFocus });
                var sound = Common.ExtractSoundWaveProcessorDiagnosisDescription(rawPools[1]);
                Assert.Equal(new uint[] { 0, 1000 }, new[] { sound.TimeDomainValueMin, sound.TimeDomainValueMax });
                Assert.Equal(4, sound.TimeWindowSize);
                var touch = Common.ExtractTouchProcessorDiagnosisDescription(fusionPool);
                // The fusion description carries the layout's 800 x 600, not the 400 x 300 Size
                // argument, and reports one camera for this single image component.
                Assert.Equal(new ushort[] { 800, 600 }, new[] { touch.Width, touch.Height });
                Assert.Equal(1, touch.CameraCount);
            }
        }

        [Fact]
        public void RawDataProcessorProcessReportsTouchAndDiagnosis()
        {
            // Raw diagnosis is keyed by component index. Each handler copies its dictionary so the
            // asserts after Process read managed copies rather than the instance handed to the
            // callback.
            var raw = new Dictionary<byte, IDictionary<uint, byte[]>>();
            IDictionary<uint, byte[]> fusion = null;
            Touch[] touches = null;
            byte[] fusionPool;
            byte[][] rawPools;
            using (var processor = CreateRawDataProcessor(out fusionPool, out rawPools,
                (index, data) => raw[index] = new Dictionary<uint, byte[]>(data),
                data => fusion = new Dictionary<uint, byte[]>(data)))
            {
                processor.onReceiveTouch += t => touches = t;
                // Brightest pixel at column 2, row 1; samples 100, 700, 300, 400 span 600 of 1000.
                var frame = new byte[] { 0, 0, 0, 0, 0, 0, 200, 0, 0, 0, 0, 0 };
                // The samples decode to 100, 700, 300 and 400, a spread of 700 - 100 = 600 over
                // the 0..1000 range, which is the 0.6 power checked below.
                processor.Process(new byte[][] { frame, new byte[] { 100, 0, 0xBC, 0x02, 0x2C, 0x01, 0x90, 0x01 } });

                Assert.Equal(frame, raw[0][NativeSimulator.DIAGNOSIS_TAG_RAW_SOURCE]);
                // The image component's raw result for this frame is the single byte 1.
                Assert.Equal(new byte[] { 1 }, raw[0][NativeSimulator.DIAGNOSIS_TAG_RAW_RESULT]);
                Assert.Equal(0.6f, BitConverter.ToSingle(raw[1][NativeSimulator.DIAGNOSIS_TAG_RAW_SOUNDWAVE_POWER], 0));
                Assert.Equal(RawDataProcessor.SoundWavePattern.Knuckle, RawDataProcessor.ExtraTouchProcessorDiagnosisSoundWavePattern(fusion[NativeSimulator.DIAGNOSIS_TAG_FUSION_SOUNDWAVEPATTERN][0]));
                var touch = Assert.Single(touches);
                Assert.Equal(Touch.Type.Knuckle, touch.type);
                // Consistent with one pixel of the 4 x 3 grid scaled to 400 x 300: column 2 × 100
                // = 200, row 1 × 100 = 100, and one cell is 100 x 100.
                Assert.Equal(new uint[] { 200, 100, 100, 100 }, new[] { touch.X, touch.Y, touch.Width, touch.Height });
                // Reports the layout size 800 x 600 rather than the 400 x 300 passed to the
                // constructor.
                Assert.Equal(new Size(800, 600), processor.GetTouchScreenSize());
            }
        }

        [Fact]
        public void ImageProcessorFindsChangeAndKeepsBackground()
        {
            var tags = new List<uint>();
            using (var processor = new ImageProcessor(4, 3, null, data => tags.AddRange(data.Keys)))
            {
                byte[] result;
                processor.Process(new byte[] { 0, 0, 0, 0, 0, 50, 0, 0, 0, 0, 0, 0 }, out result);
                // After one frame containing a single nonzero pixel, the result is { 1, 0, 1, 0 };
                // the second frame adds a pixel and gives { 2, 0, 2, 0 }.
                Assert.Equal(new byte[] { 1, 0, 1, 0 }, result);
                var last = new byte[] { 0, 0, 0, 0, 0, 50, 0, 0, 0, 0, 90, 0 };
                processor.Process(last, out result);
                Assert.Equal(new byte[] { 2, 0, 2, 0 }, result);
                // Tags 0, 1, 2 and 4 are reported once per Process call, so they appear twice in
                // the same order.
                Assert.Equal(new uint[] { 0, 1, 2, 4, 0, 1, 2, 4 }, tags);
                // After two frames the background equals the most recent one.
                Assert.Equal(last, processor.GetBackground());
            }
        }

        [Fact]
        public void TouchProcessorReportsPoint()
        {
            var processor = new TouchProcessor(new Size(400, 300), null, new[] { new TouchProcessor.CameraParameter() });
            Point?[] points = null;
            processor.onReceive += p => points = p;
            processor.Process(new byte[][] { new byte[] { 0, 0, 255, 0, 0, 0, 0, 0 } });
            // A 255 at index 2 of one camera's 8-byte buffer maps to (100, 300) on the 400 x 300
            // screen.
            Assert.Equal(new Point?[] { new Point(100, 300) }, points);
            Assert.Equal(new Size(400, 300), processor.GetTouchScreenSize());
            processor.Dispose();
        }

        [Fact]
        public void AllZeroFrameGivesNullSlot()
        {
            byte[] fusionPool;
            byte[][] rawPools;
            var components = new RawDataProcessor.ComponentParameter[] { new RawDataProcessor.ImageParameter() { Width = 2, Height = 2 } };
            using (var raw = new RawDataProcessor(new Size(400, 300), null, components, out fusionPool, out rawPools))
            {
                Touch[] touches = null;
                raw.onReceiveTouch += t => touches = t;
                raw.Process(new byte[][] { new byte[4] });
                // An all-zero frame still raises the event, with a null slot for the image
                // component instead of an empty array.
                Assert.Equal(new Touch[] { null }, touches);
            }
            var processor = new TouchProcessor(new Size(400, 300), null, new[] { new TouchProcessor.CameraParameter(), new TouchProcessor.CameraParameter() });
            Point?[] points = null;
            processor.onReceive += p => points = p;
            processor.Process(new byte[][] { new byte[] { 0, 9 }, new byte[3] });
            // Buffers of different lengths are accepted: { 0, 9 } gives (200, 10), and the
            // all-zero second buffer gives a null point.
            Assert.Equal(new Point?[] { new Point(200, 10), null }, points);
            processor.Dispose();
        }

        [Fact]
        public void WrongInputsThrow()
        {
            // Each description reader rejects a buffer of the wrong size, including an empty one,
            // with ArgumentException.
            Assert.Throws<ArgumentException>(() => Common.ExtractImageProcessor2DiagnosisDescription(new byte[5]));
            Assert.Throws<ArgumentException>(() => Common.ExtractSoundWaveProcessorDiagnosisDescription(new byte[25]));
            Assert.Throws<ArgumentException>(() => Common.ExtractTouchProcessorDiagnosisDescription(new byte[0]));
            byte[] fusionPool;
            byte[][] rawPools;
            // The unknown component kind fails construction before any pool is handed back.
            Assert.Throws<ArgumentOutOfRangeException>(() => new RawDataProcessor(new Size(1, 1), null,
                new RawDataProcessor.ComponentParameter[] { new UnknownParameter() }, out fusionPool, out rawPools));
        }
    }
}
