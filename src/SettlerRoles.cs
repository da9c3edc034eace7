namespace Innangard {
// What a settler may be asked to do once home.
internal static class SettlerRoles
{
	// Every settler is offered every job.
	internal static bool Offered(SettlerRole role) => true;
}
}
