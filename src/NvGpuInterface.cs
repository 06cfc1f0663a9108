/*
 * Wraps a native GPU library, reached through Module1, as static helpers. Initialize starts the
 * library once and caches the enumerated physical GPU handles. Callers fetch those handles and
 * pass them back to the query and illumination methods. Each native call counts as successful only
 * when its status is zero, and failures become 0, -1 or false. The Variation methods scale a
 * utilization, temperature or clock reading by 20 into an intensity, and the illumination methods
 * route an attribute to one of two getters or setters; the only instance members release COM
 * through CoUninitialize.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace NvGpuInterface
{
    public partial class Exports : IDisposable
    {
        /// <summary>
        /// Null until Initialize succeeds, so GetPhysicalGpuHandles returns null before then.
        /// </summary>
        private static List<IntPtr> listGpu;
        private void UninitializeCom()
        {
            Module1.CoUninitialize();
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public static bool Initialize()
        {
            // The initDone guard starts the library and enumerates GPUs once. A nonzero status
            // leaves initDone false, so a later call tries again.
            if (!initDone)
            {
                int nvStatus = Module1.NvAPI_Initialize();

                if (nvStatus == 0)
                {
                    listGpu = EnumeratePhysicalGpuHandles();
                    initDone = true;
                }
            }
            return initDone;
        }

        public static uint GetGpuUtilizationVariation(IntPtr gpuHandle)
        {
            uint utilization;
            uint intensity;
            utilization = GetGpuUtilization(gpuHandle);
            // For example, utilization 45 yields 900. A failed query already reports 0, which
            // stays 0.
            if (utilization != 0)
                intensity = utilization * 20;
            else
                intensity = 0;
            return intensity;
        }

        public static uint GetGpuTemperatureVariation(IntPtr gpuHandle)
        {
            uint temperature = 0;
            float tempPercent;
            uint currentThresholdValue = 0;
            int thresholdType = 0;
            // If the query fails, this returns 0. If it succeeds but the threshold is 0, the raw
            // temperature is returned unscaled.
            if (GetGpuTemperature(gpuHandle, ref temperature, ref thresholdType, ref currentThresholdValue))
            {
                if (currentThresholdValue != 0)
                {
                    // For example, a temperature of 60 against a threshold of 80 gives 75 percent,
                    // returned as 1500.
                    tempPercent = ((float)temperature / currentThresholdValue) * 100;
                    if (tempPercent != 0)
                        temperature = (uint)(tempPercent * 20);
                }
            }
            return temperature;
        }

        public static uint GetGpuClockVariation(IntPtr gpuHandle)
        {
            float clockPercent;
            uint intensity = 0;
            uint clockValue = 0, minClock = 0, currentClock = 0;
            if (GetGpuClock(gpuHandle, ref clockValue, ref minClock, ref currentClock))
            {
                if (minClock != 0)
                {
                    // The current clock as a percentage of minClock: 1500 over 1000 gives 150
                    // percent and an intensity of 3000. A failed query or a zero minClock returns
                    // 0.
                    clockPercent = ((float)currentClock / minClock) * 100;
                    if (clockPercent != 0)
                        intensity = (uint)(clockPercent * 20);
                }
            }
            return intensity;
        }

        public static int GetIlluminationLevel(IntPtr gpuHandle, _NV_GPU_ILLUMINATION_ATTRIB attrib)
        {
            // Stays -1 for any attribute other than the two handled below, the same value the
            // getters return when the native call fails.
            int illuminationLevel = -1;

            if (attrib == _NV_GPU_ILLUMINATION_ATTRIB.NV_GPU_ILLUMINATION_ATTRIB_0)
            {
                illuminationLevel = GetGpuIlluminationLevel(gpuHandle);
            }
            else if (attrib == _NV_GPU_ILLUMINATION_ATTRIB.NV_GPU_ILLUMINATION_ATTRIB_1)
            {
                illuminationLevel = GetSliIlluminationLevel(gpuHandle);
            }

            return illuminationLevel;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public static bool SetIlluminationLevel(IntPtr gpuHandle, uint brightnessLevel, _NV_GPU_ILLUMINATION_ATTRIB attrib)
        {
            // Attributes that are not handled below report false without calling a native setter.
            bool status = false;

            if (attrib == _NV_GPU_ILLUMINATION_ATTRIB.NV_GPU_ILLUMINATION_ATTRIB_0)
            {
                status = SetGpuIlluminationLevel(gpuHandle, brightnessLevel);
            }
            else if (attrib == _NV_GPU_ILLUMINATION_ATTRIB.NV_GPU_ILLUMINATION_ATTRIB_1)
            {
                status = SetSliIlluminationLevel(gpuHandle, brightnessLevel);
            }

            return status;
        }

        public static int CheckSliIlluminationApi(IntPtr gpuHandle)
        {
            // Picks a target that differs from the current SLI level, so a successful write shows
            // on read-back. Returns 0 only if the set succeeds and the read-back matches, and -1
            // otherwise.
            int brightnessLevel = 0x37;
            if (GetSliIlluminationLevel(gpuHandle) == 0x37)
                brightnessLevel = 0x63;

            if (SetSliIlluminationLevel(gpuHandle, (uint)brightnessLevel) && (GetSliIlluminationLevel(gpuHandle) == brightnessLevel))
                return 0;
            else
                return -1;
        }

        public static int QueryIlluminationSupport(IntPtr gpuHandle, _NV_GPU_ILLUMINATION_ATTRIB attrib)
        {
            // Maps the result to 1 or 0, so a failed query counts as unsupported.
            return IsIlluminationSupported(gpuHandle, attrib) ? 1 : 0;
        }

        public static List<IntPtr> GetPhysicalGpuHandles()
        {
            return listGpu;
        }

        public static string GetVisualizerVersion()
        {
            string strversion = ".",strResult;
            // Concatenating the integers with the string yields "1.0.2".
            strResult = 1 + strversion + 0 + strversion + 2;
            return strResult;
        }

        private static bool initDone = false;
        private static readonly List<uint> gpuIds = new List<uint>();

        /// <summary>
        /// Releases COM only when disposing is true. A false argument does nothing.
        /// </summary>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                Module1.CoUninitialize();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private static List<IntPtr> EnumeratePhysicalGpuHandles()
        {
            // A fixed buffer of 64 slots. The native call writes the handle count, and GetRange
            // trims the list to that many entries.
            IntPtr[] handles = new IntPtr[64];
            uint count = 0;
            Module1.NvAPI_EnumPhysicalGPUs(handles, ref count);
            return new List<IntPtr>(handles).GetRange(0, (int)count);
        }

        private static uint GetGpuUtilization(IntPtr gpuHandle)
        {
            uint utilization = 0;
            // Reports 0 on a nonzero status, so a failed query looks the same as a reading of 0.
            return Module1.NvAPI_GPU_GetUtilization(gpuHandle, ref utilization) == 0 ? utilization : 0;
        }

        private static bool GetGpuTemperature(IntPtr gpuHandle, ref uint temperature, ref int thresholdType, ref uint currentThresholdValue)
        {
            return Module1.NvAPI_GPU_GetThermalSettings(gpuHandle, ref temperature, ref thresholdType, ref currentThresholdValue) == 0;
        }

        private static bool GetGpuClock(IntPtr gpuHandle, ref uint clockValue, ref uint minClock, ref uint currentClock)
        {
            return Module1.NvAPI_GPU_GetClock(gpuHandle, ref clockValue, ref minClock, ref currentClock) == 0;
        }

        private static int GetGpuIlluminationLevel(IntPtr gpuHandle)
        {
            uint level = 0;
            // Returns the level as an int, or -1 on failure. Attribute 0 is used here and
            // attribute 1 in GetSliIlluminationLevel.
            return Module1.NvAPI_GPU_GetIllumination(gpuHandle, _NV_GPU_ILLUMINATION_ATTRIB.NV_GPU_ILLUMINATION_ATTRIB_0, ref level) == 0 ? (int)level : -1;
        }

        private static int GetSliIlluminationLevel(IntPtr gpuHandle)
        {
            uint level = 0;
            return Module1.NvAPI_GPU_GetIllumination(gpuHandle, _NV_GPU_ILLUMINATION_ATTRIB.NV_GPU_ILLUMINATION_ATTRIB_1, ref level) == 0 ? (int)level : -1;
        }

        private static bool SetGpuIlluminationLevel(IntPtr gpuHandle, uint brightnessLevel)
        {
            return Module1.NvAPI_GPU_SetIllumination(gpuHandle, _NV_GPU_ILLUMINATION_ATTRIB.NV_GPU_ILLUMINATION_ATTRIB_0, brightnessLevel) == 0;
        }

        private static bool SetSliIlluminationLevel(IntPtr gpuHandle, uint brightnessLevel)
        {
            return Module1.NvAPI_GPU_SetIllumination(gpuHandle, _NV_GPU_ILLUMINATION_ATTRIB.NV_GPU_ILLUMINATION_ATTRIB_1, brightnessLevel) == 0;
        }

        private static bool IsIlluminationSupported(IntPtr gpuHandle, _NV_GPU_ILLUMINATION_ATTRIB attrib)
        {
            uint supported = 0;
            // Illumination counts as supported only when the call succeeds and reports a nonzero
            // flag.
            return Module1.NvAPI_GPU_QueryIlluminationSupport(gpuHandle, attrib, ref supported) == 0 && supported != 0;
        }
    }
}
