/*
 * Tests components through the host's entry points: each test gets its own temporary folder with
 * an AppHost set as current before it runs and deleted after. It checks that every concrete
 * component type with a parameterless constructor has its own guid, that ComputeData without a
 * licence ends in an error with no outputs, and, through ComponentRunner.Solve, that
 * WeightNormalizer and PolylineDecomposer give the expected results.
 */
using System.Globalization;
using Components;
using Core;
using Core.am;
using PolylineData = App.Meshing.MeshModel.PolyLineSet;
using g4;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Text;
using Xunit;
using static Security.Tests.ComponentRunner;

namespace Security.Tests;

// Components created and solved as the host does, with the text table's resource in place.
public class ComponentHostTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets a fresh folder.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory("component-host").FullName;

    public ComponentHostTests() => Licensing.AppHost.SetCurrent(new Licensing.AppHost(folder, string.Empty));

    public void Dispose() => Directory.Delete(folder, true);

    [Fact]
    public void EveryComponentIsCreatedWithItsOwnGuid()
    {
        // Only concrete types with a parameterless constructor can be created by Activator.
        var types = typeof(LicensedComponent).Assembly.GetTypes()
            .Where(t => typeof(GH_Component).IsAssignableFrom(t) && !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null).ToList();
        var guids = types.Select(t => ((GH_Component)Activator.CreateInstance(t)!).ComponentGuid).ToList();
        Assert.Contains(typeof(WeightNormalizer), types);
        // A duplicate guid would make the distinct count smaller than the full count.
        Assert.Equal(guids.Count, guids.Distinct().Count());
    }

    [Fact]
    public void HostSolveIsRefusedWithoutLicence()
    {
        var component = new WeightNormalizer();
        component.CreateParameters();
        var access = new GH_DataAccess(component);
        for (int i = 0; i < 4; i++) access.Inputs[i] = 1.0;
        // ComputeData is the host's entry, which keeps the licence check in the path; Solve skips
        // it.
        component.ComputeData(access);
        Assert.NotEmpty(component.RuntimeMessages(GH_RuntimeMessageLevel.Error));
        Assert.Empty(access.Outputs);
    }

    [Fact]
    public void WeightsAreNormalisedByName()
    {
        var component = new WeightNormalizer();
        // The weights 1, 1, 2, 4 sum to 8, giving 0.125, 0.125, 0.25, 0.5, formatted with the
        // invariant culture.
        var access = Solve(component, 1.0, 1.0, 2.0, 4.0);
        var text = (string)access.Outputs[0];
        Assert.Equal(string.Format(CultureInfo.InvariantCulture, StringTable.GetString617(), 0.125, 0.125, 0.25, 0.5), text);
    }

    [Fact]
    public void NegativeWeightIsAnError()
    {
        var component = new WeightNormalizer();
        var access = Solve(component, 1.0, -1.0, 2.0, 4.0);
        // The error message names the offending value.
        Assert.Contains(component.RuntimeMessages(GH_RuntimeMessageLevel.Error), m => m.Contains("-1"));
        Assert.Empty(access.Outputs);
    }

    [Fact]
    public void PolylineIsTakenApart()
    {
        var data = new PolylineData();
        data.Outline = new PolyLine3d([new Vector3d(0, 0, 0), new Vector3d(1, 0, 0), new Vector3d(1, 1, 0), new Vector3d(0, 1, 2)]);
        data.Values5 = new List<double> { 1, 2, 3, 4 };
        var tree = new GH_Structure<IGH_Goo>();
        tree.Append(new PolylineGoo(data), new GH_Path(0));
        // A tree holding one polyline on path {0}, its four values one per vertex.
        var access = Solve(new PolylineDecomposer(), tree);
        var curves = (GH_Structure<GH_Curve>)access.Outputs[0];
        var curve = curves.AllData(true).Single().Value;
        Assert.Equal(4, curve.Points.Count);
        Assert.Equal(2, curve.Points[3].Z);
        var values = (GH_Structure<GH_Number>)access.Outputs[1];
        Assert.Equal([1.0, 2, 3, 4], values.AllData(true).Select(n => n.Value));
    }
}
