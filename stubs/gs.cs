// Stand-in for the gs G-code library, which no registry serves.
// 003_App names its namespace (MeshSplitter.cs: `using gs;`) but calls none of its types or members: the G-code that
// GCodeGenerator makes, its strategies write line by line themselves (into TraceData.Report). Called members only, so
// this stand-in holds the namespace alone.
namespace gs
{
}
