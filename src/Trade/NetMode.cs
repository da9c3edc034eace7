namespace Innangard.Trade
{
    /// <summary>What each Frithstone does with the goods it has taken, carried on the
    /// settlement (inn_net_mode_{kind}) so every member of the kin sees the same thing.</summary>
    internal static class NetMode
    {
        /// <summary>
        /// Stored on the ledger as the enum's int, so reordering these members changes what
        /// settlements already wrote.
        /// </summary>
        internal enum Mode { Share, Keep, Collect, Down }

        private const string KeyPrefix = "inn_net_mode_";

        /// <summary>Kinds up to this position in the kind list are shared unless a settlement says otherwise.</summary>
        private const int LastSharedByDefault = 4;

        /// <summary>
        /// The key holds the kind's enum name, so renaming a kind leaves its stored mode behind and
        /// that kind falls back to its default.
        /// </summary>
        private static string Key(StockCategories.Kind kind) => KeyPrefix + kind;

        /// <summary>The first kinds and metal circulate; the rest stay where they are.</summary>
        internal static Mode DefaultFor(StockCategories.Kind kind) =>
            ((int)kind >= 0 && (int)kind <= LastSharedByDefault) || kind == StockCategories.Kind.Metal
                ? Mode.Share
                : Mode.Keep;

        internal static Mode Get(ZDO ledger, StockCategories.Kind kind)
        {
            if (ledger == null)
                return DefaultFor(kind);
            // An unset key reads as the kind's default.
            return (Mode)ledger.GetInt(Key(kind), (int)DefaultFor(kind));
        }

        internal static bool Set(Frithstone stone, StockCategories.Kind kind, Mode mode)
        {
            ZDO ledger = stone?.LedgerZdo;
            if (ledger == null || stone.Net == null)
                return false;
            // Nothing is written unless ownership is taken; a refusal reports false.
            if (!Ownership.Take(stone.Net))
                return false;
            ledger.Set(Key(kind), (int)mode);
            Diagnostics.Log($"Innangard[net]: {SettlementName.Of(stone)} now {mode}s {kind}");
            return true;
        }
    }
}
