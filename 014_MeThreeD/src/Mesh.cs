/*
 * Vertex array of fixed size, plus the position and rotation Camera applies to it.
 */
using SharpDX;

namespace MeThreeD;

public class Mesh(int verticesCount)
{
    public Vector3[] Vertices { get; private set; } = new Vector3[verticesCount];

    public Vector3 Position { get; set; }

    public Matrix Rotation { get; set; } = Matrix.Identity;

}
