/*
 * Carousel slot roles and open/close lifecycle stages for hologram views.
 */
namespace TeldeTec.Interaction;

public enum HologramCarouselRole { Previous, Selected, Next }
public enum HologramDashboardLifecycle { Hidden, Opening, Stable, Closing }

