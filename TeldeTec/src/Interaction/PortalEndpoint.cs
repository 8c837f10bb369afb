/*
 * Stores a portal's placement and derives its local axes by rotating the unit vectors with its
 * rotation.
 */
using System.Numerics;

namespace TeldeTec.Interaction;

public readonly record struct PortalEndpoint(Vector3 Position, Quaternion Rotation)
{
    public Vector3 Forward => Vector3.Transform(Vector3.UnitZ, Rotation);
    public Vector3 Up => Vector3.Transform(Vector3.UnitY, Rotation);
    public Vector3 Right => Vector3.Transform(Vector3.UnitX, Rotation);

    /// <summary>
    /// Needs finite components and a quaternion not near zero (squared length above 0.5).
    /// </summary>
    public bool IsValid =>
        PortalMath.IsFinite(Position) &&
        PortalMath.IsFinite(Rotation) &&
        Rotation.LengthSquared() > 0.5f;
}
