/*
 * Drives each processor in the library once and prints what comes back. It reads the native build
 * string, then builds a RawDataProcessor from one image component and one sound-wave component. It
 * decodes the diagnosis pools the constructor hands back and processes one frame pair. It then
 * runs a standalone ImageProcessor over two frames and a TouchProcessor over two camera buffers.
 * Diagnosis and touch results arrive through handlers and events registered before each Process
 * call and are printed as they fire.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Simulator.Net;

namespace Simulator.Net.Example
{
    /// <summary>
    /// Drives each part of the library once with small inputs made here and prints what comes back.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Formats bytes as dash-separated hex pairs in brackets, e.g. { 1, 171 } gives "[01-AB]".
        /// A null array prints as the word null, so an absent value still shows up.
        /// </summary>
        private static string Hex(byte[] bytes)
        {
            return bytes == null ? "null" : "[" + BitConverter.ToString(bytes) + "]";
        }

        /// <summary>
        /// Prints each tag and its hex value as "tag=[..]", separated by spaces, in the
        /// dictionary's enumeration order; an empty dictionary gives an empty string.
        /// </summary>
        private static string Tags(IDictionary<uint, byte[]> data)
        {
            var parts = new List<string>();
            foreach (var pair in data)
            {
                parts.Add(pair.Key + "=" + Hex(pair.Value));
            }
            return string.Join(" ", parts);
        }

        public static void Main()
        {
            Console.WriteLine("Build string: " + Common.NativeBuildString);

            // Touch-screen layout 800 x 600 (two little-endian uint16), output range 400 x 300.
            var layout = new byte[] { 0x20, 0x03, 0x58, 0x02 };
            // rawPools and the raw diagnosis index are read below by the same positions as this
            // array: 0 for the image, 1 for the sound wave.
            var components = new RawDataProcessor.ComponentParameter[]
            {
                new RawDataProcessor.ImageParameter() { Width = 4, Height = 3 },
                new RawDataProcessor.SoundWaveParameter() { BytesPerSample = 2, SamplesPerFrame = 4, MinValue = 0, MaxValue = 1000 }
            };
            byte[] fusionPool;
            byte[][] rawPools;
            // The first lambda handles raw diagnosis and receives the component index; the second
            // handles fusion diagnosis. Both print from inside Process, while the pools are filled
            // by the constructor and decoded before any frame is sent.
            using (var raw = new RawDataProcessor(new Size(400, 300), layout, components, out fusionPool, out rawPools,
                (index, data) => Console.WriteLine("  raw diagnosis [" + index + "]: " + Tags(data)),
                data => Console.WriteLine("  fusion diagnosis: " + Tags(data))))
            {
                // rawPools[0] belongs to the ImageParameter, so it is decoded with the image
                // description reader.
                var image = Common.ExtractImageProcessor2DiagnosisDescription(rawPools[0]);
                Console.WriteLine("RawDataProcessor image description: Width={0} HeightOrigin={1} HeightFocus={2}", image.Width, image.HeightOrigin, image.HeightFocus);
                var sound = Common.ExtractSoundWaveProcessorDiagnosisDescription(rawPools[1]);
                Console.WriteLine("RawDataProcessor sound-wave description: TimeDomain={0}..{1} FrequenceDomain={2}..{3} TimeWindow={4} FrequenceWindow={5} FrequenceSource={6}..{7}",
                    sound.TimeDomainValueMin, sound.TimeDomainValueMax, sound.FrequenceDomainValueMin, sound.FrequenceDomainValueMax,
                    sound.TimeWindowSize, sound.FrequenceWindowSize, sound.FrequenceSourceFrom, sound.FrequenceSourceTo);
                var touch = Common.ExtractTouchProcessorDiagnosisDescription(fusionPool);
                Console.WriteLine("RawDataProcessor fusion description: Width={0} Height={1} CameraCount={2}", touch.Width, touch.Height, touch.CameraCount);

                // Subscribed before Process so the touches from that call are printed; a null
                // entry in the array is printed as "none".
                raw.onReceiveTouch += touches =>
                {
                    foreach (var t in touches)
                    {
                        Console.WriteLine(t == null ? "  touch: none" : string.Format("  touch: {0} at ({1}, {2}) size {3} x {4}", t.type, t.X, t.Y, t.Width, t.Height));
                    }
                };
                // Brightest pixel at column 2, row 1; samples 100, 700, 300, 400 span 600 of 1000.
                var frame = new byte[] { 0, 0, 0, 0, 0, 0, 200, 0, 0, 0, 0, 0 };
                // Eight bytes hold four two-byte little-endian samples, for example 0xBC, 0x02
                // gives 700.
                var samples = new byte[] { 100, 0, 0xBC, 0x02, 0x2C, 0x01, 0x90, 0x01 };
                Console.WriteLine("RawDataProcessor.Process:");
                // One buffer per component, in component order: the 12-byte frame is 4 x 3 pixels
                // and index 6 is row 1, column 2.
                raw.Process(new byte[][] { frame, samples });
                Console.WriteLine("RawDataProcessor touch-screen size: " + raw.GetTouchScreenSize());
            }

            // A 4 x 3 processor with a null second argument; its diagnosis handler prints once per
            // Process call.
            using (var imageProcessor = new ImageProcessor(4, 3, null, data => Console.WriteLine("  diagnosis: " + Tags(data))))
            {
                byte[] result;
                Console.WriteLine("ImageProcessor.Process, frame 1:");
                imageProcessor.Process(new byte[] { 0, 0, 0, 0, 0, 50, 0, 0, 0, 0, 0, 0 }, out result);
                Console.WriteLine("  result: " + Hex(result));
                Console.WriteLine("ImageProcessor.Process, frame 2:");
                // Same as frame 1 plus a value of 90 at index 10, which is row 2, column 2.
                imageProcessor.Process(new byte[] { 0, 0, 0, 0, 0, 50, 0, 0, 0, 0, 90, 0 }, out result);
                Console.WriteLine("  result: " + Hex(result));
                // Read after both frames so the printed background reflects the second one.
                Console.WriteLine("ImageProcessor background: " + Hex(imageProcessor.GetBackground()));
            }

            // Two default camera parameters, so Process below passes two buffers, one per camera.
            var touchProcessor = new TouchProcessor(new Size(400, 300), null,
                new[] { new TouchProcessor.CameraParameter(), new TouchProcessor.CameraParameter() });
            touchProcessor.onReceive += points =>
            {
                foreach (var p in points)
                {
                    Console.WriteLine("  point: " + (p.HasValue ? p.Value.ToString() : "none"));
                }
            };
            Console.WriteLine("TouchProcessor.Process:");
            // The first camera's buffer has 255 at index 2; the second camera's buffer is all
            // zero.
            touchProcessor.Process(new byte[][] { new byte[] { 0, 0, 255, 0, 0, 0, 0, 0 }, new byte[8] });
            Console.WriteLine("TouchProcessor touch-screen size: " + touchProcessor.GetTouchScreenSize());
            // Disposed explicitly because this processor is not inside a using block.
            touchProcessor.Dispose();
        }
    }
}
