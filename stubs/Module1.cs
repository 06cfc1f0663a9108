// Stand-in for NVIDIA's NvAPI with its driver and GPUs, and for ole32's CoUninitialize.
// A handle is a board's index in Gpus plus one; status 0 is success.
using System;
using System.Collections.Generic;

namespace NvGpuInterface
{
    /// <summary>
    /// Keeps simulated boards in the static Gpus list and answers each NvAPI-named call from the
    /// board at handle minus one, returning -1 when no board is registered, a light is missing or a
    /// level is above 100.
    /// </summary>
    public enum _NV_GPU_ILLUMINATION_ATTRIB
    {
        NV_GPU_ILLUMINATION_ATTRIB_0, // the logo light
        NV_GPU_ILLUMINATION_ATTRIB_1  // the SLI-bridge light
    }

    public class SimulatedGpu
    {
        public uint Utilization, Temperature, Threshold, Clock, MinClock, CurrentClock;
        public int ThresholdType;
        // The board's lights, with their levels (0 to 100).
        public Dictionary<_NV_GPU_ILLUMINATION_ATTRIB, uint> Illumination = new();
    }

    public static class Module1
    {
        public static readonly List<SimulatedGpu> Gpus = new List<SimulatedGpu>();

        public static int NvAPI_Initialize()
        {
            return Gpus.Count > 0 ? 0 : -1;
        }

        public static int NvAPI_EnumPhysicalGPUs(IntPtr[] handles, ref uint count)
        {
            for (count = 0; count < Gpus.Count; count++)
                handles[count] = new IntPtr(count + 1);
            return 0;
        }

        public static int NvAPI_GPU_GetUtilization(IntPtr handle, ref uint utilization)
        {
            utilization = Gpus[(int)handle - 1].Utilization;
            return 0;
        }

        public static int NvAPI_GPU_GetThermalSettings(IntPtr handle, ref uint temperature, ref int thresholdType, ref uint threshold)
        {
            SimulatedGpu gpu = Gpus[(int)handle - 1];
            temperature = gpu.Temperature;
            thresholdType = gpu.ThresholdType;
            threshold = gpu.Threshold;
            return 0;
        }

        public static int NvAPI_GPU_GetClock(IntPtr handle, ref uint clock, ref uint minClock, ref uint currentClock)
        {
            SimulatedGpu gpu = Gpus[(int)handle - 1];
            clock = gpu.Clock;
            minClock = gpu.MinClock;
            currentClock = gpu.CurrentClock;
            return 0;
        }

        public static int NvAPI_GPU_GetIllumination(IntPtr handle, _NV_GPU_ILLUMINATION_ATTRIB attrib, ref uint level)
        {
            return Gpus[(int)handle - 1].Illumination.TryGetValue(attrib, out level) ? 0 : -1;
        }

        public static int NvAPI_GPU_SetIllumination(IntPtr handle, _NV_GPU_ILLUMINATION_ATTRIB attrib, uint level)
        {
            SimulatedGpu gpu = Gpus[(int)handle - 1];
            if (!gpu.Illumination.ContainsKey(attrib) || level > 100)
                return -1;
            gpu.Illumination[attrib] = level;
            return 0;
        }

        public static int NvAPI_GPU_QueryIlluminationSupport(IntPtr handle, _NV_GPU_ILLUMINATION_ATTRIB attrib, ref uint supported)
        {
            supported = Gpus[(int)handle - 1].Illumination.ContainsKey(attrib) ? 1u : 0u;
            return 0;
        }

        /// <summary>
        /// Does nothing here, whereas ole32's CoUninitialize closes the COM library on the calling
        /// thread.
        /// </summary>
        public static void CoUninitialize()
        {
        }
    }
}
