/*
 * Checks the static Exports wrapper against two simulated boards: one with both lights and nonzero
 * readings, and one with only a logo light at level 0. All setup runs once during static
 * initialization, so every test shares the same boards and handles, and the illumination test
 * changes the lit board's levels for the rest of the run.
 */
using System;
using Xunit;
using NvGpuInterface;
using static NvGpuInterface.Exports;
using Attrib = NvGpuInterface._NV_GPU_ILLUMINATION_ATTRIB;

// One class: Exports and Module1 hold static state.
public class ExportsTests
{
    private const Attrib Logo = Attrib.NV_GPU_ILLUMINATION_ATTRIB_0;
    private const Attrib Sli = Attrib.NV_GPU_ILLUMINATION_ATTRIB_1;
    /// <summary>
    /// This field initializer runs before the static constructor body, while Gpus is still empty,
    /// so it records a failed Initialize; withTwo is assigned later, in the constructor.
    /// </summary>
    private static readonly bool withoutBoard = Initialize(), withTwo;
    private static readonly IntPtr lit, dark;

    static ExportsTests()
    {
        Module1.Gpus.Add(new SimulatedGpu { Utilization = 40, Temperature = 60, Threshold = 80, MinClock = 1000, CurrentClock = 1500, Illumination = { [Logo] = 10, [Sli] = 10 } });
        Module1.Gpus.Add(new SimulatedGpu { Temperature = 60, CurrentClock = 1500, Illumination = { [Logo] = 0 } });
        withTwo = Initialize();
        lit = GetPhysicalGpuHandles()[0];
        dark = GetPhysicalGpuHandles()[1];
    }

    [Fact]
    public void InitializeFailsWithoutBoardThenListsBoth()
    {
        Assert.False(withoutBoard);
        Assert.True(withTwo);
        Assert.Equal(2, GetPhysicalGpuHandles().Count);
    }

    [Fact]
    public void VariationsWithTheirZeroBranches()
    {
        // These are the expected results for utilization 40, temperature 60 with threshold 80, and
        // clocks of 1000 minimum and 1500 current.
        Assert.Equal(800u, GetGpuUtilizationVariation(lit));
        Assert.Equal(1500u, GetGpuTemperatureVariation(lit));
        Assert.Equal(3000u, GetGpuClockVariation(lit));
        // The dark board has zero utilization, threshold and minimum clock.
        Assert.Equal(0u, GetGpuUtilizationVariation(dark));
        Assert.Equal(60u, GetGpuTemperatureVariation(dark));
        Assert.Equal(0u, GetGpuClockVariation(dark));
    }

    [Fact]
    public void GetAndSetIlluminationLevels()
    {
        Assert.True(SetIlluminationLevel(lit, 70, Logo));
        Assert.True(SetIlluminationLevel(lit, 30, Sli));
        Assert.Equal(70, GetIlluminationLevel(lit, Logo));
        Assert.Equal(30, GetIlluminationLevel(lit, Sli));
        // 170 is above the stub's limit of 100, and the dark board has no SLI light.
        Assert.False(SetIlluminationLevel(dark, 170, Logo));
        Assert.Equal(-1, GetIlluminationLevel(dark, Sli));
    }

    [Fact]
    public void CheckSliIlluminationApiAndSupport()
    {
        Assert.Equal(0, CheckSliIlluminationApi(lit));
        Assert.Equal(-1, CheckSliIlluminationApi(dark));
        Assert.Equal(1, QueryIlluminationSupport(lit, Sli));
        Assert.Equal(0, QueryIlluminationSupport(dark, Sli));
        // Support depends only on the light being present, so a level of 0 still counts.
        Assert.Equal(1, QueryIlluminationSupport(dark, Logo));
    }

    [Fact]
    public void VisualizerVersion()
    {
        Assert.Equal("1.0.2", GetVisualizerVersion());
    }
}
