// Stands in for the engine's mesh vertex (plain stand-in): a render-space position and a colour, as the stand-in
// renderer draws them.
using System.Numerics;
using System.Runtime.InteropServices;

namespace Brirator.Engine.Gl;

[StructLayout(LayoutKind.Sequential)]
public record struct MeshVertex(Vector3 Position, Vector3 Color);
