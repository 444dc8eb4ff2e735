using System;

namespace Core
{
    [System.CodeDom.Compiler.GeneratedCode("Nerdbank.GitVersioning.Tasks", "3.7.115.8147")]
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    internal static class BuildInfo
    {
        internal const string Configuration = "Release";
        internal const string AssemblyVersion = "0.3.7.4";
        internal const string InformationalVersion = "0.3.7.4+107598eb70";
        internal const string AssemblyProduct = "RLPDramevik";
        internal const string PackageName = "RLPDramevik";
        internal const string FileVersion = "0.3.7.4";
        internal const string CommitHash = "107598eb7022e037ba6239cf64392003d3843d0c";
        internal const bool IsDirtyBuild = false;
        internal const bool IsShallowClone = false;
        internal const string BranchName = "DramevikOff";
        internal static readonly DateTime BuildDate = new DateTime(639245792050000000L, DateTimeKind.Utc);
        internal static readonly DateTime CommitDate = new DateTime(639245792050000000L, DateTimeKind.Utc);
    }
}
