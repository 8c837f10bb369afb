/*
 * Sources for preview height and visuals; Unavailable is each enum's default value.
 */
namespace TeldeTec.Interaction;

public enum AvatarPreviewHeightSource
{
    Unavailable,
    AvatarMetadata,
    RendererBounds,
    PreviewMeshBounds
}

public enum AvatarPreviewVisualSource
{
    Unavailable,
    FullColor,
    NativePreviewMesh
}
