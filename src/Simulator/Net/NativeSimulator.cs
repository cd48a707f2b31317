/*
 * Declares the interop surface of the native Simulator library: packed structs that mirror its
 * data layouts, StdCall delegate types for its exports, diagnosis tag numbers, and static readonly
 * invoker fields tagged with UnmanagedDll entry-point names. No invoker field is assigned in this
 * class's C# code. Instead the static constructor passes the type and the library name to
 * NativeLibraryLoader.Assign. A static constructor runs before any static member is first used, so
 * every wrapper that touches an invoker triggers that binding first. Common, DiagnosisDataPool and
 * ImageProcessor build these structs and call through the fields.
 */
using Galdetix.Helpers;
using System;
using System.Runtime.InteropServices;

namespace Simulator.Net
{
    public static class NativeSimulator
    {
        #region Touch
        /// <summary>
        /// The marshaller sizes the touch array from parameter 1, the count byte, so count must
        /// equal the number of Touch records at the pointer.
        /// </summary>
        public delegate void SendTouchDataHandler(IntPtr destination, byte count, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] Touch[] touch);

        /// <summary>
        /// Pack = 1 removes padding, so one Touch is 1 + 1 + 4 x 4 = 18 bytes. The native side must
        /// use the same packed layout for arrays of it to line up.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct Touch
        {
            public byte isTouched;
            public byte type;
            public uint x, y, width, height;

        }

        /// <summary>
        /// These are byte codes for Touch.type, declared as readonly fields rather than constants,
        /// so they cannot be used as switch case labels.
        /// </summary>
        public static class TouchType
        {
            public static readonly byte Unknown = 0, Eraser = 1, Chalk = 2, Knuckle = 3;
        }

        public static class TouchProcessorSoundWavePattern
        {
            public static byte None = 0;
            public static byte UnknownObject = 1;
            public static byte Knuckle = 2;
        }

        #endregion

        #region RawDataProcessor
        // raw

        /*
         * Diagnosis tags for image raw data processor:
         * 
         * Key - byte[]       - description
         * 0x00000000 - Gray  - source
         * 0x00000001 - Gray  - background
         * 0x00000002 - Gray  - delta
         * 0x00000003 - Float - horizon line
         * 0x00000004 - Byte  - result
         * 0x00000005 - Float - chart0
         * 0x00000006 - Float - chart1
         */

        /*
         * Diagnosis tags for soundwave:
         * 
         * Key - byte[]                 - description
         * 0x00000007 - unsigned short  - pattern
         * 0x00000008 - Float           - power
         * 0x00000009 - Float           - magnitude by frequence: background
         * 0x0000000A - Float           - magnitude by frequence: foreground
         * 0x0000000B - Float           - source of transformed
         * 0x0000000C - Float           - weighted magnitude(BG)
         * 0x0000000D - Float           - weighted magnitude(FG)
         * 0x0000000E - unsigned byte   - isSkeletonChecked
         * 0x0000000F - unsigned byte   - isFillingChecked
         * 0x00000010 - unsigned byte   - isPowerIncreasing
         * 0x00000011 - unsigned byte   - isSaturationOccurred
         * 0x00000012 - unsigned byte   - isKnuckleClick
         * 0x00000013 - unsigned byte   - overload
         */

        public const uint DIAGNOSIS_TAG_RAW_SOURCE = 0x00000000;
        public const uint DIAGNOSIS_TAG_RAW_BACKGROUND = 0x00000001;
        public const uint DIAGNOSIS_TAG_RAW_DELTA = 0x00000002;
        /// <summary>
        /// Values found under these tags must be decoded by the element type in the table above.
        /// For example, a 40-byte horizon entry holds 10 floats.
        /// </summary>
        public const uint DIAGNOSIS_TAG_RAW_HORIZON = 0x00000003;
        public const uint DIAGNOSIS_TAG_RAW_RESULT = 0x00000004;
        public const uint DIAGNOSIS_TAG_RAW_CHART0 = 0x00000005;
        public const uint DIAGNOSIS_TAG_RAW_CHART1 = 0x00000006;
        public const uint DIAGNOSIS_TAG_RAW_SOUNDWAVE_PATTERN = 0x00000007;
        public const uint DIAGNOSIS_TAG_RAW_SOUNDWAVE_POWER = 0x00000008;
        public const uint DIAGNOSIS_TAG_RAW_SOUNDWAVE_MAGNITUDE_BY_FREQUENCE_BG = 0x00000009;
        public const uint DIAGNOSIS_TAG_RAW_SOUNDWAVE_MAGNITUDE_BY_FREQUENCE_FG = 0x0000000A;
        public const uint DIAGNOSIS_TAG_RAW_SOUNDWAVE_TRANSFORM_SOURCE = 0x0000000B;
        /// <summary>
        /// Obsolete makes any use of 0x0C or 0x0D produce a compiler warning, while the values stay
        /// defined so those tags can still be recognized.
        /// </summary>
        [Obsolete]
        public const uint DIAGNOSIS_TAG_RAW_SOUNDWAVE_WEIGHTED_MAGNITUDE_BG = 0x0000000C;
        [Obsolete]
        public const uint DIAGNOSIS_TAG_RAW_SOUNDWAVE_WEIGHTED_MAGNITUDE_FG = 0x0000000D;
        public const uint DIAGNOSIS_TAG_RAW_SOUNDWAVE_IS_SKELETON_CHECKED = 0x0000000E;
        public const uint DIAGNOSIS_TAG_RAW_SOUNDWAVE_IS_FILLING_CHECKED = 0x0000000F;
        public const uint DIAGNOSIS_TAG_RAW_SOUNDWAVE_IS_POWER_INCREASING = 0x00000010;
        public const uint DIAGNOSIS_TAG_RAW_SOUNDWAVE_IS_SATURATION_OCCURRED = 0x00000011;
        public const uint DIAGNOSIS_TAG_RAW_SOUNDWAVE_IS_KNUCKLE_CLICK = 0x00000012;
        public const uint DIAGNOSIS_TAG_RAW_SOUNDWAVE_IS_OVERLOADED = 0x00000013;

        /*
         * Diagnosis tags for post fusion:
         * 
         * Key - byte[]                    - description
         * 0x00000000 - float              - radians
         * 0x00000001 - unsigned short     - soundwave pattern
         */

        public const uint DIAGNOSIS_TAG_FUSION_RADIANS = 0x00000000;
        /// <summary>
        /// Tags 0 and 1 repeat the numbers of DIAGNOSIS_TAG_RAW_SOURCE and
        /// DIAGNOSIS_TAG_RAW_BACKGROUND. A tag's meaning therefore depends on whether it arrived
        /// through a component's handler or pool or through the fusion one.
        /// </summary>
        public const uint DIAGNOSIS_TAG_FUSION_SOUNDWAVEPATTERN = 0x00000001;

        /// <summary>
        /// Both setters take a SendTouchDataHandler that native code may call later. The managed
        /// delegate passed in must stay referenced for as long as that can happen, since a
        /// collected delegate leaves native code holding a dangling function pointer.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void SimulatorTouchProcessorSetSendTouchDataCallbackInvoker(IntPtr instance, SendTouchDataHandler sendTouchData);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void SimulatorRawDataProcessorSetSendTouchDataCallbackInvoker(IntPtr instance, SendTouchDataHandler sendTouchData);

        /// <summary>
        /// Backed by uint, so the type field of RawDataProcessorComponentParameter is 4 bytes wide
        /// in the packed layout.
        /// </summary>
        public enum SimulatorRawDataProcessorComponentType : uint
        {
            Image = 0x0001,
            SoundWave = 0x0002
        }

        /// <summary>
        /// type is followed directly by the pointer with no padding, giving 4 + 8 = 12 bytes in a
        /// 64-bit process and 8 bytes in a 32-bit one.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct RawDataProcessorComponentParameter
        {
            public SimulatorRawDataProcessorComponentType type;
            public IntPtr value;
        }

        /// <summary>
        /// One diagnosis entry: a tag from the constants above and a TypelessArray pointing at its
        /// bytes. ReferencedDataElements copies those bytes on every read.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct DiagnosisDataElement
        {
            public uint tag;
            public TypelessArray data;
        }

        /// <summary>
        /// The marshaller builds the elements array from parameter 2, nElements, so the array a
        /// managed handler receives already has nElements entries.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void DiagnosisHandler(IntPtr destination,
            [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] DiagnosisDataElement[] elements, uint nElements);

        /// <summary>
        /// Pairs a callback with an opaque destination pointer; ImageProcessor passes IntPtr.Zero
        /// here. As a struct field, the delegate is marshalled as a function pointer that stays
        /// valid only while the delegate object is reachable.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct NativeDiagnosisHandler
        {
            public DiagnosisHandler handler;
            public IntPtr destination;
        }

        /// <summary>
        /// One input for RawDataProcessorProcess: the data bytes together with the handler that
        /// receives diagnosis for that input.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct TypelessArrayAndDiagnosisHandler
        {
            public TypelessArray data;
            public NativeDiagnosisHandler diagnosis;
        }

        /// <summary>
        /// Native view of a managed DiagnosisDataPool. dataPtr and dataCapacity describe the
        /// buffer, and pLength points at the separate uint from which DiagnosisDataPool.Dump later
        /// reads the used length.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct DiagnosisDataPool
        {
            public IntPtr dataPtr;
            public uint dataCapacity;
            public IntPtr pLength;
        }

        /// <summary>
        /// OutputRange is nested and embedded by value, so this struct is exactly four ints, 16
        /// bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct SimulatorPlatformParameter
        {
            public OutputRange outputRange;
            public struct OutputRange
            {
                public int minX;
                public int maxX;
                public int minY;
                public int maxY;
            }
        }

        /// <summary>
        /// The image and sound-wave creators return an opaque IntPtr, the same type as
        /// RawDataProcessorComponentParameter.value, and the Delete invoker takes such a pointer
        /// back.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate IntPtr SimulatorRawDataProcessorComponentParameterCreateImageInvoker(TypelessArray calibrating, ushort width, ushort height, TypelessArray imageProcessorParameter);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate IntPtr SimulatorRawDataProcessorComponentParameterCreateSoundWaveInvoker(byte bytesPerSample, ushort samplesPerFrame, uint minValue, uint maxValue, TypelessArray soundWaveProcessorParameter);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void SimulatorRawDataProcessorComponentParameterDeleteInvoker(IntPtr inst);

        /// <summary>
        /// componentParameter reaches native code as a bare pointer with no element count, so the
        /// count it relies on must come from another argument. The structs are passed by value, so
        /// native code sees copies of them and the pointers inside.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate IntPtr RawDataProcessorCreateInvoker(TouchScreenParameter touchScreenParameter, byte cameraCount,
            ComponentParameterAndDiagnosisDataPool[] componentParameter, SimulatorPlatformParameter simulatorPlatformParameter,
            IntPtr destination, DiagnosisDataPool diagnosisFusion);

        /// <summary>
        /// Links a component's parameter with the pool that collects its diagnosis bytes; a managed
        /// DiagnosisDataPool supplies that pool through GetDataPool.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct ComponentParameterAndDiagnosisDataPool
        {
            public RawDataProcessorComponentParameter componentParameter;
            public DiagnosisDataPool diagnosis;
        }

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void RawDataProcessorDeleteInvoker(IntPtr instance);

        /// <summary>
        /// data also crosses as a bare pointer, so dataCount must describe it. Each element carries
        /// its own diagnosis handler, separate from diagnosisFusion.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void RawDataProcessorProcessInvoker(IntPtr instance, byte dataCount,
                        TypelessArrayAndDiagnosisHandler[] data, NativeDiagnosisHandler diagnosisFusion);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void SimulatorRawDataProcessorGetTouchScreenSizeInvoker(IntPtr instance, out uint width, out uint height);
        #endregion

        /// <summary>
        /// Wraps a single TypelessArray, so touch-screen settings travel as one opaque block of
        /// bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct TouchScreenParameter
        {
            public TypelessArray data;
        }

        #region TouchProcessor

        /// <summary>
        /// calibratingParameter holds one TypelessArray per entry, each pointing at its own bytes.
        /// Like the other array parameters, it crosses as a pointer only.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate IntPtr TouchProcessorCreateInvoker(TouchScreenParameter touchScreenParameter, byte cameraCount,
            TypelessArray[] calibratingParameter, SimulatorPlatformParameter simulatorPlatformParameter,
            IntPtr destination);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void TouchProcessorDeleteInvoker(IntPtr instance);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void TouchProcessorProcessInvoker(IntPtr instance, byte dataCount,
                        TypelessArray[] data);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void SimulatorTouchProcessorGetTouchScreenSizeInvoker(IntPtr instance, out uint width, out uint height);
        #endregion

        /// <summary>
        /// Binds the invoker fields before any static member is used. If NativeLibraryLoader.Assign
        /// throws, the type initializer fails, and every later access to this class throws
        /// TypeInitializationException.
        /// </summary>
        static NativeSimulator()
        {
            NativeLibraryLoader.Assign(typeof(NativeSimulator), "Simulator");
        }

        #region Image Processor 2
        /// <summary>
        /// Two signed 16-bit values, 4 bytes per camera, so Cameras below occupies 8 x 4 = 32
        /// bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct TouchProcessorCameraAttitude
        {
            public short X;
            public short Y;
        }

        /// <summary>
        /// 4 bytes per edge. TouchProcessorDiagnosisLineMeta holds two of these, Min then Max, for
        /// 8 bytes per line.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct TouchProcessorDiagnosisLineEdge
        {
            public short Cos0x4000;
            public short Sin0x4000;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct TouchProcessorDiagnosisLineMeta
        {
            public TouchProcessorDiagnosisLineEdge Min;
            public TouchProcessorDiagnosisLineEdge Max;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct TouchProcessorDiagnosisLine
        {
            public TouchProcessorDiagnosisLineMeta Tip;
        }

        /// <summary>
        /// ByValArray embeds exactly 16 lines inline, 1 + 16 x 8 = 129 bytes. count is a separate
        /// byte and does not change the array's size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct TouchProcessorDiagnosisCameraLines
        {
            public byte count;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public TouchProcessorDiagnosisLine[] Data;
        }

        /// <summary>
        /// 2 + 2 + 1 + 8 x 4 = 37 bytes with no padding. After unmarshalling, Cameras always has 8
        /// slots, whatever CameraCount holds.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct TouchProcessorDiagnosisDescription
        {
            public ushort Width;
            public ushort Height;
            public byte CameraCount;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
            public TouchProcessorCameraAttitude[] Cameras;
        }

        /// <summary>
        /// Three ushorts, 6 bytes, filled in by Common.ExtractImageProcessor2DiagnosisDescription.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct ImageProcessor2DiagnosisDescription
        {
            public ushort Width;
            public ushort HeightOrigin;
            public ushort HeightFocus;
        }

        /// <summary>
        /// Four uints then four ushorts, 16 + 8 = 24 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct SoundWaveProcessorDiagnosisDescription
        {
            public uint TimeDomainValueMin;
            public uint TimeDomainValueMax;
            public uint FrequenceDomainValueMin;
            public uint FrequenceDomainValueMax;
            public ushort TimeWindowSize;
            public ushort FrequenceWindowSize;
            public ushort FrequenceSourceFrom;
            public ushort FrequenceSourceTo;
        }

        /// <summary>
        /// Returns a pointer to a string, which Common reads once into NativeBuildString.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate IntPtr SimulatorGetBuildStringInvoker();

        /// <summary>
        /// These three return a status byte that Common treats as success only when it is zero.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate byte RawDataProccessorExtraTouchProcessorDiagnosisDescriptionInvoker(TypelessArray source,
            out TouchProcessorDiagnosisDescription value);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate byte RawDataProccessorExtraImageProcessor2DiagnosisDescriptionInvoker(TypelessArray source,
            out ImageProcessor2DiagnosisDescription value);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate byte RawDataProccessorExtraSoundWaveProcessorDiagnosisDescriptionInvoker(TypelessArray source,
            out SoundWaveProcessorDiagnosisDescription value);


        /// <summary>
        /// length comes before ptr, so in a 64-bit process the pointer sits unaligned at offset 4
        /// and the struct is 12 bytes. Native code must declare it with the same packing.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct TypelessArray
        {
            public uint length;
            public IntPtr ptr;
        }

        #endregion

        #region Simulator Functions
        /// <summary>
        /// A field's name need not match its export, because the attribute's EntryPoint supplies
        /// the export name, as ImageProcessorProcess below shows.
        /// </summary>
        [UnmanagedDll(EntryPoint = "SimulatorTouchProcessorCreate")]
        public static readonly TouchProcessorCreateInvoker TouchProcessorCreate;

        [UnmanagedDll(EntryPoint = "SimulatorTouchProcessorDelete")]
        public static readonly TouchProcessorDeleteInvoker TouchProcessorDelete;

        [UnmanagedDll(EntryPoint = "SimulatorTouchProcessorProcess")]
        public static readonly TouchProcessorProcessInvoker TouchProcessorProcess;

        [UnmanagedDll(EntryPoint = "SimulatorTouchProcessorGetTouchScreenSize")]
        public static readonly SimulatorTouchProcessorGetTouchScreenSizeInvoker SimulatorTouchProcessorGetTouchScreenSize;

        [UnmanagedDll(EntryPoint = "SimulatorTouchProcessorSetSendTouchDataCallback")]
        public static readonly SimulatorTouchProcessorSetSendTouchDataCallbackInvoker SimulatorTouchProcessorSetSendTouchDataCallback;

        [UnmanagedDll(EntryPoint = "SimulatorRawDataProcessorComponentParameterCreateImage")]
        public static readonly SimulatorRawDataProcessorComponentParameterCreateImageInvoker SimulatorRawDataProcessorComponentParameterCreateImage;

        [UnmanagedDll(EntryPoint = "SimulatorRawDataProcessorComponentParameterCreateSoundWave")]
        public static readonly SimulatorRawDataProcessorComponentParameterCreateSoundWaveInvoker SimulatorRawDataProcessorComponentParameterCreateSoundWave;

        [UnmanagedDll(EntryPoint = "SimulatorRawDataProcessorComponentParameterDelete")]
        public static readonly SimulatorRawDataProcessorComponentParameterDeleteInvoker SimulatorRawDataProcessorComponentParameterDelete;

        [UnmanagedDll(EntryPoint = "SimulatorRawDataProcessorCreate")]
        public static readonly RawDataProcessorCreateInvoker RawDataProcessorCreate;

        [UnmanagedDll(EntryPoint = "SimulatorRawDataProcessorDelete")]
        public static readonly RawDataProcessorDeleteInvoker RawDataProcessorDelete;

        [UnmanagedDll(EntryPoint = "SimulatorRawDataProcessorProcess")]
        public static readonly RawDataProcessorProcessInvoker RawDataProcessorProcess;

        [UnmanagedDll(EntryPoint = "SimulatorRawDataProcessorGetTouchScreenSize")]
        public static readonly SimulatorRawDataProcessorGetTouchScreenSizeInvoker SimulatorRawDataProcessorGetTouchScreenSize;

        [UnmanagedDll(EntryPoint = "SimulatorRawDataProcessorSetSendTouchDataCallback")]
        public static readonly SimulatorRawDataProcessorSetSendTouchDataCallbackInvoker SimulatorRawDataProcessorSetSendTouchDataCallback;

        [UnmanagedDll(EntryPoint = "SimulatorRawDataProccessorExtraTouchProcessorDiagnosisDescription")]
        public static readonly RawDataProccessorExtraTouchProcessorDiagnosisDescriptionInvoker RawDataProccessorExtraTouchProcessorDiagnosisDescription;

        [UnmanagedDll(EntryPoint = "SimulatorRawDataProccessorExtraImageProcessor2DiagnosisDescription")]
        public static readonly RawDataProccessorExtraImageProcessor2DiagnosisDescriptionInvoker RawDataProccessorExtraImageProcessor2DiagnosisDescription;

        [UnmanagedDll(EntryPoint = "SimulatorRawDataProccessorExtraSoundWaveProcessorDiagnosisDescription")]
        public static readonly RawDataProccessorExtraSoundWaveProcessorDiagnosisDescriptionInvoker RawDataProccessorExtraSoundWaveProcessorDiagnosisDescription;

        [UnmanagedDll(EntryPoint = "SimulatorGetBuildString")]
        public static readonly SimulatorGetBuildStringInvoker SimulatorGetBuildString;
        #endregion

        #region Image Processor
        [UnmanagedDll(EntryPoint = "SimulatorImageProcessorCreate")]
        public static readonly ImageProcessorCreateInvoker ImageProcessorCreate;

        [UnmanagedDll(EntryPoint = "SimulatorImageProcessorDelete")]
        public static readonly ImageProcessorDeleteInvoker ImageProcessorDelete;

        /// <summary>
        /// The field is named ImageProcessorProcess but binds the export whose name ends in
        /// Process2, using the ImageProcessorProcessInvoker signature.
        /// </summary>
        [UnmanagedDll(EntryPoint = "SimulatorImageProcessorProcess2")]
        public static readonly ImageProcessorProcessInvoker ImageProcessorProcess;

        [UnmanagedDll(EntryPoint = "SimulatorImageProcessorCommand")]
        public static readonly ImageProcessorCommandInvoker ImageProcessorCommand;
        #endregion

        /// <summary>
        /// Declared after the fields that use them, which C# allows. parameterLength is a ushort,
        /// so a parameter blob can be described as at most 65535 bytes.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate IntPtr ImageProcessorCreateInvoker(ushort width, ushort height, IntPtr pParameter, ushort parameterLength);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void ImageProcessorDeleteInvoker(IntPtr instance);
        /// <summary>
        /// resultCapacity is a byte, so at most 255 result bytes can be offered. ImageProcessor
        /// offers 48 and copies back resultLength bytes.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void ImageProcessorProcessInvoker(IntPtr instance, IntPtr data, IntPtr result, byte resultCapacity, out byte resultLength, NativeDiagnosisHandler diagnosis);

        /// <summary>
        /// outLength is in-out: the caller passes its buffer capacity and reads back the length
        /// written. ImageProcessor treats a return of 0 as failure.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate byte ImageProcessorCommandInvoker(IntPtr instance, byte commandId, IntPtr inPtr, uint inLength, IntPtr outPtr, ref uint outLength);
    }
}
