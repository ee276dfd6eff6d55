/*
 * Result codes for offering clipboard data and for its delivery.
 */
namespace VeldeVia.Engine.Services;

public enum ClipboardOfferOutcome
{
Sent,
Excluded,
LinkClosed,
AlreadyHeld
}

public enum ClipboardDeliveryOutcome
{
Waiting,
Held,
NoLink,
FixedWait,
TimedOut
}
