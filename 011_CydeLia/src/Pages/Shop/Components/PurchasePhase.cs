namespace CydeLia.Server.Web.Pages.Shop.Components;

/// <summary>The steps of the purchase confirmation, in order.</summary>
public enum PurchasePhase
{
    Confirm,
    Countdown,
    Transfer,
    Reveal,
    Accepted
}
