/*
 * Bridges managed callers to native functions reached through NativeSimulator, and loads entry
 * points from native libraries. RawDataProcessor and TouchProcessor each turn byte arrays and an
 * output size into native parameter blocks, create a native handle, and register a callback that
 * converts native touch records into Touch objects or nullable points and raises an event. Callers
 * then pass frames to Process and finally call Dispose to delete the handle. Temporary unmanaged
 * buffers live for one native call only, held either in a DisposableCollection or in a list freed
 * in a finally block. NativeLibraryLoader fills static delegate fields marked with
 * UnmanagedDllAttribute by looking up symbols in a library opened through LoadLibrary or dlopen.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace Simulator.Net
{
    public partial class RawDataProcessor : IDisposable
    {
        /// <summary>
        /// Static lookup from the native sound-wave pattern bytes to the managed enum, built once
        /// by createSoundWavePatternMap and read by ExtraTouchProcessorDiagnosisSoundWavePattern.
        /// </summary>
        private static Dictionary<byte, SoundWavePattern> soundWavePatternMap = createSoundWavePatternMap();

        public enum SoundWavePattern
        {
            None,
            UnknownObject,
            Knuckle
        }

        /// <summary>
        /// Settings for one image component; TypeInvoker passes both byte arrays as native buffers
        /// and Width and Height as plain values to the native image component factory.
        /// </summary>
        public class ImageParameter : ComponentParameter
        {
            public byte[] CalibratingParamter;
            public UInt16 Width;
            public UInt16 Height;
            public byte[] ImageProcessorParameter;
        }

        /// <summary>
        /// Settings for one sound-wave component; the four scalar fields go to the native
        /// sound-wave factory unchanged, and the byte array is passed as a native buffer.
        /// </summary>
        public class SoundWaveParameter : ComponentParameter
        {
            public byte BytesPerSample;
            public UInt16 SamplesPerFrame;
            public UInt32 MinValue;
            public UInt32 MaxValue;
            public byte[] SoundWaveProcessorParameter;
        }

        public delegate void FusionDiagnosisHandler(IDictionary<uint, byte[]> data);
        /// <summary>
        /// Receives diagnosis elements for one component, with index equal to that component's
        /// position in the constructor's componentParameters array.
        /// </summary>
        public delegate void RawDiagnosisHandler(byte index, IDictionary<uint, byte[]> data);

        /// <summary>
        /// Holding the callback in a field keeps the delegate reachable for as long as this object
        /// lives, so native code can still call it after the constructor returns.
        /// </summary>
        private readonly NativeSimulator.SendTouchDataHandler onReceiveTouchDataHandler;
        /// <summary>
        /// One native diagnosis delegate per component, in the order of componentParameters;
        /// Process picks entry i for frame i.
        /// </summary>
        private readonly NativeSimulator.DiagnosisHandler[] rawDiagnosis;
        private readonly NativeSimulator.DiagnosisHandler fusionDiagnosis;
        private readonly IntPtr handle;

        /// <summary>
        /// Raised once per native callback with an array of length count, in which untouched slots
        /// are null.
        /// </summary>
        public event Action<Touch[]> onReceiveTouch;

        /// <summary>
        /// Builds every native argument inside one DisposableCollection, creates the handle,
        /// registers the touch callback, and reports the initial contents of each diagnosis pool
        /// through the out arrays before the collection is disposed.
        /// </summary>
        public RawDataProcessor(Size output, byte[] touchScreenLayout, ComponentParameter[] componentParameters, out byte[] fusionDiagnosisDataPool, out byte[][] rawDiagnosisDataPoolArray, RawDiagnosisHandler rawDiagnosis = null, FusionDiagnosisHandler fusionDiagnosis = null)
        {
            // Everything added to dc is disposed when the constructor leaves this block, whether
            // it returns or throws, so these buffers exist only for the duration of the creation
            // call.
            using (var dc = new Galdetix.Helpers.DisposableCollection())
            {
                var touchScreenParameter = new NativeSimulator.TouchScreenParameter();
                touchScreenParameter.data = new NativeSimulator.TypelessArray();
                // A null layout is sent as a zero-length array with a null pointer rather than as
                // a buffer.
                if (touchScreenLayout == null)
                {
                    touchScreenParameter.data.length = 0;
                    touchScreenParameter.data.ptr = IntPtr.Zero;
                }
                else
                {
                    var tmp = dc.Add(new Galdetix.Helpers.SmartPtr(touchScreenLayout));
                    touchScreenParameter.data.length = (uint)tmp.Size;
                    touchScreenParameter.data.ptr = tmp.Ptr;
                }
                var componentParameterList = new List<NativeSimulator.ComponentParameterAndDiagnosisDataPool>();
                var rawDiagnosisList = new List<NativeSimulator.DiagnosisHandler>();
                var diagnosisDataPoolList = new List<DiagnosisDataPool>();
                // componentParameters must not be null; each entry yields one native parameter,
                // one diagnosis pool and one diagnosis delegate, all at the same index.
                foreach (var p in componentParameters)
                {
                    var parameter = new NativeSimulator.ComponentParameterAndDiagnosisDataPool();
                    parameter.componentParameter = TypeInvoker.CreateNativeComponentParameter(p, dc);
                    // Each component gets its own pool, tracked in diagnosisDataPoolList so that
                    // its dump lands at the same index in rawDiagnosisDataPoolArray.
                    var pool = dc.Add(new DiagnosisDataPool(256));
                    parameter.diagnosis = pool.GetDataPool();
                    diagnosisDataPoolList.Add(pool);
                    componentParameterList.Add(parameter);
                    // Declared inside the loop, so each lambda captures its own value: the first
                    // component reports 0, the second 1, and so on.
                    var index = (byte)rawDiagnosisList.Count;
                    var d = new NativeSimulator.DiagnosisHandler(
                        (IntPtr destination, NativeSimulator.DiagnosisDataElement[] elements, uint nElements) =>
                        {
                            // Inside the lambda rawDiagnosis is the constructor's managed handler
                            // parameter, not the field of native delegates; when no handler is
                            // given, the callback does nothing.
                            if (rawDiagnosis != null)
                            {
                                var referencedElements = new ReferencedDataElements(elements);
                                rawDiagnosis(index, referencedElements);
                            }
                        });
                    rawDiagnosisList.Add(d);
                }
                // The output range runs from zero to the given size; for example, Size(1920, 1080)
                // gives X 0..1920 and Y 0..1080.
                var outputParameter = new NativeSimulator.SimulatorPlatformParameter();
                outputParameter.outputRange = new NativeSimulator.SimulatorPlatformParameter.OutputRange();
                outputParameter.outputRange.minX = 0;
                outputParameter.outputRange.maxX = output.Width;
                outputParameter.outputRange.minY = 0;
                outputParameter.outputRange.maxY = output.Height;
                onReceiveTouchDataHandler = new NativeSimulator.SendTouchDataHandler(onReceiveNative);
                this.rawDiagnosis = rawDiagnosisList.ToArray();
                this.fusionDiagnosis = new NativeSimulator.DiagnosisHandler(
                    (IntPtr destination, NativeSimulator.DiagnosisDataElement[] elements, uint nElements) =>
                    {
                        // As with the raw handlers, this refers to the managed handler parameter,
                        // and a null handler makes the callback a no-op.
                        if (fusionDiagnosis != null)
                        {
                            var referencedElements = new ReferencedDataElements(elements);
                            fusionDiagnosis(referencedElements);
                        }
                    });
                var fusionDataPool = dc.Add(new DiagnosisDataPool(256));

                // The component count is cast to byte, so it equals the array length only for up
                // to 255 components.
                handle = NativeSimulator.RawDataProcessorCreate(touchScreenParameter, (byte)componentParameterList.Count, componentParameterList.ToArray(), outputParameter, IntPtr.Zero, fusionDataPool.GetDataPool());
                // The touch callback is registered only after the handle exists, because
                // registration needs that handle.
                NativeSimulator.SimulatorRawDataProcessorSetSendTouchDataCallback(handle, onReceiveTouchDataHandler);

                // The pools are dumped here, inside the using block, because they are disposed
                // once the block ends.
                fusionDiagnosisDataPool = fusionDataPool.Dump();
                var l = new List<byte[]>();
                foreach(var p in diagnosisDataPoolList)
                {
                    l.Add(p.Dump());
                }
                rawDiagnosisDataPoolArray = l.ToArray();
            }
        }

        /// <summary>
        /// Frames are matched to components by position: data[i] uses rawDiagnosis[i], so data may
        /// hold at most as many entries as there were components, or indexing throws
        /// IndexOutOfRangeException.
        /// </summary>
        public void Process(byte[][] data)
        {
            using(var dc = new Galdetix.Helpers.DisposableCollection())
            {
                // The elements are structs, so the assignments below fill the array slots in
                // place.
                var camera = new NativeSimulator.TypelessArrayAndDiagnosisHandler[data.Length];
                for (int i = 0; i < data.Length; i++)
                {
                    // Each frame buffer is added to dc and disposed when Process returns, after
                    // the native call has finished.
                    var tmp = dc.Add(new Galdetix.Helpers.SmartPtr(data[i]));
                    camera[i].data.length = (uint)tmp.Size;
                    camera[i].data.ptr = tmp.Ptr;
                    camera[i].diagnosis.handler = this.rawDiagnosis[i];
                    camera[i].diagnosis.destination = IntPtr.Zero;
                }
                // The fusion delegate is sent with every call and reaches the managed fusion
                // handler captured in the constructor.
                var fusion = new NativeSimulator.NativeDiagnosisHandler();
                fusion.handler = fusionDiagnosis;
                fusion.destination = IntPtr.Zero;
                NativeSimulator.RawDataProcessorProcess(handle, (byte)camera.Length, camera, fusion);
            }
        }

        public Size GetTouchScreenSize()
        {
            uint x, y;
            // The native width and height are unsigned and are cast to int for Size.
            NativeSimulator.SimulatorRawDataProcessorGetTouchScreenSize(handle, out x, out y);
            return new Size((int)x, (int)y);
        }

        /// <summary>
        /// Converts count native records into Touch objects while keeping positions: with three
        /// records where only the second is untouched, the result is [Touch, null, Touch].
        /// </summary>
        private void onReceiveNative(IntPtr destination, byte count, NativeSimulator.Touch[] touch)
        {
            var res = new Touch[count];
            for (int i = 0; i < count; i++)
            {
                if (touch[i].isTouched == 0)
                {
                    res[i] = null;
                }
                else
                {
                    res[i] = new Touch(touch[i].type, touch[i].x, touch[i].y, touch[i].width, touch[i].height);
                }
            }
            // With no subscriber the converted array is discarded.
            if (onReceiveTouch != null)
            {
                onReceiveTouch(res);
            }
        }

        #region IDisposable Support
        /// <summary>
        /// Makes deletion happen once even if Dispose is called repeatedly.
        /// </summary>
        private bool disposedValue = false;

        /// <summary>
        /// The native handle is deleted on both explicit disposal and finalization, guarded
        /// against a zero handle.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (handle != IntPtr.Zero)
                {
                    NativeSimulator.RawDataProcessorDelete(handle);
                }
                disposedValue = true;
            }
        }

        ~RawDataProcessor()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            // Once the handle has been deleted, the finalizer is no longer needed.
            GC.SuppressFinalize(this);
        }
        #endregion

        #region Helper
        /// <summary>
        /// Chooses a native factory for a ComponentParameter by its runtime type; each factory
        /// registers the buffers and native objects it creates with the caller's
        /// DisposableCollection.
        /// </summary>
        private class TypeInvoker
        {
            /// <summary>
            /// Signature shared by the factories: it converts one parameter and adds whatever it
            /// allocates to dc.
            /// </summary>
            private delegate NativeSimulator.RawDataProcessorComponentParameter CreateNativeComponentParameterInvoker(ComponentParameter parameter, Galdetix.Helpers.DisposableCollection dc);

            /// <summary>
            /// Owns one native component parameter pointer and deletes it once, either on Dispose
            /// or, if Dispose never ran, from the finalizer.
            /// </summary>
            private class SimulatorRawDataProcessorComponentParameterPtr : IDisposable
            {
                public readonly IntPtr Ptr;

                public SimulatorRawDataProcessorComponentParameterPtr(IntPtr ptr)
                {
                    Ptr = ptr;
                }

                #region IDisposable Support
                private bool disposedValue = false;

                protected virtual void Dispose(bool disposing)
                {
                    // After an explicit Dispose the flag is set, so a later finalizer run does
                    // nothing instead of deleting the pointer a second time.
                    if (!disposedValue)
                    {
                        NativeSimulator.SimulatorRawDataProcessorComponentParameterDelete(Ptr);
                        disposedValue = true;
                    }
                }

                ~SimulatorRawDataProcessorComponentParameterPtr()
                {
                    Dispose(false);
                }

                public void Dispose()
                {
                    Dispose(true);
                }
                #endregion
            }

            private readonly CreateNativeComponentParameterInvoker createNativeComponentParameter;

            private TypeInvoker(CreateNativeComponentParameterInvoker createNativeComponentParameter)
            {
                this.createNativeComponentParameter = createNativeComponentParameter;
            }

            /// <summary>
            /// Maps each supported parameter class to its factory; the ImageParameter and
            /// SoundWaveParameter entries both return a native parameter whose value is a pointer
            /// owned by dc.
            /// </summary>
            private static Dictionary<Type, TypeInvoker> createTable()
            {
                return new Dictionary<Type, TypeInvoker>
                {
                    {
                        typeof(ImageParameter),
                        new TypeInvoker(
                            (ComponentParameter parameter, Galdetix.Helpers.DisposableCollection dc) =>
                            {
                                var p = (ImageParameter)parameter;
                                // Both byte arrays become native buffers whose Ptr and Size fill
                                // TypelessArray values; dc keeps them until the caller's
                                // collection is disposed.
                                var cp = dc.Add(new Galdetix.Helpers.SmartPtr(p.CalibratingParamter));
                                var calibratingParameter = new NativeSimulator.TypelessArray(){ ptr = cp.Ptr, length = (uint)cp.Size };
                                var ip = dc.Add(new Galdetix.Helpers.SmartPtr(p.ImageProcessorParameter));
                                var imageProcessorParameter = new NativeSimulator.TypelessArray(){ ptr = ip.Ptr, length = (uint)ip.Size };

                                // The native component object is wrapped in
                                // SimulatorRawDataProcessorComponentParameterPtr and added to dc,
                                // so only the raw pointer leaves this factory, and the object is
                                // deleted when dc is disposed.
                                return new NativeSimulator.RawDataProcessorComponentParameter()
                                {
                                    type = NativeSimulator.SimulatorRawDataProcessorComponentType.Image,
                                    value = dc.Add(new SimulatorRawDataProcessorComponentParameterPtr(
                                        NativeSimulator.SimulatorRawDataProcessorComponentParameterCreateImage(
                                            calibratingParameter, p.Width, p.Height, imageProcessorParameter
                                        )
                                    )).Ptr
                                };
                            }
                        )
                    },
                    {
                        typeof(SoundWaveParameter),
                        new TypeInvoker(
                            (ComponentParameter parameter, Galdetix.Helpers.DisposableCollection dc) =>
                            {
                                var p = (SoundWaveParameter)parameter;
                                // Only the processor byte array needs a native buffer; the sample
                                // format and value bounds are passed by value.
                                var pp = dc.Add(new Galdetix.Helpers.SmartPtr(p.SoundWaveProcessorParameter));
                                var soundWaveProcessorParameter = new NativeSimulator.TypelessArray(){ ptr = pp.Ptr, length = (uint)pp.Size };
                                return new NativeSimulator.RawDataProcessorComponentParameter()
                                {
                                    type = NativeSimulator.SimulatorRawDataProcessorComponentType.SoundWave,
                                    value = dc.Add (new SimulatorRawDataProcessorComponentParameterPtr(
                                        NativeSimulator.SimulatorRawDataProcessorComponentParameterCreateSoundWave(
                                            p.BytesPerSample, p.SamplesPerFrame, p.MinValue, p.MaxValue, soundWaveProcessorParameter
                                        )
                                    )).Ptr
                                };
                            }
                        )

                    }
                };
            }
            /// <summary>
            /// Built once when TypeInvoker is first used.
            /// </summary>
            private static Dictionary<Type, TypeInvoker> invoker = createTable();

            /// <summary>
            /// parameter must not be null, since its runtime type is read for the lookup.
            /// </summary>
            public static NativeSimulator.RawDataProcessorComponentParameter CreateNativeComponentParameter(ComponentParameter parameter, Galdetix.Helpers.DisposableCollection dc)
            {
                foreach (var p in invoker)
                {
                    // IsAssignableFrom also matches subclasses of a key type, so a class derived
                    // from ImageParameter uses the image factory.
                    if (p.Key.IsAssignableFrom(parameter.GetType()))
                    {
                        return p.Value.createNativeComponentParameter(parameter, dc);
                    }
                }
                // A parameter of any other type ends up here, and the exception leaves the
                // RawDataProcessor constructor after dc has disposed what was already added.
                throw new ArgumentOutOfRangeException();
            }
        }
        #endregion

        #region For Test
        /// <summary>
        /// Splits a dumped byte buffer into consecutive native structs; a null source gives null
        /// rather than an empty array.
        /// </summary>
        public static NativeSimulator.TouchProcessorDiagnosisCameraLines[] ExtractTouchProcessorDiagnosisCameraLinesArray(byte[] source)
        {
            if (source == null)
            {
                return null;
            }
            int size = System.Runtime.InteropServices.Marshal.SizeOf(typeof(NativeSimulator.TouchProcessorDiagnosisCameraLines));
            // Integer division drops a trailing partial struct: with a 16-byte struct, 40 bytes
            // give two elements and the last 8 bytes are ignored.
            int length = source.Length / size;
            var res = new NativeSimulator.TouchProcessorDiagnosisCameraLines[length];
            for (int i = 0; i < length; i++)
            {
                // The SmartPtr built from source, the byte offset size * i and size supplies the
                // pointer from which PtrToStructure reads element i, and it is released after each
                // element.
                using (var ptr = new Galdetix.Helpers.SmartPtr(source, size * i, size))
                {
                    res[i] = (NativeSimulator.TouchProcessorDiagnosisCameraLines)System.Runtime.InteropServices.Marshal.PtrToStructure(ptr.Ptr, typeof(NativeSimulator.TouchProcessorDiagnosisCameraLines));
                }
            }
            return res;
        }

        private static Dictionary<byte, SoundWavePattern> createSoundWavePatternMap()
        {
            return new Dictionary<byte, SoundWavePattern>
            {
                { NativeSimulator.TouchProcessorSoundWavePattern.None, SoundWavePattern.None },
                { NativeSimulator.TouchProcessorSoundWavePattern.UnknownObject, SoundWavePattern.UnknownObject },
                { NativeSimulator.TouchProcessorSoundWavePattern.Knuckle, SoundWavePattern.Knuckle }
            };
        }
        /// <summary>
        /// Converts a native pattern byte through soundWavePatternMap.
        /// </summary>
        public static SoundWavePattern ExtraTouchProcessorDiagnosisSoundWavePattern(byte source)
        {
            SoundWavePattern res;
            if (soundWavePatternMap.TryGetValue(source, out res))
            {
                return res;
            }
            else
            {
                // An unmapped byte gives -1 cast to the enum, which is none of its named members,
                // so callers can tell it apart from None.
                return (SoundWavePattern)(-1);
            }
        }
        #endregion
    }
}

namespace Simulator.Net
{
    /// <summary>
    /// Immutable managed copy of one touched native record, holding its kind, position and size.
    /// </summary>
    public class Touch
    {
        public enum Type
        {
            Unknown,
            Eraser,
            Chalk,
            Knuckle
        }

        public readonly Type type;
        public readonly UInt32 X;
        public readonly UInt32 Y;
        public readonly UInt32 Width;
        public readonly UInt32 Height;

        private static Dictionary<byte, Type> createTypeMap()
        {
            return new Dictionary<byte, Type>
            {
                { NativeSimulator.TouchType.Unknown, Type.Unknown },
                { NativeSimulator.TouchType.Eraser, Type.Eraser },
                { NativeSimulator.TouchType.Chalk, Type.Chalk },
                { NativeSimulator.TouchType.Knuckle, Type.Knuckle }
            };
        }

        private static readonly Dictionary<byte, Type> typeMap = createTypeMap();

        /// <summary>
        /// Unlike the sound-wave lookup, an unmapped byte falls back to Unknown rather than to a
        /// value outside the enum.
        /// </summary>
        private static Type Convert(byte key)
        {
            Type res;
            if (!typeMap.TryGetValue(key, out res))
            {
                res = Type.Unknown;
            }
            return res;
        }

        public Touch(byte type, UInt32 x, UInt32 y, UInt32 width, UInt32 height)
        {
            this.type = Convert(type);
            this.X = x;
            this.Y = y;
            this.Width = width;
            this.Height = height;
        }
    }
}

namespace Simulator.Net
{
    /// <summary>
    /// Native touch processor that reports only positions; unlike RawDataProcessor it uses
    /// AllocHGlobal buffers freed in finally blocks and takes no diagnosis handlers.
    /// </summary>
    public class TouchProcessor
    {
        /// <summary>
        /// Per-camera input; only the calibration bytes are passed to native code.
        /// </summary>
        public class CameraParameter
        {
            public byte[] CalibratingParamter;
        }

        private readonly IntPtr handle;
        /// <summary>
        /// Kept in a field so the delegate handed to native code stays reachable while this object
        /// lives.
        /// </summary>
        private readonly NativeSimulator.SendTouchDataHandler onReceiveHandler;

        /// <summary>
        /// Receives one nullable point per native record, with null where nothing is touched.
        /// </summary>
        public event Action<Point?[]> onReceive;

        /// <summary>
        /// Copies the calibration arrays and the layout into unmanaged memory, creates the handle,
        /// registers the callback, and frees every copy before returning.
        /// </summary>
        public TouchProcessor(Size output, byte[] touchScreenLayout, CameraParameter[] cameraParameters)
        {
            // Every allocation is recorded here, and the finally block frees them all whether
            // creation succeeds or throws.
            var releases = new List<IntPtr>();
            try
            {
                var outputParameter = new NativeSimulator.SimulatorPlatformParameter();
                outputParameter.outputRange = new NativeSimulator.SimulatorPlatformParameter.OutputRange();
                outputParameter.outputRange.minX = 0;
                outputParameter.outputRange.maxX = output.Width;
                outputParameter.outputRange.minY = 0;
                outputParameter.outputRange.maxY = output.Height;

                var cameraParameterArray = new List<NativeSimulator.TypelessArray>();
                foreach (var c in cameraParameters)
                {
                    var p = new NativeSimulator.TypelessArray();
                    // A camera without calibration bytes is sent as a zero-length array with a
                    // null pointer.
                    if (c.CalibratingParamter == null)
                    {
                        p.length = 0;
                        p.ptr = IntPtr.Zero;
                    }
                    else
                    {
                        p.length = (uint)c.CalibratingParamter.Length;
                        p.ptr = System.Runtime.InteropServices.Marshal.AllocHGlobal(c.CalibratingParamter.Length);
                        // Recorded before copying, so the buffer is still freed if the copy
                        // throws.
                        releases.Add(p.ptr);
                        System.Runtime.InteropServices.Marshal.Copy(c.CalibratingParamter, 0, p.ptr, c.CalibratingParamter.Length);
                    }
                    cameraParameterArray.Add(p);
                }

                onReceiveHandler = new NativeSimulator.SendTouchDataHandler(onReceiveNative);

                var tsParameter = new NativeSimulator.TouchScreenParameter();
                tsParameter.data = new NativeSimulator.TypelessArray();
                if (touchScreenLayout == null)
                {
                    tsParameter.data.length = 0;
                    tsParameter.data.ptr = IntPtr.Zero;
                }
                else
                {
                    tsParameter.data.length = (uint)touchScreenLayout.Length;
                    tsParameter.data.ptr = System.Runtime.InteropServices.Marshal.AllocHGlobal(touchScreenLayout.Length);
                    // Recorded before the copy for the same reason as the calibration buffers.
                    releases.Add(tsParameter.data.ptr);
                    System.Runtime.InteropServices.Marshal.Copy(touchScreenLayout, 0, tsParameter.data.ptr, touchScreenLayout.Length);
                }
                // The camera count is cast to byte, so it matches the array only for up to 255
                // cameras.
                handle = NativeSimulator.TouchProcessorCreate(tsParameter, (byte)cameraParameters.Length, cameraParameterArray.ToArray(), outputParameter, IntPtr.Zero);
                // The callback can be registered only once the handle exists.
                NativeSimulator.SimulatorTouchProcessorSetSendTouchDataCallback(handle, onReceiveHandler);
            }
            finally
            {
                foreach (var p in releases)
                {
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(p);
                }
            }
        }

        /// <summary>
        /// Copies each source into unmanaged memory for a single native call and frees all copies
        /// afterwards; a null entry throws, and the copies made before it are still freed.
        /// </summary>
        public void Process(byte[][] sources)
        {
            var srcArray = new List<NativeSimulator.TypelessArray>();
            var releases = new List<IntPtr>();
            try
            {
                foreach (var s in sources)
                {
                    var ptr = System.Runtime.InteropServices.Marshal.AllocHGlobal(s.Length);
                    releases.Add(ptr);
                    System.Runtime.InteropServices.Marshal.Copy(s, 0, ptr, s.Length);
                    srcArray.Add(new NativeSimulator.TypelessArray()
                    {
                        ptr = ptr,
                        length = (uint)s.Length
                    });
                }
                // Every buffer must stay valid until this call returns, which is why the frees run
                // in finally only after it.
                NativeSimulator.TouchProcessorProcess(handle, (byte)srcArray.Count, srcArray.ToArray());
            }
            finally
            {
                foreach (var ptr in releases)
                {
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(ptr);
                }
            }
        }

        public Size GetTouchScreenSize()
        {
            uint x, y;
            NativeSimulator.SimulatorTouchProcessorGetTouchScreenSize(handle, out x, out y);
            return new Size((int)x, (int)y);
        }

        /// <summary>
        /// Keeps only x and y from each touched record, cast from unsigned to int; width, height
        /// and kind are dropped.
        /// </summary>
        private void onReceiveNative(IntPtr destination, byte count, NativeSimulator.Touch[] touchData)
        {
            var result = new Point?[count];
            for (var i = 0; i < count; i++)
            {
                if (touchData[i].isTouched == 0)
                {
                    result[i] = null;
                }
                else
                {
                    result[i] = new Point((int)touchData[i].x, (int)touchData[i].y);
                }
            }
            if (onReceive != null)
            {
                onReceive(result);
            }
        }


        #region IDisposable Support
        private bool disposedValue = false;

        /// <summary>
        /// As in RawDataProcessor, the handle is deleted on both explicit disposal and
        /// finalization, guarded against a zero handle.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // Guards repeated Dispose calls so the handle is deleted only once.
            if (!disposedValue)
            {
                if (handle != IntPtr.Zero)
                {
                    NativeSimulator.TouchProcessorDelete(handle);
                }
                disposedValue = true;
            }
        }

        ~TouchProcessor()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
        }
        #endregion
    }
}

namespace Galdetix.Helpers
{
    /// <summary>
    /// Collects IDisposable objects during one operation and disposes them together, in the order
    /// they were added, when the collection is disposed.
    /// </summary>
    public class DisposableCollection : IDisposable
    {
        private readonly List<IDisposable> content;
        private bool isDisposed;
        private readonly IntPtr value = IntPtr.Zero;

        public DisposableCollection()
        {
            this.content = new List<IDisposable>();
        }

        /// <summary>
        /// Returns its argument unchanged so allocation and registration fit in one expression, as
        /// in var p = dc.Add(new SmartPtr(bytes)).
        /// </summary>
        public T Add<T>(T item) where T : IDisposable
        {
            content.Add(item);
            return item;
        }

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// The finalizer runs the same disposal loop, in case Dispose was never called.
        /// </summary>
        ~DisposableCollection()
        {
            Dispose(false);
        }

        private void Dispose(bool disposing)
        {
            if (isDisposed) return;
            // Set before the loop, so a second call returns at once, even one made from inside an
            // item's Dispose.
            isDisposed = true;

            // Null entries are skipped; an item that throws stops the loop, and the items after it
            // stay undisposed.
            foreach (var d in content)
            {
                if (d != null)
                {
                    d.Dispose();
                }
            }
            // Clearing drops the references, so the disposed items can be collected.
            content.Clear();

            if (value != IntPtr.Zero)
            {
                System.Runtime.InteropServices.Marshal.FreeHGlobal(value);
            }
        }
    }
}

namespace Galdetix.Helpers
{
    /// <summary>
    /// Binds static delegate fields of a type to functions exported by a native library, choosing a
    /// loader by operating system.
    /// </summary>
    public static class NativeLibraryLoader
    {
        /// <summary>
        /// Common operations of the Windows and Unix loaders; GetSymbol returns null when nothing
        /// is loaded or the symbol is missing.
        /// </summary>
        private interface DynamicLibraryLoader
        {
            bool Load(string libName);
            void Free();
            Delegate GetSymbol(string symbolName, Type t);
        }

        public static void Assign(Type t, string libName)
        {
            DynamicLibraryLoader loader = GetLoader();
            // On platforms other than Windows NT and Unix no loader exists, and Assign returns
            // without touching any field.
            if (loader == null)
            {
                return;
            }
            AssignFromLibrary(t, libName, loader);
        }

        /// <summary>
        /// Loads the library, then assigns each qualifying static delegate field a function
        /// pointer; if any step throws, every field set during this call is reset to null, the
        /// library is freed, and the exception is rethrown.
        /// </summary>
        private static void AssignFromLibrary(Type t, string libName, DynamicLibraryLoader dll)
        {
            List<System.Reflection.FieldInfo> successAssignedFields = new List<System.Reflection.FieldInfo>();

            // A library that cannot be found under any candidate path raises DllNotFoundException
            // before any field changes.
            if (!dll.Load(libName))
            {
                throw new DllNotFoundException();
            }

            try
            {
                // GetFields without binding flags returns public fields only, and the check below
                // keeps just the static ones of delegate type.
                foreach (var field in t.GetFields())
                {
                    if (field.IsStatic && typeof(Delegate).IsAssignableFrom(field.FieldType))
                    {
                        object[] attrs = field.GetCustomAttributes(typeof(UnmanagedDllAttribute), true);
                        // A field must carry exactly one UnmanagedDll attribute to be bound; other
                        // delegate fields are left alone.
                        if (attrs == null || attrs.Length != 1)
                        {
                            continue;
                        }
                        string entryPoint = ((UnmanagedDllAttribute)attrs[0]).EntryPoint;
                        // An empty or null EntryPoint means the field's own name is the symbol
                        // name.
                        if (String.IsNullOrEmpty(entryPoint))
                        {
                            entryPoint = field.Name;
                        }
                        object[] funcAttrs = field.FieldType.GetCustomAttributes(typeof(System.Runtime.InteropServices.UnmanagedFunctionPointerAttribute), true);
                        // More than one UnmanagedFunctionPointer attribute on the delegate type
                        // makes the field be skipped.
                        if (funcAttrs != null && funcAttrs.Length > 1)
                        {
                            continue;
                        }
                        System.Runtime.InteropServices.UnmanagedFunctionPointerAttribute funcAttr = (funcAttrs != null && funcAttrs.Length > 0) ? (System.Runtime.InteropServices.UnmanagedFunctionPointerAttribute)funcAttrs[0] : null;
                        // Fields that already hold a delegate keep it, so calling Assign again
                        // fills only the fields still null.
                        if (field.GetValue(null) != null)
                        {
                            continue;
                        }
                        Delegate value = dll.GetSymbol(entryPoint, field.FieldType);
                        // When the exact name is missing, a suffixed name is tried: for entry
                        // point "Open", Ansi looks up "OpenA" and Unicode looks up "OpenW".
                        if (value == null)
                        {
                            System.Runtime.InteropServices.CharSet charSet = System.Runtime.InteropServices.CharSet.Auto;
                            // With no attribute, CharSet.Auto, or an undefined value, the choice
                            // follows the system's default character size: 1 byte selects Ansi and
                            // 2 bytes select Unicode.
                            if (funcAttr == null || funcAttr.CharSet == System.Runtime.InteropServices.CharSet.Auto || !Enum.IsDefined(typeof(System.Runtime.InteropServices.CharSet), funcAttr.CharSet))
                            {
                                int sz = System.Runtime.InteropServices.Marshal.SystemDefaultCharSize;
                                if (sz == 1)
                                {
                                    charSet = System.Runtime.InteropServices.CharSet.Ansi;
                                }
                                else if (sz == 2)
                                {
                                    charSet = System.Runtime.InteropServices.CharSet.Unicode;
                                }
                            }
                            else
                            {
                                charSet = funcAttr.CharSet;
                            }
                            // If the character set is still Auto, or is None, neither case matches
                            // and value stays null.
                            switch (charSet)
                            {
                                case System.Runtime.InteropServices.CharSet.Ansi:
                                    value = dll.GetSymbol(String.Format("{0}A", entryPoint), field.FieldType);
                                    break;

                                case System.Runtime.InteropServices.CharSet.Unicode:
                                    value = dll.GetSymbol(String.Format("{0}W", entryPoint), field.FieldType);
                                    break;
                            }
                            // A symbol missing under all tried names makes the whole assignment
                            // fail and roll back.
                            if (value == null)
                            {
                                throw new EntryPointNotFoundException();
                            }
                        }
                        field.SetValue(null, value);
                        successAssignedFields.Add(field);
                    }
                }
                // A library that bound no field is freed; otherwise it stays loaded so that the
                // assigned delegates keep working.
                if (successAssignedFields.Count == 0)
                {
                    dll.Free();
                }
            }
            catch
            {
                // Only fields assigned during this call are reset; fields that held delegates
                // beforehand stay as they were.
                foreach (var field in successAssignedFields)
                {
                    field.SetValue(null, null);
                }
                dll.Free();
                throw;
            }
        }

        /// <summary>
        /// Selects a loader from Environment.OSVersion.Platform; a null result makes Assign do
        /// nothing.
        /// </summary>
        private static DynamicLibraryLoader GetLoader()
        {
            switch (Environment.OSVersion.Platform)
            {
                case PlatformID.Win32NT:
                    return new WindowsDllLoader();

                case PlatformID.Unix:
                    return new UnixSharedLibraryLoader();

                default:
                    return null;
            }
        }

        /// <summary>
        /// Opens a library with LoadLibrary, trying the given name, a folder named after the
        /// processor architecture, and the calling assembly's directory.
        /// </summary>
        private class WindowsDllLoader : DynamicLibraryLoader
        {
            /// <summary>
            /// Read from the PROCESSOR_ARCHITECTURE variable of the current process and used as a
            /// subfolder name when the first load fails.
            /// </summary>
            private static readonly string Architecture = GetArchitecture();

            [System.Runtime.InteropServices.DllImport("kernel32.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
            private static extern IntPtr LoadLibrary(string path);

            [System.Runtime.InteropServices.DllImport("kernel32.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
            private static extern IntPtr FreeLibrary(IntPtr library);

            [System.Runtime.InteropServices.DllImport("kernel32.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
            private static extern IntPtr GetProcAddress(IntPtr library, string funcName);

            /// <summary>
            /// Null means no library is loaded; a value is the handle from the successful
            /// LoadLibrary call.
            /// </summary>
            private IntPtr? handle;

            /// <summary>
            /// Returns false for a null name or when no candidate path loads, which
            /// AssignFromLibrary turns into DllNotFoundException.
            /// </summary>
            public bool Load(string libName)
            {
                if (libName == null)
                {
                    return false;
                }
                string fileName;
                // The extension check ignores case, so "Foo.DLL" is used as given, while "foo"
                // becomes "foo.dll".
                if (libName.ToLower().EndsWith(".dll"))
                {
                    fileName = libName;
                }
                else
                {
                    fileName = String.Format("{0}.dll", libName);
                }
                if (!LoadFile(fileName))
                {
                    // Only the file name is kept, so "lib\foo.dll" with architecture AMD64 is
                    // retried as "AMD64\foo.dll".
                    string archFile = System.IO.Path.Combine(Architecture, System.IO.Path.GetFileName(fileName));
                    if (!LoadFile(archFile))
                    {
                        return false;
                    }
                }
                return true;
            }

            /// <summary>
            /// Clears the handle after freeing, so a second call does nothing.
            /// </summary>
            public void Free()
            {
                if (handle != null)
                {
                    FreeLibrary(handle.Value);
                    handle = null;
                }
            }

            /// <summary>
            /// Returns null both before a successful Load and for a missing symbol, which lets
            /// AssignFromLibrary try the suffixed names.
            /// </summary>
            public Delegate GetSymbol(string symbolName, Type t)
            {
                if (handle == null)
                {
                    return null;
                }
                IntPtr entryPoint = GetProcAddress(handle.Value, symbolName);
                if (entryPoint == IntPtr.Zero)
                {
                    return null;
                }
                return System.Runtime.InteropServices.Marshal.GetDelegateForFunctionPointer(entryPoint, t);
            }

            private static string GetArchitecture()
            {
                return Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE", EnvironmentVariableTarget.Process);
            }

            /// <summary>
            /// Tries the name as given first, then the same relative name under the calling
            /// assembly's directory; only success stores the handle.
            /// </summary>
            private bool LoadFile(string fileName)
            {
                IntPtr ptr = LoadLibrary(fileName);
                if (ptr == IntPtr.Zero)
                {
                    ptr = LoadLibrary(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetCallingAssembly().Location), fileName));
                    if (ptr == IntPtr.Zero)
                    {
                        return false;
                    }
                }
                handle = ptr;
                return true;
            }
        }

        /// <summary>
        /// Opens a library with dlopen, trying lib-prefixed .so names, an architecture-named
        /// folder, and the calling assembly's directory.
        /// </summary>
        private class UnixSharedLibraryLoader : DynamicLibraryLoader
        {
            /// <summary>
            /// Values of the dlopen mode flags; only Lazy is passed by this loader.
            /// </summary>
            private class Rtld
            {
                internal const int Lazy = 1;            /* Lazy function call binding.  */
                internal const int Now = 2;             /* Immediate function call binding.  */
                internal const int BindingMask = 3;	/* Mask of binding time.  */
                internal const int Noload = 4;          /* Do not load the object.  */
                internal const int Deepbind = 8;	    /* Use deepbind.  */
            }

            /// <summary>
            /// Obtained once by running uname -i and used as a subfolder name when the first load
            /// fails.
            /// </summary>
            private static readonly string Architecture = GetArchitecture();

            [System.Runtime.InteropServices.DllImport("libdl.so.2")]
            private static extern IntPtr dlopen(string fileName, int mode);

            [System.Runtime.InteropServices.DllImport("libdl.so.2")]
            private static extern IntPtr dlsym(IntPtr handle, string name);

            [System.Runtime.InteropServices.DllImport("libdl.so.2")]
            private static extern void dlclose(IntPtr handle);

            /// <summary>
            /// Null until dlopen succeeds, and reset to null by Free.
            /// </summary>
            private IntPtr? handle;

            public bool Load(string libName)
            {
                if (libName == null)
                {
                    return false;
                }
                string fileName = libName;
                // A name without .so gets the lib prefix and .so suffix, as shared libraries are
                // usually named, and keeps its directory; for example "dir/foo" becomes
                // "dir/libfoo.so".
                if (!libName.EndsWith(".so"))
                {
                    fileName = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(libName), String.Format("lib{0}.so", System.IO.Path.GetFileName(libName)));
                }
                // As on Windows, the retry keeps only the file name and places it under the
                // architecture folder.
                if (!LoadFile(fileName))
                {
                    string archFile = System.IO.Path.Combine(Architecture, System.IO.Path.GetFileName(fileName));
                    if (!LoadFile(archFile))
                    {
                        return false;
                    }
                }
                return true;
            }

            /// <summary>
            /// Clears the handle after dlclose, so a second call does nothing.
            /// </summary>
            public void Free()
            {
                if (handle != null)
                {
                    dlclose(handle.Value);
                    handle = null;
                }
            }

            /// <summary>
            /// Returns null before a successful Load or when dlsym finds no symbol, which
            /// AssignFromLibrary treats as a reason to try the suffixed names.
            /// </summary>
            public Delegate GetSymbol(string symbolName, Type t)
            {
                if (handle == null)
                {
                    return null;
                }
                IntPtr entryPoint = dlsym(handle.Value, symbolName);
                if (entryPoint == IntPtr.Zero)
                {
                    return null;
                }
                return System.Runtime.InteropServices.Marshal.GetDelegateForFunctionPointer(entryPoint, t);
            }

            /// <summary>
            /// Starts uname -i without a shell and returns the first line of its standard output,
            /// which is null if the command prints nothing.
            /// </summary>
            private static string GetArchitecture()
            {
                using System.Diagnostics.Process process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                    "uname",
                    "-i")
                {
                    UseShellExecute = false,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                });
                // The output is read only after the process has exited.
                process.WaitForExit();
                return process.StandardOutput.ReadLine();
            }

            /// <summary>
            /// Lazy binding resolves function symbols on first call, not when the library opens; a
            /// failed direct open is retried under the calling assembly's directory.
            /// </summary>
            private bool LoadFile(string fileName)
            {
                IntPtr ptr = dlopen(fileName, Rtld.Lazy);
                if (ptr == IntPtr.Zero)
                {
                    ptr = dlopen(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetCallingAssembly().Location), fileName), Rtld.Lazy);
                    if (ptr == IntPtr.Zero)
                    {
                        return false;
                    }
                }
                handle = ptr;
                return true;
            }
        }
    }
}

namespace Galdetix.Helpers
{
    /// <summary>
    /// Marks a static delegate field for NativeLibraryLoader; the loader binds only fields carrying
    /// exactly one of these.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class UnmanagedDllAttribute : Attribute
    {
        public string EntryPoint;

        public UnmanagedDllAttribute()
        {
            // The empty default makes the loader use the field name as the symbol name.
            EntryPoint = String.Empty;
        }
    }
}
