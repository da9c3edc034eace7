namespace Innangard
{
    // What a moment of a settler's saga was. Stored by name (see SagaEntry).
    internal enum SagaKind
    {
        Arrived,
        BondFormed,
        BossFelled,
        BuiltPlan,
        Died,
        Feast,
        Felled,
        FoughtRaid,
        GiftFromPlayer,
        JobChanged,
        LostFriend,
        PlayerReturned,
        RecoveredGrave,
        Reunited,
        SkillMilestone,
        StruckByPlayer,
        TierRaised,
        Wounded,
    }
}
