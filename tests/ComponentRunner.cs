using System.Reflection;
using Components;
using Grasshopper.Kernel;

namespace Security.Tests;

// Behind the licence check: the component's parameters, then its own PreSolve and SolveCore on the inputs given by index.
internal static class ComponentRunner
{
    internal static GH_DataAccess Solve(LicensedComponent component, params object[] inputs)
    {
        component.CreateParameters();
        var access = new GH_DataAccess(component);
        for (int i = 0; i < inputs.Length; i++)
            if (inputs[i] != null) access.Inputs[i] = inputs[i];
        Call(component, "PreSolve");
        Call(component, "SolveCore", access);
        return access;
    }

    internal static void Call(LicensedComponent component, string method, params object[] arguments) =>
        typeof(LicensedComponent).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(component, arguments);
}
