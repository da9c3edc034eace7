namespace Innangard.Merchant;

/// <summary>
/// The visit states as the panels compare them with <see cref="MerchantVisit"/>'s snapshot, which
/// keeps the state as an int on the stone.
/// </summary>
internal static class MerchantState
{
    internal const int None = MerchantVisit.StateNone;
    internal const int Arrived = MerchantVisit.StateHere;
}
