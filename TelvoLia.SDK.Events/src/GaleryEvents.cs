/*
 * Gallery messages: zoom and navigation requests with no data, plus a flag to suspend deep-link
 * receiving.
 */
namespace TelvoLia.SDK.Events;

public record GalleryZoomResetRequested;
public record GalleryZoomInRequested;
public record GalleryZoomOutRequested;
public record DeepLinkReceiverStateChangeRequested(bool IsSuspended);

public record GotoGallery;

public record BackFromGallery;
