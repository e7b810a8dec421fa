using Microsoft.Xna.Framework;

namespace TowerDefense.Engine;

/// <summary>
/// The battlefield camera: Position is the world point it has panned to, Zoom scales around a
/// pivot on screen.
/// </summary>
public sealed class Camera
{
    public float Zoom { get; set; } = 1;

    public Vector2 Position { get; set; }

    /// <summary>
    /// Screen point of a point given relative to the pivot: (point - Position) * Zoom + pivot. With
    /// Position zero and Zoom 1 the point is simply moved back by the pivot.
    /// </summary>
    public Vector2 Transform(Vector2 point, Vector2 pivot) => (point - Position) * Zoom + pivot;
}
