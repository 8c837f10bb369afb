/*
 * Records where a preview's visuals and height came from, plus readiness.
 */
namespace TeldeTec.Interaction;

public readonly record struct AvatarPreviewRouteMetadata(
    AvatarPreviewVisualSource VisualSource,
    AvatarPreviewHeightSource HeightSource,
    bool InteractionReady);
