/*
 * Projects 3D points and mesh vertices to 2D screen coordinates for a viewport of a given width
 * and height. Position, target and rotation feed UpdateMatrices, which rebuilds a combined
 * view-projection matrix whenever any of them changes. Mesh projections put the mesh's rotation
 * and translation before that matrix, then pass each vertex through Project or ProjectWithZ.
 */
using SharpDX;
using Matrix=SharpDX.Matrix;
using Vector2=SharpDX.Vector2;
using Vector3=SharpDX.Vector3;

namespace MeThreeD;

public class Camera
{
    public const float DefaultFarPlane = 500.0f;

    private readonly float width;
    private readonly float height;
    private readonly float farPlane;
    private readonly float halfWidth;
    private readonly float halfHeight;
    private Vector3 position = Vector3.Zero;
    private Vector3 target = Vector3.Zero;
    private Vector3 rotation = Vector3.Zero;
    private Matrix viewMatrix;
    private Matrix projMatrix;
    private Matrix viewProjectionMatrix;

    public Vector3 Position
    {
        get => position;
        set
        {
            position = value;
            // Each setter rebuilds every matrix; SetPose changes all three values with a single
            // rebuild.
            UpdateMatrices();
        }
    }

    public Vector3 Target
    {
        get => target;
        set
        {
            target = value;
            UpdateMatrices();
        }
    }

    public Vector3 Rotation
    {
        get => rotation;
        set
        {
            rotation = value;
            UpdateMatrices();
        }
    }

    public void SetPose(Vector3 position, Vector3 target, Vector3 rotation)
    {
        // Rotation is how the camera is rotated in 3d space.
        // It’s sort of rotate it around both it's y and x axis.
        this.rotation = rotation;

        // Position is where the camera is in 3d space
        this.position = position;

        // Target is what it looks at
        this.target = target;

        // Update the matrices now
        UpdateMatrices();
    }

    public Camera(float width, float height, float farPlane = DefaultFarPlane)
    {
        this.width = width;
        this.height = height;

        // NaN, infinity, and values at or below the 0.1 near plane fall back to DefaultFarPlane,
        // so the far plane always lies beyond the near plane.
        this.farPlane = float.IsFinite(farPlane) && farPlane > 0.1f
            ? farPlane
            : DefaultFarPlane;

        this.halfWidth = width / 2;
        this.halfHeight = height / 2;

        // Runs last because the projection reads width, height and farPlane.
        UpdateMatrices();
    }

    private void UpdateMatrices()
    {
        // Yaw comes from Rotation.Y and pitch from Rotation.X; the rotated unit Y becomes the
        // view's up vector, so zero rotation keeps world Y up.
        Matrix rotMat = Matrix.RotationYawPitchRoll(Rotation.Y, Rotation.X, Rotation.Z);
        viewMatrix = Matrix.LookAtRH(Position, Target, Vector3.TransformCoordinate(Vector3.UnitY, rotMat));
        projMatrix = Matrix.PerspectiveFovRH(MathUtil.DegreesToRadians(60.0f), width / height, 0.1f, farPlane);
        // SharpDX multiplies row vectors, so the view is applied before the projection.
        viewProjectionMatrix = viewMatrix * projMatrix;
    }

    public void RenderMesh(Mesh mesh, Vector2[] result)
    {
        // Rotate in model space, then translate, then view-project; result needs at least as many
        // slots as the mesh has vertices.
        Matrix matrix = mesh.Rotation * Matrix.Translation(mesh.Position) * viewProjectionMatrix;

        for (int i = 0; i < mesh.Vertices.Length; i++)
        {
            result[i] = Project(mesh.Vertices[i], matrix);
        }
    }

    public void RenderMeshWithZ(Mesh mesh, (Vector2 screenPos, float zValue)[] result)
    {
        Matrix matrix = mesh.Rotation * Matrix.Translation(mesh.Position) * viewProjectionMatrix;

        // Loops over result, so the mesh must have at least result.Length vertices.
        for (int i = 0; i < result.Length; i++)
        {
            result[i] = ProjectWithZ(mesh.Vertices[i], matrix);
        }
    }

    public Vector2 Render(Vector3 point)
    {
        return Project(point, viewProjectionMatrix);
    }

    public (Vector2 ScreenPoint, float Z) RenderWithZ(Vector3 point)
    {
        return ProjectWithZ(point, viewProjectionMatrix);
    }

    private Vector2 Project(Vector3 coord, Matrix transMat)
    {
        Vector3 point = Vector3.TransformCoordinate(coord, transMat);
        // TransformCoordinate divides by w; with width 800, X 0 lands at 400 and X 0.25 at 600. Y
        // is negated so a larger projected Y gives a smaller screen Y.
        float x = (point.X * width) + halfWidth;
        float y = (-point.Y * height) + halfHeight;
        // Ignore z, don't care
        return new Vector2(x, y);
    }

    public (Vector2 ScreenPoint, float Z) ProjectWithZ(Vector3 coord, Matrix transMat)
    {
        Vector3 point = Vector3.TransformCoordinate(coord, transMat);
        float x = (point.X * width) + halfWidth;
        float y = (-point.Y * height) + halfHeight;
        return (new Vector2(x, y), point.Z);
    }

    public Matrix CalculateTransformationMatrix(Mesh mesh)
    {
        return mesh.Rotation * Matrix.Translation(mesh.Position) * viewProjectionMatrix;
    }

    public Matrix CalculateTransformationMatrix(Vector3 position, Matrix rotation)
    {
        return rotation * Matrix.Translation(position) * viewProjectionMatrix;
    }
}
