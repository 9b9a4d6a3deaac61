/*
 * The kinds of tame-order message, sent as an int in TameControlsWire. A client says Hello and
 * asks for a Designate (attack) or PetRequest; the host answers with Policy, DefensePreference,
 * PetRequest (the confirmed follow state) and Result, and orders the animals' owners with Assign,
 * Renew and Recall, who answer OwnerAccepted or OwnerSkipped (also sent when an order ends).
 */
namespace HeimKit.Features.TameControls;

internal enum TameMessage
{
    Hello,
    Policy,
    DefensePreference,
    Designate,
    Cancel,
    PetRequest,
    Result,
    Assign,
    Renew,
    Recall,
    OwnerAccepted,
    OwnerSkipped
}
