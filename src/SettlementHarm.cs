namespace Innangard
{
    // The worst harm a settlement took on a day, as SettlerController.SettlementHarmOn reports
    // it: the numbers are SettlementAlarm's harm marks. Anything else above 0 is broken walls.
    internal enum SettlementHarm
    {
        Struck = SettlementAlarm.HarmFrithstone,
        Died = SettlementAlarm.HarmDeath,
    }
}
