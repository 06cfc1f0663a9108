/*
 * Registers one simulated board with a logo light at 50 and an SLI light at 20, then calls the
 * Exports functions on its handle and prints each result. The board has to be in Module1.Gpus
 * before Initialize runs, because the stub's NvAPI_Initialize fails while that list is empty.
 */
#:project ../src/NvGpuInterface.csproj
// The visualizer's part, on one simulated board with a logo and an SLI light.
using System;
using NvGpuInterface;
using static NvGpuInterface.Exports;

_NV_GPU_ILLUMINATION_ATTRIB logo = _NV_GPU_ILLUMINATION_ATTRIB.NV_GPU_ILLUMINATION_ATTRIB_0;
_NV_GPU_ILLUMINATION_ATTRIB sli = _NV_GPU_ILLUMINATION_ATTRIB.NV_GPU_ILLUMINATION_ATTRIB_1;
Module1.Gpus.Add(new SimulatedGpu { Utilization = 40, Temperature = 60, Threshold = 80, MinClock = 1000, CurrentClock = 1500, Illumination = { [logo] = 50, [sli] = 20 } });

Console.WriteLine("Initialized: " + Initialize() + ", version " + GetVisualizerVersion());
IntPtr gpu = GetPhysicalGpuHandles()[0];
Console.WriteLine("Intensities: " + GetGpuUtilizationVariation(gpu) + " " + GetGpuTemperatureVariation(gpu) + " " + GetGpuClockVariation(gpu));
Console.WriteLine("Logo, SLI: " + GetIlluminationLevel(gpu, logo) + " " + GetIlluminationLevel(gpu, sli));
// 80 is within the 0 to 100 range the stub accepts for a light.
Console.WriteLine("Set both to 80: " + SetIlluminationLevel(gpu, 80, logo) + " " + SetIlluminationLevel(gpu, 80, sli));
Console.WriteLine("SLI support, check: " + QueryIlluminationSupport(gpu, sli) + " " + CheckSliIlluminationApi(gpu));
new Exports().Dispose();
